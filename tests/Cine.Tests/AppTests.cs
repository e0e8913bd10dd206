/*
 * Tests the application layer headlessly against a real database, log and work folder. These live
 * in a fresh temp directory per test and are torn down in Dispose. The tests cover shared start-up
 * through AppServices.Open, the single-instance lock, DICOM folder and media imports, and generic
 * video and image imports. They also cover time-range and template-name input parsing, mask review
 * counts, licence code activation and the fallback problem report. The import tests follow one
 * order: scan or prepare first, then register the result in the library.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Cine.App;
using Cine.App.Diagnostics;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Cine.Core.Licensing;
using FellowOakDicom;

namespace Cine.Tests;

/// <summary>
/// The program's own start-up and import paths, run through the App assembly without touching WPF:
/// one database, log and work area per test, in a temp folder.
/// </summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own folder
    /// and database and no state leaks between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cine-app-").FullName;
    private readonly AppLog _log;
    private readonly AppServices _services;

    public AppTests()
    {
        // The log is created first because AppServices.Open takes it; the database file lives in
        // the same temp folder.
        _log = new AppLog(Path.Combine(_dir, "logs"));
        _services = AppServices.Open(_log, Path.Combine(_dir, "cine.db"));
    }

    public void Dispose()
    {
        // Services and log are closed before the folder is deleted; files still open inside it
        // could make the recursive delete fail.
        _services.Dispose();
        _log.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>Writes a one-frame image of the given study and series.</summary>
    private static void WriteImage(string path, string sop, string series = "1.2.3.1")
    {
        // Callers pass nested paths such as cd/a/IM1 whose folders don't exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every image shares study 1.2.3 and, by default, series 1.2.3.1. The 8 zero bytes of
        // pixel data match 2 rows × 2 columns at two bytes per pixel.
        new TestDicom()
            .Add(DicomTag.SOPClassUID, "UI", "1.2.840.10008.5.1.4.1.1.7")
            .Add(DicomTag.SOPInstanceUID, "UI", sop)
            .Add(DicomTag.StudyInstanceUID, "UI", "1.2.3")
            .Add(DicomTag.SeriesInstanceUID, "UI", series)
            .Add(DicomTag.PatientName, "PN", "Doe^Jane")
            .Add(DicomTag.Modality, "CS", "XA")
            .Add(DicomTag.Rows, "US", (ushort)2)
            .Add(DicomTag.Columns, "US", (ushort)2)
            .Add(DicomTag.PixelData, "OW", new byte[8], 2)
            .Write(path);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the sample media is
    /// found beside the test sources rather than in the build output.
    /// </summary>
    private static string GenericData(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Data", "Generic", name);

    [Fact]
    public void OpenJoinsTheStoresOnOneDatabaseTheWayStartUpDoes()
    {
        // On a new database nothing needs rechecking, no licence exists so a watermark is
        // required, and saving one mask template makes the storage non-empty.
        Assert.Equal(0, _services.Library.RecheckSupport());
        Assert.True(_services.License.GetStatus() is { State: LicenseState.NoLicense, NeedsWatermark: true });
        _services.MaskTemplates.Save("dev|640x480", new MaskSet { Rects = { new MaskRect(0.1, 0.2, 0.3, 0.4) } });
        Assert.True(_services.GetStorageBytes() > 0);

        // A second Open of the same file sees what the first one's stores wrote.
        using var again = AppServices.Open(_log, PathOf("cine.db"));
        // The first instance is still open here, so this shows two concurrent opens of one file
        // share what was written.
        Assert.Equal(1, again.MaskTemplates.CountTemplates());
    }

    [Fact]
    public void OnlyOneCopyHoldsTheInstanceLock()
    {
        // A unique name keeps concurrent or repeated test runs from contending for the same
        // system-wide mutex.
        string name = "cine-test-" + Guid.NewGuid().ToString("N");
        // Another copy is another thread here: a mutex is re-entrant on the thread that holds it.
        bool OtherCopyGetsIt()
        {
            bool got = false;
            // The flag is written on the other thread and read only after Join, which guarantees
            // the write is visible.
            var other = new Thread(() =>
            {
                // Disposing at the end of the thread releases the lock if it was taken, so one
                // probe doesn't block the next.
                using var lockHeld = SingleInstance.TryAcquire(name);
                got = lockHeld is not null;
            });
            other.Start();
            other.Join();
            return got;
        }
        using (var held = SingleInstance.TryAcquire(name))
        {
            Assert.NotNull(held);
            Assert.False(OtherCopyGetsIt());
        }
        // Once the first holder is disposed, a new copy can take the lock, so Dispose is what
        // releases it.
        Assert.True(OtherCopyGetsIt());
    }

    [Fact]
    public void FolderImportListsTheStudy()
    {
        // Two instances of one series give 2 files seen, 1 new study, 1 new series and 2 new
        // instances.
        WriteImage(PathOf("cd/a/IM1"), "1.2.3.1.1");
        WriteImage(PathOf("cd/a/IM2"), "1.2.3.1.2");

        var batch = ImportRunner.ScanFolder(PathOf("cd"));
        var summary = _services.Library.Import(batch.Headers, batch.SourcePath, batch.SourceLabel);

        Assert.Equal((2, 1, 1, 2), (batch.FilesSeen, summary.NewStudies, summary.NewSeries, summary.NewInstances));
        var study = Assert.Single(_services.Library.GetStudies(LibraryStore.StudyListSort.StudyDateDescending));
        Assert.Equal(("1.2.3", "Doe^Jane"), (study.StudyUid, study.PatientName));
        // The files stay where they are; a folder import copies nothing.
        Assert.Equal([PathOf("cd/a/IM1"), PathOf("cd/a/IM2")], _services.Library.GetSeriesFiles("1.2.3.1").Order());
    }

    [Fact]
    public void MediaImportCopiesIntoTheWorkAreaAndSkipsWhatIsRegistered()
    {
        WriteImage(PathOf("media/DICOM/IM1"), "1.2.3.1.1");
        WriteImage(PathOf("media/DICOM/IM2"), "1.2.3.1.2");
        string work = PathOf("work");

        // The last argument is the set of already-registered instance paths, used to decide what
        // needs no copy.
        var first = ImportRunner.ScanMedia(PathOf("media"), work, "DISC", _services.Library.GetInstancePaths());
        _services.Library.Import(first.Headers, first.SourcePath, first.SourceLabel);

        Assert.Equal((2, 0), (first.CopiedFiles, first.AlreadyRegistered));
        // One folder per disc, named for its label; the layout inside is the disc's.
        Assert.StartsWith(Path.Combine(work, "DISC_"), first.CreatedFolder);
        Assert.True(File.Exists(Path.Combine(first.CreatedFolder!, "DICOM", "IM1")));
        // After a media import the library points at the copies in the work area, not at the disc.
        Assert.All(_services.Library.GetInstancePaths().Values, p => Assert.StartsWith(work, p));

        // The same disc again: everything is registered, so nothing is copied or staged.
        var second = ImportRunner.ScanMedia(PathOf("media"), work, "DISC", _services.Library.GetInstancePaths());
        // A rescan finds both instances registered and stages no headers. It creates no folder,
        // which is why the work area still holds only the first disc's folder.
        Assert.Equal((0, 2, null), (second.Headers.Count, second.AlreadyRegistered, second.CreatedFolder));
        Assert.Single(Directory.GetDirectories(work));
    }

    [Fact]
    public void GenericPrepareCopiesAndFingerprintsThenSkipsWhatIsRegistered()
    {
        // A clip sits at the top with an upper-case extension, and two images share a subfolder.
        // This layout yields two items: the video, and the image folder.
        Directory.CreateDirectory(PathOf("src/photos"));
        File.Copy(GenericData("clip.avi"), PathOf("src/Clip.AVI"));
        File.Copy(GenericData("1.bmp"), PathOf("src/photos/1.bmp"));
        File.Copy(GenericData("2.png"), PathOf("src/photos/2.png"));
        var scan = GenericScanner.Scan([PathOf("src")]);
        string work = PathOf("work");

        var prepared = GenericImportRunner.Prepare(scan, _services.Library.GetGenericKeys(), work);

        // Each copy must keep the source's size and content fingerprint. Images are renumbered
        // 0001, 0002 inside images0001, and the clip becomes video0001 with a lower-case
        // extension.
        Assert.Equal((3, 0), (prepared.CopiedFiles, prepared.AlreadyRegistered));
        string folder = prepared.CreatedFolder!;
        (string, long, string) Copied(string copy, string source) =>
            (copy, new FileInfo(PathOf(source)).Length, ContentFingerprint.Compute(PathOf(source)).Fingerprint);
        Assert.Equal(
            [Copied("images0001/0001.bmp", "src/photos/1.bmp"), Copied("images0001/0002.png", "src/photos/2.png"),
             Copied("video0001.avi", "src/Clip.AVI")],
            prepared.Items.SelectMany(i => i.Files)
                .Select(f => (Path.GetRelativePath(folder, f.Path), f.Size, f.Fingerprint)).Order());
        // Each item keeps one original name: the clip's own name, and for the image folder the
        // name of its first image.
        Assert.Equal(["1.bmp", "Clip.AVI"], prepared.Items.Select(i => i.OriginalName!).Order());

        _services.Library.ImportGeneric(prepared.Items, PathOf("src"), "動画・画像", DateTime.Now);
        var again = GenericImportRunner.Prepare(scan, _services.Library.GetGenericKeys(), work);
        // On the second pass AlreadyRegistered counts the 2 items, not the 3 files, and nothing is
        // copied or created.
        Assert.Equal((0, 2, 0, null), (again.Items.Count, again.AlreadyRegistered, again.CopiedFiles, again.CreatedFolder));
        Assert.Single(Directory.GetDirectories(work));
    }

    /// <summary>
    /// Worked values: 1:30 is 60+30 = 90 s. The full-width 1:02:03 is 3600+120+3 = 3723 s. In the
    /// two-part form minutes may exceed 59, so 90:00 is 5400 s, and spaces around the parts are
    /// ignored.
    /// </summary>
    [Theory]
    [InlineData("1:30", 90)]
    [InlineData("１：０２：０３", 3723)]
    [InlineData(" 90 : 00 ", 5400)]
    public void TimeParsesMinutesSecondsAndHours(string text, long seconds)
    {
        Assert.True(TimeRangeInput.TryParse(text, out var parsed, out var error));
        Assert.Equal((seconds, ""), (parsed, error));
    }

    /// <summary>
    /// Rejected cases: seconds of 60, minutes of 60 in the three-part form, a bare number, four
    /// parts and non-digits.
    /// </summary>
    [Theory]
    [InlineData("  ", "TimeRange_Empty")]
    [InlineData("1:60", "TimeRange_BadFormat")]
    [InlineData("1:60:00", "TimeRange_BadFormat")]
    [InlineData("90", "TimeRange_BadFormat")]
    [InlineData("1:2:3:4", "TimeRange_BadFormat")]
    [InlineData("a:10", "TimeRange_BadFormat")]
    public void TimeRefusesWhatItCannotRead(string text, string key)
    {
        Assert.False(TimeRangeInput.TryParse(text, out _, out var error));
        // Only the empty case uses a message without arguments; the others quote the trimmed
        // input.
        Assert.Equal(key == "TimeRange_Empty" ? Loc.S(key) : Loc.F(key, text.Trim()), error);
    }

    [Fact]
    public void TimeRangeResolvesToFramesAndSaysWhyNot()
    {
        // 10 frames, one every 1.5 s: 0, 1.5, ... 13.5 s of a 15 s video.
        var timeline = new ElapsedTimeline(10, i => i * 1500.0, 15000);
        // Start 0:03 = 3000 ms lands exactly on frame 2. End 0:05 = 5000 ms falls between frame 3
        // (4500 ms) and frame 4 (6000 ms), so the range ends at frame 3.
        var model = new TimeRangeViewModel(timeline, null, 0) { StartText = "0:03", EndText = "0:05" };
        Assert.True(model.TryApply(out var range));
        Assert.Equal(new FrameRange(2, 3), range);

        model.EndText = "0:02";
        Assert.False(model.TryApply(out _));
        Assert.Equal(Loc.S("TimeRange_StartAfterEnd"), model.ErrorText);
        // 16 s is past the 15 s length, and the message quotes the timeline's length text.
        model.EndText = "0:16";
        Assert.False(model.TryApply(out _));
        Assert.Equal(Loc.F("TimeRange_TooLong", timeline.LengthText), model.ErrorText);
        model.EndText = "0:xx";
        Assert.False(model.TryApply(out _));
        // An unreadable end is reported with the end-field prefix wrapped around the general
        // format message.
        Assert.Equal(Loc.F("TimeRange_EndPrefix", Loc.F("TimeRange_BadFormat", "0:xx")), model.ErrorText);
    }

    [Fact]
    public void MaskReviewCountsOnlyFramesInTheNarrowedRange()
    {
        var model = new MaskViewModel { FrameCount = 10 };
        // Each frame index set counts that frame as reviewed, so frames 0 to 6 are marked.
        for (int i = 0; i < 7; i++) model.FrameIndex = i;
        model.SetReviewRange(new FrameRange(5, 9));
        // Only frames 5 and 6 of the range 5..9 were seen, so 2 count and frames 7 to 9 remain.
        Assert.Equal(2, model.ReviewedCount);
        Assert.False(model.CanProceed);
    }

    [Theory]
    [InlineData("", "TemplateName_Empty")]
    [InlineData("   ", "TemplateName_Empty")]
    [InlineData("12345678901234567890123456789012345678901", "TemplateName_TooLong")]
    [InlineData("left\tside", "TemplateName_BadChar")]
    public void TemplateNameRefusesAnEmptyOrBadName(string name, string key)
    {
        var model = new TemplateNameViewModel(name, "640 × 480", 2, false, []);
        Assert.False(model.TryApply(out var applied));
        // A refused name comes out as the empty string along with the error text.
        Assert.Equal(("", key == "TemplateName_TooLong" ? Loc.F(key, 40) : Loc.S(key)), (applied, model.ErrorText));
        Assert.True(model.HasError);
    }

    [Fact]
    public void TemplateNameTrimsAndSaysWhenItOverwrites()
    {
        // The existing-names list holds "Left", so the name matches once trimmed and the model
        // flags the overwrite.
        var model = new TemplateNameViewModel("", "640 × 480", 2, false, ["Left"]) { NameText = "  Left " };
        Assert.True(model.WillOverwrite);
        Assert.True(model.TryApply(out var name));
        Assert.Equal("Left", name);
    }

    [Fact]
    public void LicenceCodesOnePerLineActivateAlsoWhenTypedWithSpaces()
    {
        // The licence window splits the box and activates each part, as here.
        string[] codes = [LicenseCode.Generate(RandomNumberGenerator.Create()), LicenseCode.Generate(RandomNumberGenerator.Create())];
        var registry = new MemoryStream();
        CodeRegistry.Write(registry, codes.Select(c => (c, LicenseKind.Ticket30)));
        // Write leaves the stream at its end; rewinding lets Load read the registry from the
        // start.
        registry.Position = 0;
        var manager = new LicenseManager(_services.Database, CodeRegistry.Load(registry));
        // The first code is typed in groups of 4 separated by ideographic spaces, followed by
        // blank lines and a leading space. The second code is in its formatted form; SplitCodes
        // must still yield exactly two activatable codes.
        string typed = string.Join("　", codes[0].Chunk(4).Select(g => new string(g))) + "\r\n\r\n " + LicenseCode.Format(codes[1]);

        Assert.Equal([true, true], LicenseViewModel.SplitCodes(typed).Select(c => manager.Activate(c).Success));
    }

    [Fact]
    public void FallbackReportLeavesOutPathsAndUids()
    {
        // The environment variable is process-wide, so the old value is saved here and restored in
        // finally even when an assertion fails.
        string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            // These operations, the exception text and the extra field all carry a name and UIDs
            // that must not reach the report; the check is that "Doe" never appears.
            _services.Operations.Add(@"開いた D:\患者\Doe^Jane\1.2.392.200036.9116.2.6.1.48.1215\IM0001");
            _services.Operations.Add(@"書き出し先 C:\Users\Jane Doe\Desktop");
            var error = new InvalidDataException(@"読めない: C:\Users\Doe\1.2.392.200036.9116.2.6.1.48.1215.dcm");
            // The series key is a short hash of the UID, so it may appear in the report while the
            // UID itself may not.
            var data = new DataStructureSnapshot { Modality = "XA", SeriesKey = UidHasher.Short("1.2.3.4.5.6") };

            string? path = ProblemReporter.WriteFallbackFile(error, data, _services, [new("出力先", @"\\server\Jane Doe\out")]);

            Assert.Equal(AppServices.LogDirectory, Path.GetDirectoryName(path));
            string text = File.ReadAllText(path!);
            Assert.Contains("System.IO.InvalidDataException", text);
            Assert.Contains(data.SeriesKey, text);
            // SelfCheck returns nothing for a report in which it finds nothing to flag.
            Assert.Empty(ErrorReport.SelfCheck(text));
            Assert.DoesNotContain("Doe", text);

            // Nowhere to write (the folder would sit under a file): no file and no exception.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", PathOf("cine.db"));
            Assert.Null(ProblemReporter.WriteFallbackFile(error, data, _services, null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
    }
}
