/*
 * Turns one uncompressed little-endian DICOM frame into opaque BGRA. There are three paths: three
 * or more samples per pixel give color, palette color is looked up in the palette tables, and
 * everything else is treated as monochrome. The monochrome path applies rescale, then maps
 * DisplayRange onto 0 to 255, then inverts for MONOCHROME1. Stored does the bit unpacking for
 * every path.
 */
namespace Cine.Core.Imaging;

/// <summary>
/// 非圧縮のサンプル列（Little-Endian、1 サンプル (BitsAllocated + 7) / 8 バイト）を BGRA のコマにする。
/// モノクロは Rescale → 表示窓 → MONOCHROME1 の反転、パレットは先頭値を引いて表を引き、
/// RGB は PlanarConfiguration どおりに読む。
/// </summary>
public static class NativeFrameConverter
{
    /// <summary>
    /// 1 コマを新しい不透明の BGRA にする。<paramref name="data"/> は返る前に読み終える（持ち続けない）。
    /// モノクロは <see cref="DisplayRange"/> の範囲を 256 階調に割り当てる。
    /// </summary>
    public static PixelFrame Convert(ReadOnlySpan<byte> data, PixelDescription pixels)
    {
        // Samples are read by index only, so data must hold at least count samples, or count times
        // SamplesPerPixel for color, or the span indexer throws.
        int count = pixels.Rows * pixels.Columns;
        var frame = new PixelFrame(pixels.Columns, pixels.Rows);
        var bgra = frame.Bgra;
        if (pixels.SamplesPerPixel >= 3)
        {
            // 8 ビットより深い色は上位 8 ビットを使う。
            int shift = Math.Max(0, pixels.BitsStored - 8);
            bool planar = pixels.PlanarConfiguration == 1;
            for (int i = 0; i < count; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Example with count 4, pixel i=2 and component c=1: planar data reads sample
                    // 6, and interleaved data with 3 samples reads sample 7.
                    int sample = planar ? c * count + i : i * pixels.SamplesPerPixel + c;
                    // Component 0 (red) goes to byte 2 and component 2 to byte 0, giving BGRA
                    // order.
                    bgra[i * 4 + 2 - c] = (byte)(Stored(data, sample, pixels) >> shift);
                }
                bgra[i * 4 + 3] = 255;
            }
            return frame;
        }

        if (pixels.IsPalette && pixels.PaletteRed is { Length: > 0 } red
            && pixels.PaletteGreen is { } green && pixels.PaletteBlue is { } blue)
        {
            // 表の範囲の外の値は、表の端の色にする。
            for (int i = 0; i < count; i++)
            {
                // Example: stored value 5 with PaletteFirstMapped 10 gives -5, which is clamped to
                // entry 0.
                int entry = Math.Clamp(Stored(data, i, pixels) - pixels.PaletteFirstMapped, 0, red.Length - 1);
                bgra[i * 4] = blue[entry];
                bgra[i * 4 + 1] = green[entry];
                bgra[i * 4 + 2] = red[entry];
                bgra[i * 4 + 3] = 255;
            }
            return frame;
        }

        double slope = pixels.RescaleSlope ?? 1, intercept = pixels.RescaleIntercept ?? 0;
        var (low, width) = DisplayRange(pixels);
        for (int i = 0; i < count; i++)
        {
            double value = Stored(data, i, pixels) * slope + intercept;
            // A zero width acts as a threshold, with values above low going to 255 and the rest to
            // 0.
            double level = width > 0 ? (value - low) / width * 255 : value > low ? 255 : 0;
            byte gray = (byte)Math.Clamp(Math.Round(level), 0, 255);
            // The inversion happens after windowing, so the window still applies to the raw
            // values.
            if (pixels.IsMonochrome1) gray = (byte)(255 - gray);
            bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = gray;
            bgra[i * 4 + 3] = 255;
        }
        return frame;
    }

    /// <summary>
    /// モノクロ 1 コマの生の値（Rescale 後、表示窓の前）。1 画素 1 サンプルでなければ null。
    /// </summary>
    public static double[]? ExtractMonochromeValues(ReadOnlySpan<byte> data, PixelDescription pixels)
    {
        // Only the sample count is checked, so a palette or other single-sample image also returns
        // values.
        if (pixels.SamplesPerPixel != 1) return null;
        double slope = pixels.RescaleSlope ?? 1, intercept = pixels.RescaleIntercept ?? 0;
        var values = new double[pixels.Rows * pixels.Columns];
        for (int i = 0; i < values.Length; i++)
            values[i] = Stored(data, i, pixels) * slope + intercept;
        return values;
    }

    /// <summary>
    /// 0 から 255 に割り当てる値の範囲（下端と幅、Rescale 後）。表示窓があればその窓、
    /// 無い（幅 1 未満を含む）ときは BitsStored で表せる値の全範囲。
    /// </summary>
    internal static (double Low, double Width) DisplayRange(PixelDescription pixels)
    {
        // A window width under 1 falls through to the full stored range.
        if (pixels.WindowCenter is { } center && pixels.WindowWidth is >= 1)
        {
            // PS3.3 C.11.2.1.2.1 の一次関数: c - 0.5 - (w - 1) / 2 以下が 0、そこから w - 1 の幅で 255 まで。
            double width = pixels.WindowWidth.Value - 1;
            // Example: center 40 and width 400 give width 399 and low 40 - 0.5 - 199.5, which is
            // -160.
            return (center - 0.5 - width / 2, width);
        }
        // For 12 signed bits, min is -2048 and max is 2047.
        int min = pixels.PixelRepresentation == 1 ? -(1 << (pixels.BitsStored - 1)) : 0;
        int max = min + (1 << pixels.BitsStored) - 1;
        double slope = pixels.RescaleSlope ?? 1, intercept = pixels.RescaleIntercept ?? 0;
        double a = min * slope + intercept, b = max * slope + intercept;
        // Min and Abs keep the width positive when the slope is negative and turns a and b around.
        return (Math.Min(a, b), Math.Abs(b - a));
    }

    /// <summary>
    /// サンプル <paramref name="index"/> の格納値。HighBit で終わる BitsStored ビットを取り出し、
    /// PixelRepresentation = 1 なら符号を広げる。
    /// </summary>
    private static int Stored(ReadOnlySpan<byte> data, int index, PixelDescription pixels)
    {
        int bytes = (pixels.BitsAllocated + 7) / 8;
        int raw = 0;
        for (int b = bytes - 1; b >= 0; b--)
            raw = (raw << 8) | data[index * bytes + b];
        int bits = pixels.BitsStored;
        // The shift puts the lowest stored bit at bit 0. For BitsStored 12 and HighBit 11 the
        // shift is 0 and the mask is 0xFFF.
        int value = (int)(((uint)raw >> (pixels.HighBit - bits + 1)) & (uint)((1L << bits) - 1));
        // Example: 0xFFF with 12 signed bits has bit 11 set, so the value becomes 4095 - 4096,
        // which is -1. The bits < 32 test keeps 1 << bits from wrapping.
        if (pixels.PixelRepresentation == 1 && bits < 32 && (value & (1 << (bits - 1))) != 0)
            value -= 1 << bits;
        return value;
    }
}
