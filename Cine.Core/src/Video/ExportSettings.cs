using System.Threading;
using Cine.Core.Dicom;
using Cine.Core.Imaging;

namespace Cine.Core.Video;

// 動画アドオンの設定。
// 書き出しの種類（動画／静止画）と、動画の速度・品質は、どちらも Cine.Core に置く。

/// <summary>
/// 書き出し形式。Png・Jpeg は静止画（<see cref="VideoFormatExtensions.IsStill"/>）。
/// </summary>
public enum VideoFormat
{
    /// <summary>
    /// Values are implicit, from Mp4 = 0 to Jpeg = 3; reordering or inserting members changes them.
    /// </summary>
    Mp4,
    Gif,
    Png,
    Jpeg
}

/// <summary>
/// 再生速度。
/// <c>Factor</c> は等倍を1とした倍率。
/// <c>ExplicitFps</c> が入っていれば倍率は無視される（既定は null）。
/// </summary>
public sealed record PlaybackSpeed(double Factor, double? ExplicitFps = null)
{
    public static readonly PlaybackSpeed Quarter = new(0.25);
    public static readonly PlaybackSpeed Half = new(0.5);
    public static readonly PlaybackSpeed Normal = new(1.0);
    public static readonly PlaybackSpeed Double = new(2.0);

    /// <summary>
    /// 速度を直接指定（例: 15 → Factor=1, ExplicitFps=15）。
    /// </summary>
    public static PlaybackSpeed Fixed(double fps) => new(1.0, fps);

    /// <summary>
    /// 実際に使う fps。
    ///   <c>ExplicitFps</c> があれば（Factor は無視）、なければ <c>sourceFps × Factor</c>。
    ///   0 以下だったら 15fps。60fps を超えたら 60fps。
    /// </summary>
    public double ResolveFps(double sourceFps)
    {
        // ExplicitFps wins even when Factor is not 1. Without it, a 30 fps source at 0.5 gives 15.
        var fps = ExplicitFps ?? sourceFps * Factor;
        // Zero or negative results, including an ExplicitFps of 0, fall back to 15 before the
        // limits below apply.
        if (fps <= 0) fps = FrameRate.Default;
        // The cap of 60 comes before the floor of 1. For example, a 2 fps source at 0.25 gives
        // 0.5, which is raised to 1.
        if (fps > 60) fps = 60;
        // 下限を置かないと、極端な低速指定でフレーム数 0 → エンコード失敗（失敗複合）になる。
        // 60fps は越えない。
        if (fps < 1) fps = 1;
        return fps;
    }

    /// <summary>ダイアログの表示用（例「0.5倍（ゆっくり）（7.5 fps）」「15 fps（直接指定）」）。</summary>
    public string Describe(double sourceFps)
    {
        var fps = ResolveFps(sourceFps);
        // Shows the clamped rate, so an ExplicitFps of 120 reads as 60 fps.
        if (ExplicitFps is not null) return $"{fps:0.##} fps（直接指定）";
        // These are exact double matches. 0.25, 0.5, 1.0 and 2.0 are exact in binary; any other
        // factor gets the generic label.
        var label = Factor switch
        {
            0.25 => "0.25倍（かなりゆっくり）",
            0.5 => "0.5倍（ゆっくり）",
            1.0 => "等倍（元のまま）",
            2.0 => "2倍（早送り）",
            _ => $"{Factor:0.##}倍",
        };
        return $"{label}（{fps:0.#} fps）";
    }
}

/// <summary>
/// 書き出し種別ダイアログで選んだ結果（出力フォーマット・品質）。
/// すべて既定値で埋める。
/// </summary>
public sealed record ExportOptions
{
    /// <summary>出力フォーマット（mp4/gif/png/jpeg）。文字の焼き込みの既定は on。</summary>
    public VideoFormat Format { get; init; } = VideoFormat.Mp4;

    /// <summary>出力横幅（px）。未指定なら元の横幅のまま。</summary>
    public int? TargetWidth { get; init; }

    /// <summary>JPEG の品質（1〜100）。mp4/gif/png では使わない。</summary>
    public int JpegQuality { get; init; } = StillExporter.JpegQualityHigh;

    /// <summary>再生速度（mp4/gif。PNG/JPEG では使わない）。</summary>
    public PlaybackSpeed Speed { get; init; } = PlaybackSpeed.Normal;

    /// <summary>
    /// 動画の品質（mp4/gif）。PNG/JPEG では使わない。
    /// </summary>
    public VideoQuality Quality { get; init; } = new();

    /// <summary>出力する最初のフレーム番号（0始まり・既定は 0）。</summary>
    public int StartFrame { get; init; }

    /// <summary><c>null</c> なら最後のフレームまで。</summary>
    public int? EndFrame { get; init; }

    /// <summary>文字の焼き込み（既定は true）。</summary>
    public bool Watermark { get; init; } = true;

    /// <summary>黒塗り（既定は使わない。外から渡す）。</summary>
    public MaskSet Masks { get; init; } = MaskSet.Empty;

    /// <summary>中止の合図（Cine.Core は WPF非依存のため CancellationToken のみ）。</summary>
    public CancellationToken Cancellation { get; init; } = default;

    /// <summary>進捗報告（「書き出し中 i / n」。フレーム単位・null で無通知）。</summary>
    public System.IProgress<int>? FrameProgress { get; init; }
}
