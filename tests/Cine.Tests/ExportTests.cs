/*
 * Tests export against one synthetic RGB DICOM series. The GIF test reads the output back with a
 * minimal GIF parser and an LZW decoder to check size, delays, colour tables and pixel indexes.
 * The still-image test uses a recording encoder to check names, counts and the cropped size. Other
 * tests check how joins and side-by-side plans map output frames to source frames, and how file
 * names and unique paths are built.
 */
using Cine.Core.Dicom;
using Cine.Core.Imaging;
using Cine.Core.Video;
using FellowOakDicom;

namespace Cine.Tests;

public sealed class ExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cine-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A DICOM file of 6 RGB frames, 80×40: the odd frames grey (every sample the pixel number mod
    /// 251), the even ones in colour.
    /// </summary>
    private MultiFrameSource Series(string frameTimeMs)
    {
        // 6 frames × 3200 pixels (80×40) × 3 interleaved samples, matching PlanarConfiguration 0.
        // i/3200 is the frame number and p is the pixel within the frame.
        var data = new byte[6 * 3200 * 3];
        for (var i = 0; i < 6 * 3200; i++)
        {
            var (grey, p) = (i / 3200 % 2 == 1, i % 3200);
            data[i * 3] = (byte)(p % 251);
            // Colour frames use p/7 for green and 3p, truncated to a byte, for blue; grey frames
            // repeat p % 251 in all three samples.
            data[i * 3 + 1] = (byte)(grey ? p % 251 : p / 7);
            data[i * 3 + 2] = (byte)(grey ? p % 251 : 3 * p);
        }
        var path = new TestDicom()
            .Add(DicomTag.PhotometricInterpretation, "CS", "RGB")
            .Add(DicomTag.Rows, "US", 40).Add(DicomTag.Columns, "US", 80)
            .Add(DicomTag.SamplesPerPixel, "US", 3).Add(DicomTag.PlanarConfiguration, "US", 0)
            .Add(DicomTag.NumberOfFrames, "IS", "6").Add(DicomTag.FrameTime, "DS", frameTimeMs)
            .Add(DicomTag.BitsAllocated, "US", 8).Add(DicomTag.BitsStored, "US", 8).Add(DicomTag.HighBit, "US", 7)
            .Add(DicomTag.PixelData, "OB", data)
            .Write(Path.Combine(_dir, "series.dcm"));
        return new MultiFrameSource(DicomImageFile.Open(path), copyValues: true);
    }

    /// <summary>Screen size, and per image the delay before it, whether it has its own colour table, and its data.</summary>
    private static (int Width, int Height, List<(int Delay, bool Local, List<byte> Data)> Images) ReadGif(string path)
    {
        var b = File.ReadAllBytes(path);
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(b, 0, 6));
        var images = new List<(int, bool, List<byte>)>();
        // The header is 13 bytes: the signature plus the logical screen descriptor. If bit 0x80 of
        // byte 10 is set, a global table of 3 × 2^(n+1) bytes follows, where n is the low three
        // bits; n = 7 gives 768 bytes.
        var pos = 13 + ((b[10] & 0x80) != 0 ? 3 << ((b[10] & 7) + 1) : 0);
        var delay = -1;
        // 0x3B is the GIF trailer.
        while (b[pos] != 0x3B)
        {
            var data = new List<byte>();
            if (b[pos] == 0x21)
            {
                // In a graphic control extension the delay in hundredths sits little-endian at
                // offsets 4 and 5. It applies to the next image, so it is kept until then.
                if (b[pos + 1] == 0xF9) delay = b[pos + 4] | b[pos + 5] << 8;
                // Skipping the introducer and label lets the shared sub-block loop below step over
                // the extension's blocks. Their bytes go into a list no image refers to.
                pos += 2;
            }
            else
            {
                Assert.Equal(0x2C, b[pos]);
                var local = b[pos + 9];
                images.Add((delay, (local & 0x80) != 0, data));
                // The image descriptor is 10 bytes, with its packed field at offset 9, followed by
                // any local colour table of the same size rule.
                pos += 10 + ((local & 0x80) != 0 ? 3 << ((local & 7) + 1) : 0);
                Assert.Equal(8, b[pos++]);   // LZW minimum code size
            }
            for (; b[pos] != 0; pos += b[pos] + 1) data.AddRange(b.AsSpan(pos + 1, b[pos]));   // sub-blocks
            // Steps over the zero-length block that ends the chain.
            pos++;
        }
        // Screen width and height are little-endian 16-bit values at bytes 6 to 9.
        return (b[6] | b[7] << 8, b[8] | b[9] << 8, images);
    }

    /// <summary>GIF LZW with 8-bit indexes: codes 9 to 12 bits wide, low bits first.</summary>
    private static List<byte> Decode(List<byte> data)
    {
        var output = new List<byte>();
        var table = new List<byte[]>();
        byte[]? previous = null;
        int size = 9, bits = 0, count = 0, pos = 0;
        while (true)
        {
            // Bytes are fed in at the top of the bit buffer so codes come out lowest bit first.
            for (; count < size; count += 8) bits |= data[pos++] << count;
            var code = bits & ((1 << size) - 1);
            bits >>= size;
            count -= size;
            // 256 and 257 are the clear and end codes for 8-bit indexes. A clear resets the table
            // to the 256 single bytes plus those two codes, at 9-bit width.
            if (code == 257) return output;
            if (code == 256)
            {
                table = Enumerable.Range(0, 258).Select(i => new[] { (byte)i }).ToList();
                (size, previous) = (9, null);
                continue;
            }
            // A code one past the table is the case where the new entry is the previous string
            // plus its own first byte.
            var entry = code < table.Count ? table[code] : [.. previous!, previous![0]];
            if (previous is not null && table.Count < 4096)
            {
                table.Add([.. previous, entry[0]]);
                // The width grows when the table fills the current code range, for example at 512
                // entries to 10 bits. It stops at 12 bits, and the table stops growing at 4096
                // entries.
                if (table.Count == 1 << size && size < 12) size++;
            }
            output.AddRange(entry);
            previous = entry;
        }
    }

    [Theory]
    [InlineData("100", 10, false)]
    [InlineData("16.667", 2, true)]    // 60 fps, above 50: held at 2/100 s, with a note
    public void ExportsAGifWithTheCroppedSizeAndDelay(string frameTimeMs, int delay, bool note)
    {
        var path = Path.Combine(_dir, "out.gif");
        var crop = new MaskRect(0.25, 0, 0.5, 0.5);
        using var source = Series(frameTimeMs);
        // StartFrame 1 exports frames 1 to 5, so five images are expected.
        var result = VideoExporter.Export(source, path, new ExportOptions
        {
            Format = VideoFormat.Gif,
            Watermark = false,
            StartFrame = 1,
            Masks = new MaskSet { Crop = crop },
        });

        var (width, height, images) = ReadGif(path);
        Assert.Equal(FrameCropper.SizeAfter(80, 40, crop), (width, height));
        Assert.Equal(Enumerable.Repeat(delay, 5), images.Select(i => i.Delay));
        Assert.Equal(delay, result.GifDelayHundredths);
        Assert.Equal(note, result.Warning is not null);
        // Frame 1 is grey and uses the grey global table, so its indexes are the pixel values
        // of the cropped area (columns 20..59, rows 0..19); the colour frames bring their own.
        Assert.Equal([false, true, false, true, false], images.Select(i => i.Local));
        // Index i maps to crop row i/40 and column 20 + i%40, that is source pixel row·80 +
        // column, taken mod 251. For example, i = 40 gives pixel 100 and index 100.
        var expected = Enumerable.Range(0, 40 * 20).Select(i => (byte)((i / 40 * 80 + 20 + i % 40) % 251));
        Assert.Equal(expected, Decode(images[0].Data));
    }

    /// <summary>
    /// Records each frame's size and writes a single byte instead of an image, so no real encoder
    /// is needed.
    /// </summary>
    private sealed class Encoder : IStillImageEncoder
    {
        public readonly List<(int Width, int Height)> Sizes = [];
        public string Name => "test";

        public void Save(PixelFrame frame, string path, StillImageFormat format, int jpegQuality)
        {
            Sizes.Add((frame.Width, frame.Height));
            File.WriteAllBytes(path, [(byte)format]);
        }
    }

    [Fact]
    public void StillExportCountsGreyAndColourFramesAfterTheCrop()
    {
        var encoder = new Encoder();
        // The crop takes the lower-left quarter, 40×20. EndFrame 2 gives frames 0 to 2, numbered
        // from 0001: frame 1 is grey and frames 0 and 2 are colour.
        var crop = new MaskRect(0, 0.5, 0.5, 0.5);
        using var source = Series("100");
        var result = StillExporter.Export(source, _dir, "s", new ExportOptions
        {
            Format = VideoFormat.Jpeg,
            Watermark = false,
            EndFrame = 2,
            Masks = new MaskSet { Crop = crop },
        }, encoder);

        Assert.Equal(["s_0001.jpg", "s_0002.jpg", "s_0003.jpg"], result.Paths.Select(Path.GetFileName));
        Assert.Equal((1, 2), (result.Grayscale, result.Color));
        Assert.All(encoder.Sizes, s => Assert.Equal((40, 20), s));
    }

    [Fact]
    public void JoinRepeatsTheFramesOfSlowerParts()
    {
        // Parts of 3 frames at 15 fps and 2 frames at 30 fps run at the faster 30 fps. Each frame
        // of the 15 fps part is shown twice, 3×2 = 6, and the plan lists (part, frame) pairs.
        var plan = VideoExporter.PlanJoin([(3, 15), (2, 30)]);
        Assert.Equal(30, plan.Fps);
        Assert.Equal([6, 2], plan.PartFrameCounts);
        Assert.Equal([(0, 0), (0, 0), (0, 1), (0, 1), (0, 2), (0, 2), (1, 0), (1, 1)], plan.Frames);
    }

    [Theory]
    // 1 mm and 2 mm, the right running backwards from 9 to 6: the fine step of 1 mm shows each
    // right frame twice at the left's 60 fps (the coarse step: SideBySideAlignTests).
    [InlineData(1.0, 2.0, SideBySideStep.Fine, SideBySideEnd.StopAtShorter, 60, "0,1,2,3,4,5,6", "9,8,8,7,7,6,6")]
    // Without spacing the indexes follow time at the faster rate, and the shorter side holds.
    [InlineData(null, null, SideBySideStep.Coarse, SideBySideEnd.HoldLast, 60, "0,1,2,3,4,5,6,7,8,9", "9,9,8,8,7,7,6,6,6,6")]
    public void SideBySidePlansAlignedFrames(double? leftMm, double? rightMm, SideBySideStep step, SideBySideEnd end,
        double fps, string left, string right)
    {
        var plan = SideBySide.Plan(new SideInput(0, 0, 9, 60, leftMm), new SideInput(9, 6, 9, 30, rightMm, -1),
            step, end, PlaybackSpeed.Normal);
        Assert.Equal(fps, plan.Fps);
        Assert.Equal(left, string.Join(",", plan.Frames.Select(f => f.Left)));
        Assert.Equal(right, string.Join(",", plan.Frames.Select(f => f.Right)));
    }

    [Theory]
    [InlineData(" A/B 1 ", "2024-01-02", 3, "A_B_1_2024-01-02_S3.gif")]
    [InlineData("  ", null, null, "case012_00000000_S0.gif")]
    public void FileNamesFollowTheirRules(string? patient, string? date, int? series, string expected)
    {
        Assert.Equal(expected, VideoExporter.BuildFileName(patient, date, series, VideoFormat.Gif, 12));
        Assert.Equal("x_join3.mp4", VideoExporter.BuildJoinedFileName("x", 3, VideoFormat.Mp4));
    }

    [Fact]
    public void UniquePathsCountFromTwo()
    {
        var path = Path.Combine(_dir, "a.gif");
        // A free path comes back unchanged; numbering begins at "(2)" and skips any number already
        // taken.
        Assert.Equal(path, VideoExporter.EnsureUniquePath(path));
        File.WriteAllText(path, "");
        File.WriteAllText(Path.Combine(_dir, "a (2).gif"), "");
        Assert.Equal(Path.Combine(_dir, "a (3).gif"), VideoExporter.EnsureUniquePath(path));
    }
}
