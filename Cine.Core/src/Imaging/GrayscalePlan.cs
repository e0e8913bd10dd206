namespace Cine.Core.Imaging;

/// <summary>
/// 階調の決め方。<see cref="CanAuto"/> なら、ファイルの表示より見やすい窓 <see cref="Auto"/> を勧める。
/// </summary>
/// <param name="Reason">そう決めた理由（記録用）。</param>
public sealed record GrayscalePlan(bool CanAuto, GrayscaleWindow Auto, string Reason)
{
    /// <summary>自動にしない（生のモノクロ値が無い）。</summary>
    public static GrayscalePlan None { get; } = new(false, default, "モノクロの生の値が無い");

    /// <summary>記録に残す 1 行。</summary>
    public string Describe() => CanAuto
        ? $"階調の判定: 自動（中心 {Auto.Center:0.##}, 幅 {Auto.Width:0.##}）/ {Reason}"
        : $"階調の判定: ファイルのまま / {Reason}";
}
