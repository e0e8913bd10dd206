/*
 * Samples raw monochrome values from a few evenly spaced frames and finds their 1st and 99th
 * percentiles. It compares that range with the file's own display range to decide whether the file
 * looks poor, and suggests a window that spans the percentiles. Sources that are not monochrome or
 * that have no values give no plan.
 */
using Cine.Core.Video;

namespace Cine.Core.Imaging;

/// <summary>
/// 生のモノクロ値から、ファイルの表示が見づらいかを判定し、自動の表示窓を勧める。
/// </summary>
public static class GrayscaleAnalyzer
{
    /// <summary>値を読むコマの数（先頭から末尾まで等間隔）。</summary>
    private const int SampleFrames = 5;

    /// <summary>1 コマから読む値の数の上限（大きいコマは間引く）。</summary>
    private const int SamplesPerFrame = 65536;

    /// <summary>
    /// 値の 1%〜99% の範囲を 0〜255 に割り当てる窓を作る。ファイルの窓（無ければ値の全範囲）では、
    /// その範囲が階調の半分未満しか使わない（暗い・眠い）か、半分以上が窓の外で飛ぶときに自動を勧める。
    /// </summary>
    public static GrayscalePlan Analyze(IFrameSource source)
    {
        if (source is not IGrayscaleSamples samples || samples.Pixels is not { IsMonochrome: true } pixels
            || source.FrameCount <= 0)
            return GrayscalePlan.None;

        var values = new List<double>();
        int frames = Math.Min(SampleFrames, source.FrameCount);
        for (int k = 0; k < frames; k++)
        {
            // With FrameCount 100 and frames 5, the indices come out as k*99/4, which gives 0, 24,
            // 49, 74 and 99. The long cast keeps the product from overflowing for large frame
            // counts.
            int index = frames == 1 ? 0 : (int)((long)k * (source.FrameCount - 1) / (frames - 1));
            // Frames with no values are skipped. The plan is dropped only if every frame is empty.
            if (samples.TryGetMonochromeValues(index) is not { Length: > 0 } frame) continue;
            // For a 512×512 frame, 262144 values give step 4, which keeps 65536 of them. Small
            // frames use step 1.
            int step = Math.Max(1, frame.Length / SamplesPerFrame);
            for (int i = 0; i < frame.Length; i += step) values.Add(frame[i]);
        }
        if (values.Count == 0) return GrayscalePlan.None;

        values.Sort();
        // The percentiles are taken by index in the sorted list. With 1001 values, low is
        // values[10] and high is values[990].
        double low = values[(int)((values.Count - 1) * 0.01)];
        double high = values[(int)((values.Count - 1) * 0.99)];
        if (high <= low) return new(false, default, $"値がほぼ一様（{low:0.##}）");

        var (fileLow, fileWidth) = NativeFrameConverter.DisplayRange(pixels);
        // Example: percentiles 100 to 300 and a file range of 0 with width 1000 give overlap 200,
        // so used is 0.2 and shown is 1.0. Auto is suggested because used is under 0.5.
        double overlap = Math.Max(0, Math.Min(high, fileLow + fileWidth) - Math.Max(low, fileLow));
        double used = fileWidth > 0 ? overlap / fileWidth : 0;
        double shown = overlap / (high - low);
        string reason = $"値の 1〜99% は {low:0.##}〜{high:0.##}、ファイルの表示では階調の {used:P0} を使い、値の {shown:P0} が窓に入る";
        // この窓なら low が 0、high が 255 になる（PS3.3 C.11.2.1.2.1）。
        var auto = new GrayscaleWindow((low + high + 1) / 2, high - low + 1);
        // Auto is suggested if either measure falls under half.
        return new(used < 0.5 || shown < 0.5, auto, reason);
    }
}
