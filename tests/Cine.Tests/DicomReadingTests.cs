/*
 * Tests DICOM reading by writing small synthetic files with TestDicom and reading them back. The
 * files vary in transfer syntax, Part 10 wrapping and character sets. The scanner walks folders,
 * counts every file and sorts readable headers from skipped files and unsupported formats.
 * DicomHeader.TryRead is checked field by field, including names in Japanese and Western
 * encodings. A missing file must surface as an exception that SourceFileErrors recognises.
 */
using System.Text;
using Cine.Core.Dicom;
using FellowOakDicom;

namespace Cine.Tests;

public sealed class DicomReadingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cine-dicom-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>A series image with the header fields the importer reads and some pixel data.</summary>
    private static TestDicom Image(string syntax, string series, bool part10 = true) =>
        new TestDicom(syntax, part10)
            .Add(DicomTag.SOPClassUID, "UI", "1.2.840.10008.5.1.4.1.1.3.1")
            .Add(DicomTag.SOPInstanceUID, "UI", series + ".7")
            .Add(DicomTag.StudyInstanceUID, "UI", "1.2.392.200036.1")
            .Add(DicomTag.SeriesInstanceUID, "UI", series)
            .Add(DicomTag.Modality, "CS", "US")
            .Add(DicomTag.PatientName, "PN", "Doe^John")
            .Add(DicomTag.Rows, "US", (ushort)480)
            .Add(DicomTag.Columns, "US", (ushort)640)
            .Add(DicomTag.NumberOfFrames, "IS", "12")
            .Add(DicomTag.FrameTime, "DS", "33.3")
            .Add(DicomTag.SeriesNumber, "IS", "3")
            .Add(DicomTag.PixelData, "OW", new byte[256], 2);

    [Fact]
    public void ScanCountsSupportedUnsupportedAndSkippedFiles()
    {
        Image(TestDicom.ExplicitLE, "1.2.3.1").Write(PathOf("a.dcm"));
        Directory.CreateDirectory(PathOf("sub"));
        Image(TestDicom.ImplicitLE, "1.2.3.2").Write(PathOf("sub/IM0001"));
        Image(TestDicom.ExplicitBE, "1.2.3.3").Write(PathOf("sub/IM0002"));
        // Encapsulated JPEG 2000 with one fragment: its header is still listed, but the file is
        // counted as unsupported.
        Image("1.2.840.10008.1.2.4.91", "1.2.3.4").AddFragments([0], new byte[300]).Write(PathOf("sub/IM0003"));
        // A text file with a .dcm name is counted as seen and skipped, as is readme.txt, which
        // gives 6 seen and 2 skipped.
        File.WriteAllText(PathOf("notes.dcm"), string.Concat(Enumerable.Repeat("not a DICOM file. ", 20)));
        File.WriteAllText(PathOf("readme.txt"), "ignored");

        var result = DicomScanner.Scan([_dir]);

        Assert.Equal(6, result.FilesSeen);
        Assert.Equal(2, result.Skipped);
        Assert.Equal(["1.2.3.1", "1.2.3.2", "1.2.3.3", "1.2.3.4"], result.Headers.Select(h => h.SeriesUid));
        // Only formats that can't be shown are counted here. The three little- and big-endian
        // files all still yield headers.
        Assert.Equal(new Dictionary<string, int> { ["Explicit VR Big Endian（廃止）"] = 1, ["JPEG 2000"] = 1 },
            result.UnsupportedByFormat);
        // The big-endian header is read with its byte order, not only counted.
        Assert.Equal((480, 640), (result.Headers[2].Rows, result.Headers[2].Columns));
    }

    [Theory]
    [InlineData(TestDicom.ExplicitLE, true, TestDicom.ExplicitLE)]
    [InlineData(TestDicom.ImplicitLE, true, TestDicom.ImplicitLE)]
    [InlineData(TestDicom.DeflatedLE, true, TestDicom.DeflatedLE)]
    [InlineData(TestDicom.ImplicitLE, false, "(不明)")]
    [InlineData(TestDicom.ExplicitLE, false, "(不明)")]
    public void HeaderFieldsComeOutInEverySyntax(string syntax, bool part10, string expectedUid)
    {
        // Sequences of both kinds, with nested items, sit before the fields read after them.
        var item = new TestDicom(syntax).Add(new DicomTag(0x0008, 0x1150), "UI", "1.2.840.10008.5.1.4.1.1.7")
            .AddSequence(new DicomTag(0x0040, 0xA730), true, new TestDicom(syntax).Add(DicomTag.Modality, "CS", "XX"));
        string path = Image(syntax, "1.2.3.9", part10)
            .Add(DicomTag.SpecificCharacterSet, "CS", "ISO_IR 100")
            .Add(DicomTag.PatientID, "LO", "ID 42 ")
            .AddSequence(new DicomTag(0x0008, 0x1140), true, item, item)
            .AddSequence(DicomTag.VOILUTSequence, false, item)
            .Write(PathOf("image.dcm"));

        var header = DicomHeader.TryRead(path)!;

        Assert.Equal(expectedUid, header.TransferSyntax.Uid);
        Assert.Equal(("1.2.392.200036.1", "1.2.3.9", "1.2.3.9.7", "1.2.840.10008.5.1.4.1.1.3.1"),
            (header.StudyUid, header.SeriesUid, header.SopInstanceUid, header.SopClassUid));
        Assert.Equal(("Doe^John", "ID 42", "US", 3), (header.PatientName, header.PatientId, header.Modality, header.SeriesNumber));
        Assert.Equal((480, 640, 12, 33.3), (header.Rows, header.Columns, header.FrameCount, header.FrameTimeMs));
    }

    [Theory]
    [InlineData("\\ISO 2022 IR 87", "Yamada^Tarou=\u001b$B;3ED\u001b(B^\u001b$BB@O:\u001b(B", "Yamada^Tarou=山田^太郎")]
    [InlineData("\\ISO 2022 IR 13\\ISO 2022 IR 87", "\u001b)I\u00d4\u00cf\u00c0\u00de^\u00c0\u00db\u00b3=\u001b$B;3ED\u001b(J^\u001b$BB@O:\u001b(J",
        "ﾔﾏﾀﾞ^ﾀﾛｳ=山田^太郎")]
    [InlineData("ISO_IR 13", "\u00d4\u00cf\u00c0\u00de^\u00c0\u00db\u00b3", "ﾔﾏﾀﾞ^ﾀﾛｳ")]
    [InlineData("ISO_IR 100", "M\u00fcller^Jos\u00e9", "Müller^José")]
    [InlineData("ISO_IR 192", "M\u00c3\u00bcller^Jos\u00c3\u00a9", "Müller^José")]
    public void PatientNameIsDecodedPerCharacterSet(string characterSet, string rawLatin1, string expected)
    {
        // Latin1 maps each char of the raw string to one byte, so the escape sequences and 8-bit
        // codes reach the file unchanged.
        var dicom = Image(TestDicom.ExplicitLE, "1.2.3.5").Add(DicomTag.PatientName, "PN", Encoding.Latin1.GetBytes(rawLatin1));
        // Splitting on backslash makes a multi-valued character set; a leading backslash leaves
        // the first value empty, which DICOM reads as the default repertoire.
        dicom.Add(DicomTag.SpecificCharacterSet, "CS", characterSet.Split('\\'));

        Assert.Equal(expected, DicomHeader.TryRead(dicom.Write(PathOf("name.dcm")))!.PatientName);
    }

    [Fact]
    public void MissingFileSurfacesAsMissing()
    {
        // Record.Exception returns the thrown exception instead of failing the test, so its kind
        // can be checked.
        var error = Record.Exception(() => DicomFile.Open(PathOf("gone.dcm"), FileReadOption.ReadLargeOnDemand));
        Assert.True(SourceFileErrors.IsMissingFile(error));
    }
}
