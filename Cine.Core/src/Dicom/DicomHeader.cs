/*
 * Reads the header of one DICOM file through fo-dicom into a set of init-only properties covering
 * identifiers, patient, study, series, image geometry, transfer syntax and device fields.
 * HasDicmPreamble is a cheap standalone test for the 128-byte preamble followed by the "DICM"
 * marker. TryRead opens the file, pulls each tag through DicomTagReader and turns any failure into
 * null. The three device tags are combined twice: MakeDeviceKey hashes them into a short identity
 * key at read time, and DeviceName builds a display string on demand. ToSafeLabel gives a compact
 * summary of modality, a shortened series UID, frame count and transfer syntax.
 */
using FellowOakDicom;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Dicom;

/// <summary>
/// 映像のメタ情報。StudyやSeriesを跨ぐ探索は行わず、1ファイル単体のヘッダを読むだけ
/// </summary>
public sealed class DicomHeader
{
    public required string FilePath { get; init; }
    public string? StudyUid { get; init; }
    public string? SeriesUid { get; init; }
    public string? SopInstanceUid { get; init; }
    public string? SopClassUid { get; init; }

    public string? PatientId { get; init; }
    public string? PatientName { get; init; }
    public string? PatientBirthDate { get; init; }
    public string? PatientSex { get; init; }

    public string? StudyDate { get; init; }
    public string? StudyTime { get; init; }
    public string? StudyDescription { get; init; }
    public string? AccessionNumber { get; init; }

    public string? Modality { get; init; }
    public string? BodyPart { get; init; }

    public int? SeriesNumber { get; init; }
    public string? SeriesDescription { get; init; }

    public int? InstanceNumber { get; init; }
    public double? SliceLocation { get; init; }

    public int Rows { get; init; }
    public int Columns { get; init; }
    /// <summary>
    /// Defaults to 1, so a header built without a frame count counts as single-frame; TryRead also
    /// raises values below 1 to 1.
    /// </summary>
    public int FrameCount { get; init; } = 1;
    public string? PhotometricInterpretation { get; init; }
    public double? FrameTimeMs { get; init; }

    public required TransferSyntaxInfo TransferSyntax { get; init; }

    /// <summary>(0008,0070)="Manufacturer"</summary>
    public string? Manufacturer { get; init; }
    public string? ManufacturerModelName { get; init; }
    public string? StationName { get; init; }

    /// <summary>
    /// 装置の同一性を表す文字列。メーカ・型番・StationNameが全て空ならnull
    /// </summary>
    public string? DeviceKey { get; init; }

    /// <summary>表示用。メーカと型番、どちらも空ならStationName</summary>
    public string? DeviceName
    {
        get
        {
            // Manufacturer and model are trimmed and joined with one space, and blank ones are
            // skipped; for example " Acme " and null give "Acme". StationName is used only when
            // both are blank, and the result is null when it is blank too.
            var parts = new[] { Manufacturer, ManufacturerModelName }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .ToArray();
            if (parts.Length > 0) return string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(StationName) ? null : StationName.Trim();
        }
    }

    public bool IsMultiFrame => FrameCount >= 2;

    /// <summary>
    /// 128バイトのpreambleの後に"DICM"があるかを見る
    /// </summary>
    public static bool HasDicmPreamble(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096);
            // At least 132 bytes are needed, the preamble plus the four marker bytes, before the
            // marker can be read.
            if (stream.Length < 128 + 4) return false;
            stream.Seek(128, SeekOrigin.Begin);
            Span<byte> magic = stackalloc byte[4];
            stream.ReadExactly(magic);
            return magic[0] == 'D' && magic[1] == 'I' && magic[2] == 'C' && magic[3] == 'M';
        }
        catch
        {
            // Any exception, such as a missing file, a denied open or a short read, is reported as
            // "no marker" rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// ヘッダ読み取りに失敗した場合は <c>null</c> を返す。
    /// </summary>
    public static DicomHeader? TryRead(string path)
    {
        try
        {
            // SkipLargeTags keeps large element values out of the parse, so the header tags are
            // read without loading big payloads.
            var file = DicomFile.Open(path, FileReadOption.SkipLargeTags);
            var ds = file.Dataset;
            // The null-conditional chain passes null to Resolve when the file meta information or
            // its transfer syntax is absent.
            var transferSyntax = TransferSyntaxSupport.Resolve(file.FileMetaInfo?.TransferSyntax?.UID?.UID);
            // The three device tags go into locals because each feeds both its own property and
            // MakeDeviceKey.
            string? manufacturer = DicomTagReader.GetString(ds, DicomTag.Manufacturer);
            string? model = DicomTagReader.GetString(ds, DicomTag.ManufacturerModelName);
            string? station = DicomTagReader.GetString(ds, DicomTag.StationName);
            // A missing NumberOfFrames means one frame, and zero or negative counts are raised to
            // 1, so FrameCount from this path is at least 1.
            int frames = DicomTagReader.GetInt(ds, DicomTag.NumberOfFrames) ?? 1;
            if (frames < 1) frames = 1;
            return new DicomHeader
            {
                FilePath = path,
                StudyUid = DicomTagReader.GetString(ds, DicomTag.StudyInstanceUID),
                SeriesUid = DicomTagReader.GetString(ds, DicomTag.SeriesInstanceUID),
                SopInstanceUid = DicomTagReader.GetString(ds, DicomTag.SOPInstanceUID),
                SopClassUid = DicomTagReader.GetString(ds, DicomTag.SOPClassUID),

                PatientId = DicomTagReader.GetString(ds, DicomTag.PatientID),
                PatientName = DicomTagReader.GetString(ds, DicomTag.PatientName),
                PatientBirthDate = DicomTagReader.GetString(ds, DicomTag.PatientBirthDate),
                PatientSex = DicomTagReader.GetString(ds, DicomTag.PatientSex),

                StudyDate = DicomTagReader.GetString(ds, DicomTag.StudyDate),
                StudyTime = DicomTagReader.GetString(ds, DicomTag.StudyTime),
                StudyDescription = DicomTagReader.GetString(ds, DicomTag.StudyDescription),
                AccessionNumber = DicomTagReader.GetString(ds, DicomTag.AccessionNumber),

                Modality = DicomTagReader.GetString(ds, DicomTag.Modality),
                BodyPart = DicomTagReader.GetString(ds, DicomTag.BodyPartExamined),

                SeriesNumber = DicomTagReader.GetInt(ds, DicomTag.SeriesNumber),
                SeriesDescription = DicomTagReader.GetString(ds, DicomTag.SeriesDescription),

                InstanceNumber = DicomTagReader.GetInt(ds, DicomTag.InstanceNumber),
                SliceLocation = DicomTagReader.GetDouble(ds, DicomTag.SliceLocation),

                FrameCount = frames,
                Rows = DicomTagReader.GetUShort(ds, DicomTag.Rows, 0),
                Columns = DicomTagReader.GetUShort(ds, DicomTag.Columns, 0),
                PhotometricInterpretation = DicomTagReader.GetString(ds, DicomTag.PhotometricInterpretation),
                FrameTimeMs = DicomTagReader.GetDouble(ds, DicomTag.FrameTime),

                TransferSyntax = transferSyntax,

                Manufacturer = manufacturer,
                ManufacturerModelName = model,
                StationName = station,
                DeviceKey = MakeDeviceKey(manufacturer, model, station),
            };
        }
        catch
        {
            // Any failure in opening or parsing yields null instead of an exception, so callers
            // test the result rather than catching.
            return null;
        }
    }

    /// <summary>メーカ・型番・ステーション名の組から機械的に求めたキー</summary>
    public static string? MakeDeviceKey(string? manufacturer, string? model, string? station)
    {
        // Null arguments interpolate as empty text, so the key is null only when all three are
        // null or empty; whitespace-only values still produce a key. Otherwise the UTF-8 bytes of,
        // for example, "A||" are hashed with SHA-256, and the first 8 bytes become 16 lowercase
        // hex characters, so equal triples always give the same key.
        var raw = $"{manufacturer}|{model}|{station}";
        if (raw == "||") return null;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// No patient or study fields are included; the series UID goes through UidHasher.Short and the
    /// frame count gets an "f" suffix, giving a shape like US/&lt;short&gt;/30f/&lt;syntax
    /// name&gt;.
    /// </summary>
    public string ToSafeLabel() =>
        $"{Modality}/{Diagnostics.UidHasher.Short(SeriesUid)}/{FrameCount}f/{TransferSyntax.DisplayName}";
}
