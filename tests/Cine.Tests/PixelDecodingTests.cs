/*
 * Tests the DICOM pixel path from raw samples to BGRA. NativeFrameConverter handles uncompressed
 * samples and RleDecoder handles RLE frames. DicomImageFile opens whole files written by
 * TestDicom, and the frame sources and GrayscaleAnalyzer play frames and choose a window. Samples
 * and Rle build byte input by hand. Gray checks that a frame is grey before reducing it to one
 * byte per pixel. Files go into a temp folder that Dispose removes.
 */
using Cine.Core.Dicom;
using Cine.Core.Imaging;
using FellowOakDicom;

namespace Cine.Tests;

public class PixelDecodingTests : IDisposable
{
    /// <summary>サンプル列を BitsAllocated に合わせて Little-Endian に並べる。</summary>
    private static byte[] Samples(int bitsAllocated, params int[] values) => bitsAllocated == 8
        ? values.Select(v => (byte)v).ToArray()
        : values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();

    private static byte[] Gray(PixelFrame frame)
    {
        // Every pixel must have B = G = R and full alpha. Only the blue bytes are then returned.
        Assert.All(Enumerable.Range(0, frame.Width * frame.Height), i =>
        {
            Assert.Equal(frame.Bgra[i * 4], frame.Bgra[i * 4 + 2]);
            Assert.Equal(frame.Bgra[i * 4 + 1], frame.Bgra[i * 4 + 2]);
            Assert.Equal(255, frame.Bgra[i * 4 + 3]);
        });
        return frame.Bgra.Where((_, i) => i % 4 == 0).ToArray();
    }

    [Theory]
    // 12 ビット（上位 4 ビットはごみ）、窓なし: 0〜4095。
    [InlineData(16, 12, 11, null, null, new[] { 0xF000, 0x0FFF, 0xA800 }, new byte[] { 0, 255, 128 })]
    // 高位ビットが 13 の 12 ビット: 下 2 ビットは捨てる。
    [InlineData(16, 12, 13, 2048.0, 4096.0, new[] { 0x0003, 0x3FFC, 0x2000 }, new byte[] { 0, 255, 128 })]
    public void MonochromeReadsTheStoredBits(int bitsAllocated, int bitsStored, int highBit,
        double? center, double? width, int[] samples, byte[] expected)
    {
        var pixels = new PixelDescription
        {
            Rows = 1, Columns = samples.Length, BitsAllocated = bitsAllocated, BitsStored = bitsStored, HighBit = highBit,
            WindowCenter = center, WindowWidth = width
        };
        // The first case keeps bits 0–11: 0xF000 gives 0, 0x0FFF gives 4095, shown as 255, and
        // 0xA800 gives 2048, shown as 128. The second case keeps bits 2–13, so 0x3FFC gives 4095
        // and 0x2000 gives 2048, and the window centred at 2048 with width 4096 maps them the same
        // way.
        Assert.Equal(expected, Gray(NativeFrameConverter.Convert(Samples(bitsAllocated, samples), pixels)));
    }

    [Theory]
    [InlineData(0, 8)]
    [InlineData(1, 8)]
    [InlineData(0, 16)]
    [InlineData(1, 16)]
    public void RgbReadsEitherPlanarConfiguration(int planar, int bits)
    {
        int[][] rgb = [[255, 0, 0], [1, 2, 3]];
        // Planar configuration 0 interleaves R, G and B within each pixel. Configuration 1 writes
        // all the R values, then all the G, then all the B.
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
        // (255, 0, 0) comes out as 0, 0, 255, 255 and (1, 2, 3) as 3, 2, 1, 255, so only the top
        // eight bits of each 16-bit sample reach the colour.
        Assert.Equal(new byte[] { 0, 0, 255, 255, 3, 2, 1, 255 }, NativeFrameConverter.Convert(data, pixels).Bgra);
    }

    /// <summary>RLE の 1 コマ: 64 バイトのヘッダ（セグメント数と開始位置）に符号済みのセグメントを続ける。</summary>
    private static byte[] Rle(params byte[][] segments)
    {
        var header = new byte[64];
        // The header holds the segment count first, then each segment's offset. The first offset
        // is 64, right after the header.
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
        // The output pairs each low byte with its high byte, giving the four 16-bit samples
        // 0x0110, 0x0120, 0x0130 and 0x0140.
        Assert.Equal(new byte[] { 0x10, 1, 0x20, 1, 0x30, 1, 0x40, 1 }, RleDecoder.Decode(frame, 2, 2, 1, 16));
    }

    [Fact]
    public void RleRefusesAWrongSegmentCount() =>
        Assert.Throws<InvalidDataException>(() => RleDecoder.Decode(Rle([0, 1], [0, 2]), 1, 1, 3, 8));

    // ---- ファイルから（DicomImageFile.Open → GetFrame）----

    private readonly string _dir = Directory.CreateTempSubdirectory("cine-pixels").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// JPEG Lossless（SV1）の 1 コマ: 2 × 4 の 12 ビット値 0, 4095, 2048, 1000, 1, 4094, 1024, 3072 を
    /// dcmtk の dcmcjpeg --encode-lossless-sv1 で符号化したもの。
    /// </summary>
    private const string LosslessFrame =
        "/9j/4AAQSkZJRgABAQAAAQABAAD/wwALEAACAAQBAREA/8QAFwABAQEBAAAAAAAAAAAAAAAADAsBEP/aAAgBAQABAADn/wDAAnz6/wDSAKAD///Z";

    /// <summary>画像の要素をそろえたファイル（窓・パレットなどは呼び出し側が足す）。</summary>
    private static TestDicom Image(string syntax, string photometric, int rows, int columns, int bits, int stored,
        int samples = 1, int frames = 1) => new TestDicom(syntax)
        .Add(DicomTag.PhotometricInterpretation, "CS", photometric)
        .Add(DicomTag.Rows, "US", (ushort)rows).Add(DicomTag.Columns, "US", (ushort)columns)
        .Add(DicomTag.SamplesPerPixel, "US", (ushort)samples).Add(DicomTag.NumberOfFrames, "IS", frames.ToString())
        .Add(DicomTag.BitsAllocated, "US", (ushort)bits).Add(DicomTag.BitsStored, "US", (ushort)stored)
        .Add(DicomTag.HighBit, "US", (ushort)(stored - 1));

    [Theory]
    // 窓の無い 8 ビット MONOCHROME1（Implicit VR）。
    [InlineData("mono1", new byte[] { 255, 155, 0 })]
    // 符号付き 12 ビット、2 コマ目を Rescale（×2 − 100）と窓（0, 201）で。
    [InlineData("native16", new byte[] { 0, 128, 255 })]
    // 記述子 (3, 5, 16) のパレット: 16 ビットの表は上位バイトを使う。
    [InlineData("palette", new byte[] { 70, 40, 10, 255, 80, 50, 20, 255, 90, 60, 30, 255 })]
    // RLE の RGB は、ファイルがどちらの PlanarConfiguration を書いていても同じ色になる。
    [InlineData("rle-planar0", new byte[] { 0, 0, 255, 255, 3, 0, 1, 255 })]
    [InlineData("rle-planar1", new byte[] { 0, 0, 255, 255, 3, 0, 1, 255 })]
    // 窓なしの 12 ビット: 0〜4095 を 256 階調に。
    [InlineData("jpeg-lossless", new byte[] { 0, 255, 128, 62, 0, 255, 64, 191 })]
    public void FileFramesDecodeToBgra(string kind, byte[] expected)
    {
        // MONOCHROME1 inverts, so 0, 100 and 255 show as 255, 155 and 0; the trailing 0 pads the
        // data to an even length. In native16 the second frame holds -50, 50 and 100 as signed
        // values. Rescaled, these become -200, 0 and 100, and the window centred on 0 puts them at
        // 0, 128 and 255.
        var dicom = kind switch
        {
            "mono1" => Image(TestDicom.ImplicitLE, "MONOCHROME1", 1, 3, 8, 8).Add(DicomTag.PixelData, "OB", [0, 100, 255, 0]),
            "native16" => Image(TestDicom.ExplicitLE, "MONOCHROME2", 1, 3, 16, 12, frames: 2)
                .Add(DicomTag.PixelRepresentation, "US", (ushort)1)
                .Add(DicomTag.RescaleSlope, "DS", "2").Add(DicomTag.RescaleIntercept, "DS", "-100")
                .Add(DicomTag.WindowCenter, "DS", "0").Add(DicomTag.WindowWidth, "DS", "201")
                .Add(DicomTag.PixelData, "OW", Samples(16, 0, 0, 0, 0xFFCE, 0x0032, 0x0064), 2),
            "palette" => Image(TestDicom.ExplicitLE, "PALETTE COLOR", 1, 3, 8, 8)
                .Add(DicomTag.RedPaletteColorLookupTableDescriptor, "US", 3, 5, 16)
                .Add(DicomTag.RedPaletteColorLookupTableData, "OW", Samples(16, 0x0A00, 0x1400, 0x1E00), 2)
                .Add(DicomTag.GreenPaletteColorLookupTableData, "OW", Samples(16, 0x2800, 0x3200, 0x3C00), 2)
                .Add(DicomTag.BluePaletteColorLookupTableData, "OW", Samples(16, 0x4600, 0x5000, 0x5A00), 2)
                .Add(DicomTag.PixelData, "OB", [5, 6, 9, 0]),
            "rle-planar0" or "rle-planar1" => Image(TestDicom.Rle, "RGB", 1, 2, 8, 8, samples: 3)
                .Add(DicomTag.PlanarConfiguration, "US", (ushort)(kind[^1] - '0'))
                .AddFragments(null, Rle([1, 255, 1], [0xFF, 0], [1, 0, 3])),
            _ => Image(TestDicom.JpegLossless, "MONOCHROME2", 2, 4, 16, 12)
                .AddFragments(null, Convert.FromBase64String(LosslessFrame)),
        };
        // In the palette file the first mapped value is 5, so 5 and 6 take entries 0 and 1, and 9,
        // past the end, takes the last entry; the high byte of each entry is the colour. In the
        // RLE file the red segment copies 255 and 1, green repeats 0 twice and blue copies 0 and
        // 3, which gives the pixels (255, 0, 0) and (1, 0, 3).
        using var file = DicomImageFile.Open(dicom.Write(Path.Combine(_dir, kind + ".dcm")));
        // The last frame is read: the second one in native16 and the only one everywhere else. The
        // lossless values scale by 255/4095 and round, so 1000 gives 62, 1024 gives 64 and 3072
        // gives 191.
        var frame = file.GetFrame(file.FrameCount - 1);
        // モノクロは B = G = R を確かめてから、1 画素 1 バイトで比べる。
        Assert.Equal(expected, kind.StartsWith("rle") || kind == "palette" ? frame.Bgra : Gray(frame));
    }

    [Fact]
    public void TwelveBitSeriesGetsAnAutomaticWindow()
    {
        // 3 コマとも 100〜1100 の傾斜。窓が無いと 0〜4095 の 1/4 ほどの階調しか使わない。
        var ramp = Enumerable.Range(0, 16).Select(i => 100 + i * 1000 / 15).ToArray();
        TestDicom Series() => Image(TestDicom.ExplicitLE, "MONOCHROME2", 4, 4, 16, 12, frames: 3)
            .Add(DicomTag.PixelData, "OW", Samples(16, [.. ramp, .. ramp, .. ramp]), 2);

        using var source = new MultiFrameSource(DicomImageFile.Open(Series().Write(Path.Combine(_dir, "auto.dcm"))), true);
        var plan = GrayscaleAnalyzer.Analyze(source);
        Assert.True(plan.CanAuto);
        // A centre of 600.5 and a width of 1001 span exactly 100 to 1100, so the first pixel maps
        // to 0 and the last to 255.
        Assert.Equal(new GrayscaleWindow(600.5, 1001), plan.Auto);
        source.WindowOverride = plan.Auto;
        var frame = source.GetFrame(1);
        Assert.Equal((0, 255), (frame.Bgra[0], frame.Bgra[15 * 4]));
        // 返すコマは写しなので、書き換えても次に読むコマは元のまま。
        frame.Bgra[0] = 99;
        Assert.Equal(0, source.GetFrame(1).Bgra[0]);

        // ファイルの窓がその範囲に合っていれば、ファイルのまま。
        var fitted = Series().Add(DicomTag.WindowCenter, "DS", "600").Add(DicomTag.WindowWidth, "DS", "1000");
        using var fittedSource = new MultiFrameSource(DicomImageFile.Open(fitted.Write(Path.Combine(_dir, "fit.dcm"))), true);
        // The file's own window, centre 600 and width 1000, already covers the ramp, so no
        // automatic window is offered.
        Assert.False(GrayscaleAnalyzer.Analyze(fittedSource).CanAuto);
    }

    [Fact]
    public void SingleFrameFilesPlayAsOneSourceInTheGivenOrder()
    {
        // Each file holds one 8-bit pixel, with a zero byte padding the data to an even length.
        string File(string name, byte value) => Image(TestDicom.ExplicitLE, "MONOCHROME2", 1, 1, 8, 8)
            .Add(DicomTag.PixelData, "OB", [value, 0]).Write(Path.Combine(_dir, name));
        var files = new[] { File("b.dcm", 10), File("c.dcm", 20), File("a.dcm", 30) };

        using var source = SequenceFrameSource.FromOrderedFiles(files);
        Assert.Equal(3, source.FrameCount);
        // Frames follow the array order b, c, a, not the order of the file names.
        Assert.Equal([10, 20, 30], Enumerable.Range(0, 3).Select(i => source.GetFrame(i).Bgra[0]));
        // 速度の記録が無い連番は連番の既定値で再生する。
        Assert.Equal(FrameRate.SequenceDefault, source.Rate.Fps);
    }
}
