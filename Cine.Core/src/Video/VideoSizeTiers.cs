/*
 * Maps each output size tier to a width in pixels and a quality band. It estimates output file
 * size from the band's bitrate in Mp4Writer and the total running time, and formats that size as
 * MiB text for display.
 */
namespace Cine.Core.Video;

/// <summary>出力サイズの段ごとの値（高品質は元サイズ＝横幅なしとして扱う）。</summary>
public static class VideoSizeTiers
{
    /// <summary>UIに見せる順。</summary>
    public static readonly IReadOnlyList<VideoSizeTier> All =
    [
        VideoSizeTier.HighQuality, VideoSizeTier.Standard, VideoSizeTier.Light, VideoSizeTier.Lightest,
    ];

    /// <summary>
    /// 横幅（px。<c>null</c>＝元サイズ）。
    /// </summary>
    public static int? WidthOf(VideoSizeTier tier) => tier switch
    {
        VideoSizeTier.Standard => 1280,
        VideoSizeTier.Light => 960,
        VideoSizeTier.Lightest => 640,
        _ => null,
    };

    /// <summary>
    /// サイズの段に対応する画質帯。実ビットレートとの対応は <see cref="Mp4Writer.BitrateFor"/> の
    /// 一箇所にある。
    /// </summary>
    public static VideoQuality QualityOf(VideoSizeTier tier) => tier switch
    {
        VideoSizeTier.Standard => VideoQuality.Normal,
        VideoSizeTier.Light => VideoQuality.Small,
        VideoSizeTier.Lightest => VideoQuality.Lowest,
        _ => VideoQuality.High,
    };

    /// <summary>
    /// 画質帯のビットレートと秒数から、出力の大きさ（バイト）を見積もる。
    /// 秒数が正の有限値でなければ 0 を返す。
    /// </summary>
    public static long EstimateMp4Bytes(VideoSizeTier tier, double seconds)
    {
        // The negated comparison also rejects NaN, since NaN > 0 is false. Zero and negative times
        // give 0 as well.
        if (!(seconds > 0) || double.IsInfinity(seconds))
        {
            return 0;
        }
        // Treats the rate as bits per second: a rate of 4,000,000 over 60 seconds gives 30,000,000
        // bytes.
        double bytes = Mp4Writer.BitrateFor(QualityOf(tier)) * seconds / 8.0;
        // Results too large for long are clamped rather than cast.
        return bytes >= long.MaxValue ? long.MaxValue : (long)bytes;
    }

    /// <summary>総尺（秒）。<paramref name="parts"/> は (コマ数, 元fps) の列で、
    /// 各部分をコマ÷再生速度で求めて足す。</summary>
    public static double DurationSeconds(
        IEnumerable<(int frames, double sourceFps)> parts, PlaybackSpeed speed)
    {
        double total = 0;
        foreach (var (frames, fps) in parts)
        {
            // Parts with zero or negative frame counts add nothing. Every other part adds its
            // frames divided by the fps that ResolveFps returns, so 240 frames at a resolved 24
            // fps add 10 seconds.
            if (frames > 0)
            {
                total += frames / speed.ResolveFps(fps);
            }
        }
        return total;
    }

    /// <summary>MB（MiB）表記。小数1桁（100MB以上は整数）。</summary>
    public static string FormatMegabytes(long bytes)
    {
        if (bytes < 0) { bytes = 0; }
        double mb = bytes / (1024.0 * 1024.0);
        // 「0.0 MB」と出すと何も無いように見えるので、下限は文言で示す。
        if (mb < 0.1) { return "0.1 MB 未満"; }
        // 52,428,800 bytes shows as "50.0 MB" and 157,286,400 as "150 MB". Anything under 0.1 MiB
        // (104,857.6 bytes), including negatives clamped to 0, gets the under-0.1 text.
        string text = mb >= 100
            ? mb.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        return text + " MB";
    }
}
