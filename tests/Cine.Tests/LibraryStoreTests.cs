/*
 * Exercises LibraryStore against a real database file. The tests cover importing DICOM headers and
 * generic media, listing studies with their series in order, deleting at each level, rechecking
 * transfer syntax support and filling in video counts. TempDatabase gives every test a fresh
 * folder with an open CineDatabase, plus Exec for raw SQL. Its Dispose closes the database before
 * removing the folder. Headers come from H, which fills only the fields a test names and defaults
 * the rest.
 */
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Generic;

namespace Cine.Tests;

/// <summary>A real database file in its own temp folder, opened the way the program opens it.</summary>
public abstract class TempDatabase : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("cine-test").FullName;
    protected readonly CineDatabase Db;

    /// <summary>
    /// Opened in the constructor, so each test class instance starts from a new, empty database
    /// file.
    /// </summary>
    protected TempDatabase() => Db = CineDatabase.Open(Path.Combine(Dir, "cine.db"));

    /// <summary>
    /// Runs one statement straight on the connection and returns the affected row count. This lets
    /// a test change rows without going through any store.
    /// </summary>
    protected int Exec(string sql)
    {
        using var cmd = Db.Connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // The database is disposed first, so its file is closed before the folder holding it is
        // deleted.
        Db.Dispose();
        Directory.Delete(Dir, true);
    }
}

public sealed class LibraryStoreTests : TempDatabase
{
    private const string Native = "1.2.840.10008.1.2.1";
    private const string JpegLossless = "1.2.840.10008.1.2.4.70";
    private readonly LibraryStore _lib;

    public LibraryStoreTests() => _lib = new LibraryStore(Db);

    /// <summary>
    /// The file path is built from the SOP UID, so a null SOP gives /media/.dcm. The transfer
    /// syntax defaults to the Native UID resolved through TransferSyntaxSupport.
    /// </summary>
    private static DicomHeader H(string study, string series, string? sop, int frames = 1, int? number = null,
        double? slice = null, int? seriesNumber = null, string? date = null, string? patient = null,
        string? modality = null, TransferSyntaxInfo? ts = null) => new()
    {
        FilePath = $"/media/{sop}.dcm", StudyUid = study, SeriesUid = series, SopInstanceUid = sop,
        FrameCount = frames, InstanceNumber = number, SliceLocation = slice, SeriesNumber = seriesNumber,
        StudyDate = date, PatientName = patient, Modality = modality,
        TransferSyntax = ts ?? TransferSyntaxSupport.Resolve(Native),
    };

    [Fact]
    public void ImportingTwiceCountsNewThenUpdatedInstances()
    {
        var headers = new[]
        {
            H("st", "seq", "a"), H("st", "seq", "b"), H("st", "cine", "c", frames: 30),
            H("st", "seq", null),   // no SOP UID: skipped
        };
        var first = _lib.Import(headers, "/media", "DISC1");
        var second = _lib.Import(headers, "/media", "DISC2");

        // The first import finds one study, the seq and cine series, and three instances; the
        // header without a SOP UID adds nothing. Importing the same headers again under another
        // label finds everything already known and counts three updates.
        Assert.Equal((1, 2, 3, 0), (first.NewStudies, first.NewSeries, first.NewInstances, first.UpdatedInstances));
        Assert.Equal((0, 0, 0, 3), (second.NewStudies, second.NewSeries, second.NewInstances, second.UpdatedInstances));
        var study = Assert.Single(_lib.GetStudies(default));
        // Each import adds its label to the study, in import order.
        Assert.Equal(new[] { "DISC1", "DISC2" }, study.SourceLabels);
        var cine = study.Series.Single(s => s.SeriesUid == "cine");
        var seq = study.Series.Single(s => s.SeriesUid == "seq");
        // One instance of 30 frames makes cine multi-frame. Two single-frame instances make seq a
        // sequence.
        Assert.True(cine.IsMultiFrame && !cine.IsSequence && cine.FrameCount == 30);
        Assert.True(!seq.IsMultiFrame && seq.IsSequence && seq.InstanceCount == 2);
        Assert.Equal(3, _lib.GetInstancePaths().Count);
    }

    [Theory]
    [InlineData(LibraryStore.StudyListSort.StudyDateDescending, "B A C")]
    [InlineData(LibraryStore.StudyListSort.StudyDateAscending, "A B C")]
    [InlineData(LibraryStore.StudyListSort.Patient, "B A C")]
    [InlineData(LibraryStore.StudyListSort.Modality, "B A C")]
    public void GetStudiesSortsAsAsked(LibraryStore.StudyListSort sort, string expected)
    {
        // Study C has no date, patient or modality, while A and B have all three.
        _lib.Import(new[]
        {
            H("C", "c1", "c"),
            H("A", "a1", "a", date: "20240101", patient: "Zed", modality: "US"),
            H("B", "b1", "b", date: "20250101", patient: "amy", modality: "CT"),
        }, "/media", null);

        // C comes last under every sort, ascending or descending, so missing values go to the end.
        // The patient sort puts "amy" before "Zed", which an ordinal comparison would reverse, so
        // names compare without regard to case.
        Assert.Equal(expected, string.Join(" ", _lib.GetStudies(sort).Select(s => s.StudyUid)));
    }

    [Fact]
    public void SeriesAndFilesComeInTheirOrder()
    {
        _lib.Import(new[]
        {
            H("st", "s-none", "n1"), H("st", "s2", "x3", number: 3, slice: 30, seriesNumber: 2),
            H("st", "s2", "x1", number: 1, slice: 10, seriesNumber: 2), H("st", "s2", "x2", number: 2, seriesNumber: 2),
            H("st", "s1", "o1", seriesNumber: 1),
        }, "/media", null);

        var study = Assert.Single(_lib.GetStudies(default));
        // Series follow their series numbers, 1 then 2, and the one without a number goes last.
        Assert.Equal(new[] { "s1", "s2", "s-none" }, study.Series.Select(s => s.SeriesUid));
        // Series[1] is s2, whose listed file is x1, the lowest instance number, even though x3 was
        // imported first.
        Assert.Equal("/media/x1.dcm", study.Series[1].FilePath);
        // Files come in instance-number order, not import order.
        Assert.Equal(new[] { "/media/x1.dcm", "/media/x2.dcm", "/media/x3.dcm" }, _lib.GetSeriesFiles("s2"));
        // Slice locations follow the same instance order, with null for x2, which has none.
        Assert.Equal(new double?[] { 10, null, 30 }, _lib.GetSeriesSliceLocations("s2"));
    }

    [Fact]
    public void DeletingTheLastSeriesRemovesItsStudyAndReturnsItsFiles()
    {
        _lib.Import(new[] { H("st", "s1", "a"), H("st", "s1", "b"), H("st", "s2", "c"), H("other", "o1", "d") },
            "/media", "DISC");

        // Two studies, st and other, between them hold s1, s2 and o1.
        Assert.Equal((2, 3), _lib.CountStudiesAndSeries());
        var firstSeries = _lib.DeleteSeries("s1");
        var lastSeries = _lib.DeleteSeriesMany(new HashSet<string> { "s2" });
        var study = _lib.DeleteStudy("other");

        // Deleting s1 removes two instances and one series but no study, since s2 still belongs to
        // st. Removing s2 afterwards empties st, so that call counts the study as well.
        Assert.Equal((0, 1, 2, "/media/a.dcm /media/b.dcm"),
            (firstSeries.Studies, firstSeries.Series, firstSeries.Instances, string.Join(" ", firstSeries.FilePaths.Order())));
        Assert.Equal((1, 1, 1, "/media/c.dcm"), (lastSeries.Studies, lastSeries.Series, lastSeries.Instances, lastSeries.FilePaths.Single()));
        Assert.Equal((1, 1, 1, "/media/d.dcm"), (study.Studies, study.Series, study.Instances, study.FilePaths.Single()));
        Assert.Empty(_lib.GetStudies(default));
        Assert.Empty(_lib.GetInstancePaths());

        // With everything deleted, a fresh import gives Clear one study, two series and two
        // instances to report.
        _lib.Import(new[] { H("st", "s1", "a"), H("st", "s2", "b") }, "/media", "DISC");
        var cleared = _lib.Clear();
        Assert.Equal((1, 2, 2), (cleared.Studies, cleared.Series, cleared.Instances));
        Assert.Equal((0, 0), _lib.CountStudiesAndSeries());
    }

    [Fact]
    public void RecheckSupportClearsOnlySeriesThatAreNowSupported()
    {
        // A series an older table could not read, and one that is still unsupported.
        var olderJpeg = new TransferSyntaxInfo(JpegLossless, "JPEG Lossless", PixelEncoding.Unsupported, true);
        // The old series is stored with an encoding marked unsupported. The j2k series uses a
        // syntax that resolves as unsupported by itself.
        _lib.Import(new[]
        {
            H("st", "old", "a", ts: olderJpeg),
            H("st", "j2k", "b", ts: TransferSyntaxSupport.Resolve("1.2.840.10008.1.2.4.90")),
        }, "/media", null);
        Assert.All(_lib.GetStudies(default)[0].Series, s => Assert.False(s.IsSupported));

        // Only one series changes: old now resolves to a supported encoding, while j2k keeps its
        // note. A second pass finds nothing left to change and returns 0.
        Assert.Equal(1, _lib.RecheckSupport());

        var series = _lib.GetStudies(default)[0].Series;
        Assert.True(series.Single(s => s.SeriesUid == "old").IsSupported);
        Assert.NotNull(series.Single(s => s.SeriesUid == "j2k").UnsupportedNote);
        Assert.Equal(0, _lib.RecheckSupport());
    }

    [Fact]
    public void ImportGenericMakesOneStudyOfAVideoAndAnImageFolder()
    {
        var items = new[]
        {
            new GenericImportItem
            {
                ContentKey = "kv", Kind = GenericKind.Video, Files = [new("/w/video0001.mp4", 100, "f0")],
                OriginalName = "echo.mp4", NameDate = new DateOnly(2026, 3, 15), Width = 1920, Height = 1080,
            },
            new GenericImportItem
            {
                ContentKey = "ki", Kind = GenericKind.Image, FrameCount = 1, OriginalFolder = "shots",
                Files = [new("/w/images0001/0001.jpg", 1, "f1"), new("/w/images0001/0002.jpg", 2, "f2"), new("/w/images0001/0003.jpg", 3, "f3")],
            },
        };

        // The import time passed here supplies both the study's date and its ImportedAt stamp.
        var summary = _lib.ImportGeneric(items, "/src", "動画・画像", new DateTime(2026, 10, 27, 17, 40, 12));

        Assert.Equal((1, 1, 3), (summary.Videos, summary.ImageFolders, summary.Images));
        var study = Assert.Single(_lib.GetStudies(default));
        // StudyDate is the import time written as yyyyMMdd, and ImportedAt is the same time as
        // yyyy-MM-dd HH:mm:ss.
        Assert.Equal((summary.StudyUid, "20261027", "2026-10-27 17:40:12", true), (study.StudyUid, study.StudyDate, study.ImportedAt, study.IsGeneric));
        var video = study.Series[0];
        var images = study.Series[1];
        // The video's FrameCount stays 0 until FillGenericCounts sets it. Its NameDate is the
        // item's NameDate written as yyyyMMdd.
        Assert.Equal(("video", true, 0, 1, "20260315", "/w/video0001.mp4"),
            (video.InputKind, video.IsMultiFrame, video.FrameCount, video.InstanceCount, video.NameDate, video.FilePath));
        Assert.Equal(("image", false, true, 1, 3, "shots"),
            (images.InputKind, images.IsMultiFrame, images.IsSequence, images.FrameCount, images.InstanceCount, images.OriginalFolder));
        // Generic keys map each item's content key to the path of its first file.
        Assert.Equal("/w/images0001/0001.jpg", _lib.GetGenericKeys()["ki"]);
        Assert.StartsWith("2.25.", video.SeriesUid);

        // Counts are filled once per video: the second call returns false and keeps 709 frames and
        // 23633 ms. The call for the image series returns false as well.
        Assert.True(_lib.FillGenericCounts(video.SeriesUid, 709, 23633));
        Assert.False(_lib.FillGenericCounts(video.SeriesUid, 800, 30000));   // counted once
        Assert.False(_lib.FillGenericCounts(images.SeriesUid, 3, 1));
        Assert.Equal((709, 23633.0), (_lib.GetStudies(default)[0].Series[0].FrameCount, _lib.GetStudies(default)[0].Series[0].DurationMs));
    }
}
