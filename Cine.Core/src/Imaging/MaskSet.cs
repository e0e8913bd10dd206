/*
 * Defines how masked areas are filled and one series' mask: the rectangles to paint, how to fill
 * them, and an optional crop in normalized coordinates.
 */
namespace Cine.Core.Imaging;

/// <summary>塗りつぶし方。Mosaic 以外はすべて黒として扱われる。</summary>
public enum MaskFillMode
{
    Black = 0,
    Mosaic = 1
}

/// <summary>1 つのシリーズに掛けるマスク（矩形の一覧・塗り方・切り抜き）。</summary>
public sealed class MaskSet
{
    /// <summary>何も隠さず切り抜かない組。呼ぶたびに新しいものを返す。</summary>
    public static MaskSet Empty => new();

    /// <summary>機器ごとのテンプレートの鍵。</summary>
    public string? TemplateKey { get; init; }

    /// <summary>名前付きテンプレートの名前。</summary>
    public string? Name { get; init; }

    public MaskFillMode FillMode { get; init; }

    /// <summary>
    /// The list is settable only at init, but its contents can still be changed in place, which
    /// affects HasAny and SameAs.
    /// </summary>
    public List<MaskRect> Rects { get; init; } = new();

    /// <summary>切り抜く範囲（正規化座標）。null なら切り抜かない。</summary>
    public MaskRect? Crop { get; init; }

    /// <summary>塗る矩形があるかどうか。</summary>
    public bool HasAny => Rects.Count > 0;

    /// <summary>面積のある切り抜きがあるかどうか。</summary>
    public bool HasCrop => Crop is { Width: > 0, Height: > 0 };

    /// <summary>塗り方・矩形（順序と文字列を含む）・切り抜きが同じかどうか。</summary>
    public bool SameAs(MaskSet? other) =>
        other is not null
        && FillMode == other.FillMode
        && Nullable.Equals(Crop, other.Crop)
        && Rects.SequenceEqual(other.Rects);
}
