using Cine.Core.Imaging;

namespace Cine.Tests;

public class PixelDecodingTests
{
    /// <summary>サンプル列を BitsAllocated に合わせて Little-Endian に並べる。</summary>
    private static byte[] Samples(int bitsAllocated, params int[] values) => bitsAllocated == 8
        ? values.Select(v => (byte)v).ToArray()
        : values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();

    private static byte[] Gray(PixelFrame frame)
    {
        Assert.All(Enumerable.Range(0, frame.Width * frame.Height), i =>
        {
            Assert.Equal(frame.Bgra[i * 4], frame.Bgra[i * 4 + 2]);
            Assert.Equal(frame.Bgra[i * 4 + 1], frame.Bgra[i * 4 + 2]);
            Assert.Equal(255, frame.Bgra[i * 4 + 3]);
        });
        return frame.Bgra.Where((_, i) => i % 4 == 0).ToArray();
    }

    [Theory]
    // 8 ビット、窓なし: 値の全範囲 0〜255。
    [InlineData("MONOCHROME2", 8, 8, 7, 0, null, null, null, null, new[] { 0, 100, 255 }, new byte[] { 0, 100, 255 })]
    [InlineData("MONOCHROME1", 8, 8, 7, 0, null, null, null, null, new[] { 0, 100, 255 }, new byte[] { 255, 155, 0 })]
    // 12 ビット（上位 4 ビットはごみ）、窓なし: 0〜4095。
    [InlineData("MONOCHROME2", 16, 12, 11, 0, null, null, null, null, new[] { 0xF000, 0x0FFF, 0xA800 }, new byte[] { 0, 255, 128 })]
    // 符号付き 12 ビット（-50, 50, 100）を ×2 − 100 して、中心 0・幅 201 の窓（-100.5〜99.5）で見る。
    [InlineData("MONOCHROME2", 16, 12, 11, 1, 2.0, -100.0, 0.0, 201.0, new[] { 0xFFCE, 0x0032, 0x0064 }, new byte[] { 0, 128, 255 })]
    // 高位ビットが 13 の 12 ビット: 下 2 ビットは捨てる。
    [InlineData("MONOCHROME2", 16, 12, 13, 0, null, null, 2048.0, 4096.0, new[] { 0x0003, 0x3FFC, 0x2000 }, new byte[] { 0, 255, 128 })]
    public void MonochromeFollowsBitsRescaleAndWindow(string photometric, int bitsAllocated, int bitsStored, int highBit,
        int signed, double? slope, double? intercept, double? center, double? width, int[] samples, byte[] expected)
    {
        var pixels = new PixelDescription
        {
            Rows = 1, Columns = samples.Length, PhotometricInterpretation = photometric,
            BitsAllocated = bitsAllocated, BitsStored = bitsStored, HighBit = highBit, PixelRepresentation = signed,
            RescaleSlope = slope, RescaleIntercept = intercept, WindowCenter = center, WindowWidth = width
        };
        Assert.Equal(expected, Gray(NativeFrameConverter.Convert(Samples(bitsAllocated, samples), pixels)));
    }

    [Fact]
    public void PaletteStartsAtTheFirstMappedValue()
    {
        var pixels = new PixelDescription
        {
            Rows = 1, Columns = 3, PhotometricInterpretation = "PALETTE COLOR", PaletteFirstMapped = 5,
            PaletteRed = [10, 20, 30], PaletteGreen = [40, 50, 60], PaletteBlue = [70, 80, 90]
        };
        // 9 は表の外なので最後の色。
        var frame = NativeFrameConverter.Convert(new byte[] { 5, 6, 9 }, pixels);
        Assert.Equal(new byte[] { 70, 40, 10, 255, 80, 50, 20, 255, 90, 60, 30, 255 }, frame.Bgra);
    }

    [Theory]
    [InlineData(0, 8)]
    [InlineData(1, 8)]
    [InlineData(0, 16)]
    [InlineData(1, 16)]
    public void RgbReadsEitherPlanarConfiguration(int planar, int bits)
    {
        int[][] rgb = [[255, 0, 0], [1, 2, 3]];
        var samples = planar == 0
            ? rgb.SelectMany(p => p)
            : Enumerable.Range(0, 3).SelectMany(c => rgb.Select(p => p[c]));
        // 16 ビットでは上位 8 ビットが色、下位はごみ。
        var data = Samples(bits, samples.Select(v => bits == 8 ? v : v << 8 | 0x7F).ToArray());
        var pixels = new PixelDescription
        {
            Rows = 1, Columns = 2, SamplesPerPixel = 3, PhotometricInterpretation = "RGB", PlanarConfiguration = planar,
            BitsAllocated = bits, BitsStored = bits, HighBit = bits - 1
        };
        Assert.Equal(new byte[] { 0, 0, 255, 255, 3, 2, 1, 255 }, NativeFrameConverter.Convert(data, pixels).Bgra);
    }

    /// <summary>RLE の 1 コマ: 64 バイトのヘッダ（セグメント数と開始位置）に符号済みのセグメントを続ける。</summary>
    internal static byte[] Rle(params byte[][] segments)
    {
        var header = new byte[64];
        BitConverter.TryWriteBytes(header.AsSpan(0), segments.Length);
        int offset = 64;
        for (int s = 0; s < segments.Length; s++)
        {
            BitConverter.TryWriteBytes(header.AsSpan(4 + s * 4), offset);
            offset += segments[s].Length;
        }
        return header.Concat(segments.SelectMany(s => s)).ToArray();
    }

    [Fact]
    public void RleJoinsByteSegmentsIntoLittleEndianSamples()
    {
        // 上位バイトは 1 を 4 回くり返し、下位バイトは -128（何もしない）のあとに 4 バイトをそのまま。
        var frame = Rle([0xFD, 0x01], [0x80, 3, 0x10, 0x20, 0x30, 0x40]);
        Assert.Equal(new byte[] { 0x10, 1, 0x20, 1, 0x30, 1, 0x40, 1 }, RleDecoder.Decode(frame, 2, 2, 1, 16));
    }

    [Fact]
    public void RleInterleavesColourPlanes()
    {
        var frame = Rle([1, 255, 1], [0xFF, 0], [1, 0, 3]);
        Assert.Equal(new byte[] { 255, 0, 0, 1, 0, 3 }, RleDecoder.Decode(frame, 1, 2, 3, 8));
        Assert.Throws<InvalidDataException>(() => RleDecoder.Decode(frame, 1, 2, 1, 8));
    }
}
