/*
 * Picks a representative frame by trying the source's candidate indices in order and returning the
 * first that is not blank. A frame is blank when fewer than 6% of sampled pixels have a luma above
 * 24, or when the luma standard deviation is below 4. The luma is measured on every seventh pixel
 * in both directions.
 */
using Cine.Core.Imaging;

namespace Cine.Core.Generic;

/// <summary>代表コマを選ぶ。暗すぎるコマや一様なコマは避ける。</summary>
public static class RepresentativeFrame
{
    public const int BrightLuma = 24;
    public const double BlankBrightFraction = 0.06;
    public const double UniformStdDev = 4.0;

    /// <summary>
    /// Out-of-range candidates are skipped; if all are blank the first candidate is returned, or 0
    /// when there are none.
    /// </summary>
    public static int Choose(IGenericFrameSource source)
    {
        var candidates = source.RepresentativeCandidates();
        var fallback = candidates.Count > 0 ? candidates[0] : 0;
        foreach (var index in candidates)
        {
            if (index < 0 || index >= source.FrameCount)
            {
                continue;
            }
            try
            {
                if (!IsBlank(source.GetFrame(index)))
                {
                    return index;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any decoding failure except cancellation stops the search and returns the first
                // candidate; cancellation propagates.
                return fallback;
            }
        }
        return fallback;
    }

    public static bool IsBlank(PixelFrame frame)
    {
        var (brightFraction, stdDev) = Measure(frame);
        return brightFraction < BlankBrightFraction || stdDev < UniformStdDev;
    }

    /// <summary>7 画素おきに輝度を見て、(明るい画素の割合, 輝度の標準偏差) を返す。</summary>
    public static (double BrightFraction, double StdDev) Measure(PixelFrame frame)
    {
        var bgra = frame.Bgra;
        long count = 0;
        long bright = 0;
        double sum = 0;
        double sumSquares = 0;
        for (var y = 0; y < frame.Height; y += 7)
        {
            var row = y * frame.Stride;
            for (var x = 0; x < frame.Width; x += 7)
            {
                var offset = row + x * 4;
                // Weights 77, 150 and 29 add up to 256, so the shift gives a luma from 0 to 255; a
                // white pixel gives 255.
                var luma = (bgra[offset + 2] * 77 + bgra[offset + 1] * 150 + bgra[offset] * 29) >> 8;
                sum += luma;
                sumSquares += luma * luma;
                if (luma > BrightLuma)
                {
                    bright++;
                }
                count++;
            }
        }
        if (count == 0)
        {
            return (0, 0);
        }
        var mean = sum / count;
        // Rounding can make the variance slightly negative, so it is clamped at 0 before the
        // square root.
        var variance = Math.Max(0, sumSquares / count - mean * mean);
        return ((double)bright / count, Math.Sqrt(variance));
    }
}
