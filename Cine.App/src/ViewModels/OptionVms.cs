/*
 * Defines the choices offered for playback speed, output size and still JPEG quality. The option
 * objects return their Label from ToString, so a list that shows items through ToString displays
 * the label.
 */
using Cine.Core.Video;

namespace Cine.App.ViewModels;

/// <summary>再生速度の選び方。</summary>
public enum SpeedKind
{
    Quarter,
    Half,
    Normal,
    Double,
    /// <summary>FPS を直接指定する。</summary>
    Custom,
}

/// <summary>出力サイズの案 1 つ。見込みのサイズは表示の後から変わる。</summary>
public sealed class SizeOptionVm : Notifier
{
    /// <summary>
    /// The estimate starts empty and is filled in after the option is already shown.
    /// </summary>
    private string _estimateText = "";

    public required VideoSizeTier Tier { get; init; }
    public required string Label { get; init; }
    /// <summary>設定のまとめに出す短い名前。</summary>
    public required string ShortLabel { get; init; }

    /// <summary>「およそ N MB」。見積もらないときは空。</summary>
    public string EstimateText { get => _estimateText; set => Set(ref _estimateText, value); }

    /// <summary>書き出す横幅。元のままなら null。</summary>
    public int? Width => VideoSizeTiers.WidthOf(Tier);

    /// <summary>
    /// Returns the long Label, not ShortLabel.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>静止画 JPEG の画質の案 1 つ。</summary>
public sealed class JpegQualityOptionVm
{
    public required int Value { get; init; }
    public required string Label { get; init; }
    public override string ToString() => Label;
}
