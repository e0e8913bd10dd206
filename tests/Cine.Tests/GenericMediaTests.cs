/*
 * Runs the generic media path end to end on small fixture files. GenericScanner sorts a temp
 * folder into videos, image folders and unusable files. The AVI and MP4 readers must find every
 * frame, and ContentFingerprint must depend on the bytes alone. Each test copies fixtures out of
 * the source tree into its own temp folder, and Dispose removes that folder with everything in it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Cine.Core.Generic;

namespace Cine.Tests;

/// <summary>
/// Data/Generic holds files made once with Debian's ffmpeg: clip.avi (MJPEG, 32x16, 4 frames at
/// 10 fps, JUNK chunks dropped), clip.mp4 (H.264, 32x16, 6 frames at 10 fps, B-frames, keyframes
/// 1 and 4 in decode order), 1.bmp and 2.png (8x6) and 10.jpg (12x6).
/// </summary>
public sealed class GenericMediaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cine-generic-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path, so fixtures are
    /// read from beside the source rather than from the build output folder.
    /// </summary>
    private static string Data(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Data", "Generic", name);

    /// <summary>
    /// Creates any subfolder named in the target first, so a target such as photos/1.bmp lands in a
    /// new photos folder under the test's temp folder.
    /// </summary>
    private string Copy(string name, string to)
    {
        var path = Path.Combine(_dir, to);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Data(name), path);
        return path;
    }

    [Fact]
    public void ScanFindsVideosAndAnImageFolderAndCountsTheUnusable()
    {
        Copy("clip.avi", "clip.avi");
        Copy("clip.mp4", "clip.mp4");
        foreach (var name in new[] { "10.jpg", "2.png", "1.bmp" })
        {
            Copy(name, Path.Combine("photos", name));
        }
        File.WriteAllText(Path.Combine(_dir, "old.mov"), "not read");
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "not media");

        var scan = GenericScanner.Scan([_dir]);

        // Seven files are seen in all, yet Unusable lists only the .mov. The .txt counts toward
        // FilesSeen but is not reported as unusable media.
        Assert.Equal(7, scan.FilesSeen);
        Assert.False(scan.Cancelled);
        Assert.Equal((2, 1, 3), (scan.VideoCount, scan.ImageFolderCount, scan.ImageCount));
        var videos = scan.Items.Where(i => i.Kind == GenericKind.Video)
            .Select(i => (Path.GetFileName(i.SourcePath), i.Info.Width, i.Info.Height, i.Info.FrameCount, i.Info.DurationMs));
        // Durations follow from the frames at 10 fps: 4 frames give 400 ms and 6 give 600 ms.
        // Order() makes the comparison independent of the order the scan returns them in.
        Assert.Equal([("clip.avi", 32, 16, 4, 400.0), ("clip.mp4", 32, 16, 6, 600.0)], videos.Order());
        var images = scan.Items.Single(i => i.Kind == GenericKind.Image);
        Assert.Equal(Path.Combine(_dir, "photos"), images.SourcePath);
        // Name order reads the numbers as numbers.
        Assert.Equal(["1.bmp", "2.png", "10.jpg"], images.Files.Select(f => Path.GetFileName(f.Path)));
        // The folder reports 8×6 even though 10.jpg is 12×6.
        Assert.Equal((8, 6), (images.Info.Width, images.Info.Height));
        Assert.Equal(new Dictionary<string, int> { [".mov"] = 1 }, scan.Unusable);

        Assert.Equal(2, GenericScanner.CountVideos(_dir, CancellationToken.None));
        // A token cancelled before the scan starts gives a result marked Cancelled that holds no
        // items.
        Assert.True(GenericScanner.Scan([_dir], new CancellationToken(true)) is { Cancelled: true, HasItems: false });
    }

    [Fact]
    public void CountSizesStopsAtTheSecondSize()
    {
        string[] files = [Data("1.bmp"), Data("2.png"), Data("10.jpg")];
        // 1.bmp and 2.png are both 8×6, which makes one size. Adding 10.jpg at 12×6 makes two,
        // which is the limit passed in.
        Assert.Equal(1, ImageFileFrameSource.CountSizes(files[..2], 2));
        Assert.Equal(2, ImageFileFrameSource.CountSizes(files, 2));
    }

    [Theory]
    [InlineData(false, "idx1")]
    [InlineData(true, "chunks")]
    public void AviLayoutFindsEveryJpegFrame(bool dropIndex, string source)
    {
        var path = Copy("clip.avi", "clip.avi");
        if (dropIndex)
        {
            // Renaming idx1 makes the reader walk the movi list instead.
            var bytes = File.ReadAllBytes(path);
            var at = bytes.AsSpan().IndexOf("idx1"u8);
            "JUNK"u8.CopyTo(bytes.AsSpan(at));
            File.WriteAllBytes(path, bytes);
        }

        using var stream = File.OpenRead(path);
        var layout = AviLayout.Read(stream)!;
        var (chunks, found) = layout.FindVideoChunks(stream);

        // The source is "idx1" while the index chunk is readable and "chunks" once its tag is
        // overwritten. FrameMs is 100 because the clip runs at 10 fps.
        Assert.Equal(("MJPG", 100.0, source), (layout.Codec, layout.FrameMs, found));
        Assert.Equal(4, chunks.Count);
        var file = File.ReadAllBytes(path);
        // Each chunk is one whole JPEG: SOI at its start, EOI at its end.
        Assert.All(chunks, c => Assert.Equal(
            (0xFF, 0xD8, 0xFF, 0xD9),
            (file[c.Pos], file[c.Pos + 1], file[c.Pos + c.Size - 2], file[c.Pos + c.Size - 1])));
    }

    [Fact]
    public void Mp4IndexPutsFramesInDisplayOrderWithTheirKeyframes()
    {
        var index = Mp4Index.TryRead(Data("clip.mp4"))!;

        Assert.Equal((6, 600.0, "stbl"), (index.FrameCount, index.DurationMs, index.Source));
        // ElapsedMs steps 100 ms per display position. The two keyframes come out as display
        // indices 0 and 3.
        Assert.Equal([0.0, 100, 200, 300, 400, 500], Enumerable.Range(0, 6).Select(index.ElapsedMs));
        Assert.Equal([0, 3], index.KeyIndices);
    }

    [Theory]
    [InlineData(1000)]
    [InlineData(ContentFingerprint.WholeLimit + ContentFingerprint.RegionSize)]
    public void FingerprintFollowsTheContentNotThePath(int size)
    {
        var bytes = new byte[size];
        // Seeding Random with the size gives the same bytes on every run. The second size lies
        // RegionSize bytes beyond WholeLimit.
        new Random(size).NextBytes(bytes);
        var a = Path.Combine(_dir, "a.mp4");
        var b = Path.Combine(_dir, "sub", "b.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(b)!);
        File.WriteAllBytes(a, bytes);
        File.WriteAllBytes(b, bytes);
        // Equal bytes at two paths, one in a subfolder, give equal results, so neither the name
        // nor the folder enters the computation.
        Assert.Equal(ContentFingerprint.Compute(a), ContentFingerprint.Compute(b));

        // One byte in the middle changes: inside the middle region of a sampled file too.
        bytes[size / 2] ^= 1;
        File.WriteAllBytes(b, bytes);
        Assert.NotEqual(ContentFingerprint.Compute(a).Fingerprint, ContentFingerprint.Compute(b).Fingerprint);
    }
}
