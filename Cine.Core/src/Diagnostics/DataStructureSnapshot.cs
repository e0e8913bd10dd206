/*
 * Holds structural facts about one input as init-only nullable values and renders them as text for
 * a problem report. A null property means the value was not collected, and ToReportText skips it,
 * so a caller fills only what it actually read. ToReportText produces the padded multi-line block
 * that ErrorReport.Build inserts as-is. ToShortText produces a single display line, choosing the
 * DICOM or generic layout by whether GenericContainer is set.
 */
using System.Text;

namespace Cine.Core.Diagnostics;

/// <summary>
/// DICOMの見た目の情報ではなく「どういう構造をしているか」の要点だけを、
/// 値を加工せずに持ち帰るための記録。
///
/// 患者情報・機器コード・ファイルの置き場所は含めない（ErrorReport 側でも
/// 除去するが、ここに入れないのが最も確実）。
/// 変換に使った理屈（分母・打ち切り・ビット伸長）は、圧縮ファイル特有の
/// 失敗を説明するために欠かせないためそのまま残す。
/// </summary>
public sealed class DataStructureSnapshot
{
    // ---- 転送構文と画素形式 ------------------------------------------------
    public string? TransferSyntaxUid { get; init; }
    public string? TransferSyntaxName { get; init; }
    public string? PhotometricInterpretation { get; init; }
    public int? SamplesPerPixel { get; init; }
    public int? PlanarConfiguration { get; init; }
    public int? Rows { get; init; }
    public int? Columns { get; init; }
    public int? NumberOfFrames { get; init; }
    public int? BitsAllocated { get; init; }
    public int? BitsStored { get; init; }
    public int? PixelRepresentation { get; init; }
    public double? FrameTimeMs { get; init; }
    public double? CineRate { get; init; }

    // ---- 素性を判定するための参考情報 --------------------------------------
    public string? Manufacturer { get; init; }
    public string? ManufacturerModelName { get; init; }

    // ---- 圧縮ファイルの構造 -------------------------------------------------
    public bool? HasBasicOffsetTable { get; init; }
    public long? FileSizeBytes { get; init; }
    public string? Modality { get; init; }
    public string? SopClassUid { get; init; }
    public int? HighBit { get; init; }
    public int? FragmentCount { get; init; }
    public bool? HasWindowCenterWidth { get; init; }
    public bool? HasRescale { get; init; }
    public bool? HasPaletteLut { get; init; }
    public bool? HasVoiLutSequence { get; init; }
    public long? PixelDataBytes { get; init; }

    // ---- 汎用動画（DICOM以外の入力）に固有の要点 -----------------------------
    public string? GenericContainer { get; init; }
    public string? GenericCodec { get; init; }
    public string? GenericIndexSource { get; init; }
    public int? GenericShortFrames { get; init; }
    public double? GenericDurationMs { get; init; }

    // ---- 識別子は記号化した値だけを持つ ----------------------------------------
    public string? StudyKey { get; init; }
    public string? SeriesKey { get; init; }
    public string? InstanceKey { get; init; }

    /// <summary>
    /// Writes one line per non-null property in a fixed order: DICOM fields, then generic-video
    /// fields, then the coded keys. The order of these calls is the order in the report.
    /// ErrorReport.Build appends this text without passing it through Sanitize, so every value
    /// stored here reaches the report unchanged.
    /// </summary>
    public string ToReportText()
    {
        var sb = new StringBuilder();
        // Drops null values, so absent data leaves no line at all. A bool is swapped for one of
        // two fixed words before printing. Labels are dot-padded to 28 characters so the values
        // line up; for example, "Rows" gets 24 dots. Labels that are already 28 characters or
        // longer are neither padded nor cut.
        void Line(string label, object? value)
        {
            if (value is null) return;
            if (value is bool bo) value = bo ? "あり" : "なし";
            sb.Append(' ').Append(label.PadRight(28, '.')).Append(" : ")
                .AppendLine(value.ToString());
        }
        Line("Transfer Syntax", TransferSyntaxUid);
        Line("Transfer Syntax（名称）", TransferSyntaxName);
        Line("SOP Class UID", SopClassUid);
        Line("Modality", Modality);
        Line("Photometric Interpretation", PhotometricInterpretation);
        Line("Samples Per Pixel", SamplesPerPixel);
        Line("Planar Configuration", PlanarConfiguration);
        Line("Rows", Rows);
        Line("Columns", Columns);
        Line("Number Of Frames", NumberOfFrames);
        Line("Bits Allocated", BitsAllocated);
        Line("Bits Stored", BitsStored);
        Line("High Bit", HighBit);
        Line("Pixel Representation", PixelRepresentation);
        // The double values are formatted with ToString() under the current culture, so the
        // decimal separator follows the user's locale.
        Line("Frame Time (ms)", FrameTimeMs);
        Line("Cine Rate", CineRate);
        Line("Manufacturer", Manufacturer);
        Line("Manufacturer Model Name", ManufacturerModelName);
        Line("Basic Offset Table", HasBasicOffsetTable);
        Line("フラグメント数", FragmentCount);
        Line("Window Center / Width", HasWindowCenterWidth);
        Line("Rescale Slope / Intercept", HasRescale);
        Line("Palette LUT", HasPaletteLut);
        Line("VOI LUT Sequence", HasVoiLutSequence);
        Line("ピクセルデータ長 (bytes)", PixelDataBytes);
        Line("ファイルサイズ (bytes)", FileSizeBytes);

        Line("汎用ファイルの形式", GenericContainer);
        Line("汎用ファイルの圧縮", GenericCodec);
        Line("汎用ファイルの索引", GenericIndexSource);
        Line("汎用ファイルの長さ (ms)", GenericDurationMs);
        Line("末尾の欠け (コマ)", GenericShortFrames);

        Line("検査キー（記号化）", StudyKey);
        Line("シリーズキー（記号化）", SeriesKey);
        Line("画像キー（記号化）", InstanceKey);

        // When every property was null, nothing was appended and a fixed placeholder line is
        // returned instead, so the report section is never empty. That placeholder ends with "\n"
        // rather than Environment.NewLine.
        return sb.Length == 0 ? " （構造情報を取得できませんでした）\n" : sb.ToString();
    }

    /// <summary>画面に出す一行。患者情報は抜く。</summary>
    public string ToShortText()
    {
        // A non-null GenericContainer selects the generic-video layout. Null values interpolate as
        // empty text, so a snapshot holding only Modality "US" gives "US//bit/frames/".
        if (GenericContainer is null)
            return $"{Modality}/{PhotometricInterpretation}/{BitsAllocated}bit/{NumberOfFrames}frames/{TransferSyntaxName}";
        return $"汎用/{GenericContainer}/{GenericCodec}/{Columns}x{Rows}/{NumberOfFrames}frames/索引 {GenericIndexSource}";
    }
}
