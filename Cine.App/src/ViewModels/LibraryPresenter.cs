/*
 * Builds the library list view models from stored study records. Fill clears the model's study
 * list and sends generic records through ToGenericStudy. It maps the rest from their patient and
 * study fields, and asks each study to refresh from its series rows. It refreshes the model once
 * at the end. The other helpers format per-row text: counts, disabled reasons, transfer-syntax
 * labels, elapsed times and fallbacks for blank values, all read through Loc.
 */
using System.Globalization;
using Cine.App.Localization;
using Cine.Core.Data;
using Cine.Core.Dicom;

namespace Cine.App.ViewModels;

/// <summary>
/// 一覧とメタ表示をデータから組み立てます。
/// </summary>
public static class LibraryPresenter
{
    public static void Fill(MainViewModel model, IReadOnlyList<StudyRecord> studies)
    {
        // Clearing first means Fill replaces rather than appends, so calling it twice with the
        // same list leaves one copy of each study.
        model.Studies.Clear();
        foreach (var record in studies)
        {
            if (record.IsGeneric) { model.Studies.Add(ToGenericStudy(record)); continue; }
            // A merged record gets a badge counting its source labels; otherwise the badge stays
            // null.
            var study = new StudyItemVm
            {
                StudyUid = record.StudyUid,
                PatientName = DisplayName(record.PatientName),
                PatientId = Display(record.PatientId),
                StudyDate = record.StudyDate ?? "",
                Modality = record.Modality ?? "",
                MergeBadge = record.IsMerged ? Loc.F("Main_MergedBadge", record.SourceLabels.Count) : null,
                IsExpanded = true
            };
            foreach (var series in record.Series)
                study.Series.Add(ToSeriesItem(study, series));
            model.Studies.Add(study);
            // Called only after all series rows are added, so whatever it reads from the children
            // sees the full set.
            study.RefreshFromChildren();
        }
        // One refresh of the model after the loop, not one per study.
        model.RefreshStudies();
    }

    /// <summary>
    /// FrameCount takes the frame count for multi-frame series and the instance count otherwise, so
    /// a 40-file sequence reports 40. Size text is empty unless both dimensions are positive, and
    /// patient ID and date are copied from the parent so each row carries them.
    /// </summary>
    public static SeriesItemVm ToSeriesItem(StudyItemVm parent, SeriesRecord series) =>
        new()
        {
            SeriesUid = series.SeriesUid,
            Parent = parent,
            SeriesNumber = series.SeriesNumber,
            Description = Display(series.SeriesDescription),
            SizeText = series.Columns > 0 && series.Rows > 0 ? $"{series.Columns} × {series.Rows}" : "",
            CountText = CountText(series),
            Photometric = series.Photometric,
            TransferSyntax = series.TransferSyntax,
            DeviceName = series.DeviceName,
            IsMultiFrame = series.IsMultiFrame,
            IsSequence = series.IsSequence,
            CanConvert = series.CanSelect,
            DisabledReason = DisabledReason(series),
            FilePath = series.FilePath,
            DeviceKey = series.DeviceKey,
            Rows = series.Rows,
            Columns = series.Columns,
            FrameCount = series.IsMultiFrame ? series.FrameCount : series.InstanceCount,
            PatientId = parent.PatientId,
            StudyDate = parent.StudyDate
        };

    public static StudyItemVm ToGenericStudy(StudyRecord record)
    {
        // Both video and image give the combined kind label and only video gives the video label.
        // Anything else, including an empty series list, falls to the image label.
        var hasVideo = record.Series.Any(s => s.InputKind == "video");
        var hasImage = record.Series.Any(s => s.InputKind == "image");
        // 番号の無いものは最後へ回します。
        var ordered = record.Series.OrderBy(s => s.SeriesNumber ?? int.MaxValue).ToList();
        // The header uses the first non-null display name in series-number order. With three
        // series and a name it reads as that name plus 2 more; with no name at all it uses the
        // generic study name.
        var firstName = ordered.Select(DisplayOriginalName).FirstOrDefault(n => n is not null);
        var header = firstName is null ? Loc.S("Generic_StudyName")
            : ordered.Count > 1 ? Loc.F("Generic_StudyNameMore", firstName, ordered.Count - 1)
            : firstName;
        var study = new StudyItemVm
        {
            StudyUid = record.StudyUid,
            PatientName = header,
            GenericNamed = firstName is not null,
            PatientId = "",
            StudyDate = record.StudyDate ?? "",
            Modality = hasVideo && hasImage ? Loc.S("Generic_KindBoth")
                : hasVideo ? Loc.S("Generic_KindVideo")
                : Loc.S("Generic_KindImage"),
            IsGeneric = true,
            ImportedAtText = FormatImportedAt(record.ImportedAt),
            IsExpanded = true
        };
        // Rows are added in the record's own order; the sorted list is used only to pick the
        // header name.
        foreach (var series in record.Series)
            study.Series.Add(ToGenericSeriesItem(study, series));
        study.RefreshFromChildren();
        return study;
    }

    public static SeriesItemVm ToGenericSeriesItem(StudyItemVm parent, SeriesRecord series)
    {
        // Any input kind other than video, including null, is labeled as an image.
        var kind = Loc.S(series.InputKind == "video" ? "Generic_KindVideo" : "Generic_KindImage");
        string dateText;
        // Only the length is checked, so any eight characters are split 4/2/2; null or another
        // length shows the no-date text.
        var raw = series.NameDate;
        // 8桁の日付（yyyyMMdd）だけを年/月/日の形で出します。
        dateText = raw is { Length: 8 } ? $"{raw[..4]}/{raw[4..6]}/{raw[6..]}"
            : Loc.S("Generic_NoDate");
        // When an original name exists it becomes the description, and the kind-and-date text
        // moves to a second line. Without one, the description is the kind and date joined by an
        // ideographic space. The disabled reason checks support before single-frame use.
        return new SeriesItemVm
        {
            SeriesUid = series.SeriesUid,
            Parent = parent,
            SeriesNumber = series.SeriesNumber,
            Description = DisplayOriginalName(series) ?? $"{kind}\u3000{dateText}",
            OriginalName = DisplayOriginalName(series),
            KindLine = DisplayOriginalName(series) is null ? null : $"{kind}\u3000{dateText}",
            SizeText = series.Columns > 0 && series.Rows > 0 ? $"{series.Columns} × {series.Rows}" : "",
            CountText = GenericCountText(series),
            IsMultiFrame = series.IsMultiFrame,
            IsSequence = series.IsSequence,
            CanConvert = series.CanSelect,
            DisabledReason = !series.IsSupported ? Loc.S("Generic_CannotOpen")
                : !series.CanMakeVideo ? Loc.S("Main_SingleFrameHint")
                : null,
            InputKind = series.InputKind,
            OriginalNameTip = OriginalNameTip(series),
            FilePath = series.FilePath,
            Rows = series.Rows,
            Columns = series.Columns,
            FrameCount = series.IsMultiFrame ? series.FrameCount : series.InstanceCount,
            PatientId = "",
            StudyDate = ""
        };
    }

    /// <summary>
    /// 取り込み元のファイル名（画像ではフォルダと残りの枚数も）を示すヒントです。
    /// </summary>
    public static string? OriginalNameTip(SeriesRecord series)
    {
        // Returns null unless there is an input kind and a non-blank original name. Video shows
        // just the file. Images show the first file and how many follow: an instance count of 5
        // yields 4 more, and 0 or 1 yields the plain form. A non-blank folder goes on its own line
        // above.
        if (series.InputKind is null || string.IsNullOrWhiteSpace(series.OriginalName)) return null;
        if (series.InputKind == "video")
            return Loc.F("Generic_OriginalFile", series.OriginalName);
        var rest = Math.Max(0, series.InstanceCount - 1);
        var first = rest > 0
            ? Loc.F("Generic_OriginalFirstMore", series.OriginalName, rest)
            : Loc.F("Generic_OriginalFirst", series.OriginalName);
        return string.IsNullOrWhiteSpace(series.OriginalFolder)
            ? first
            : Loc.F("Generic_OriginalFolder", series.OriginalFolder) + Environment.NewLine + first;
    }

    /// <summary>
    /// 一覧に出す取り込み元の名前です。取れなければ null を返します。
    /// </summary>
    public static string? DisplayOriginalName(SeriesRecord series)
    {
        // A null kind or a blank name yields null, which callers use to fall back to the
        // kind-and-date text.
        if (series.InputKind is null || string.IsNullOrWhiteSpace(series.OriginalName)) return null;
        if (series.InputKind == "video") return series.OriginalName;
        // 画像はフォルダがあればフォルダ名を出します。
        if (!string.IsNullOrWhiteSpace(series.OriginalFolder)) return series.OriginalFolder;
        return series.OriginalName;
    }

    /// <summary>一覧の行に出す枚数、または動画の長さとコマ数です。</summary>
    public static string GenericCountText(SeriesRecord series)
    {
        // Any kind other than video, including null, is counted as images. A video needs both a
        // positive frame count and a positive duration. For example, 90500 ms and 2715 frames
        // gives 1:30 and 2,715, with the count grouped by the invariant culture.
        if (series.InputKind != "video")
            return Loc.F("Main_Images", series.InstanceCount);
        return series.FrameCount > 0 && series.DurationMs is { } duration and > 0
            ? Loc.F("Generic_VideoCount", FormatElapsed(TimeSpan.FromMilliseconds(duration)),
                series.FrameCount.ToString("N0", CultureInfo.InvariantCulture))
            : Loc.S("Generic_VideoUnknown");
    }

    /// <summary>
    /// 経過時間を表示用に整えます。
    /// 1時間未満は「m:ss」・それ以上は「h:mm:ss」です。
    /// </summary>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        // Truncates to whole seconds and clamps negatives to 0, so 3725.9 s gives 1:02:05 and 59.9
        // s gives 0:59. Minutes are not zero-padded when there is no hour part.
        var totalSeconds = (long)Math.Floor(elapsed.TotalSeconds);
        if (totalSeconds < 0) totalSeconds = 0;
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds % 3600 / 60;
        var seconds = totalSeconds % 60;
        return hours > 0
            ? $"{hours}:{minutes:D2}:{seconds:D2}"
            : $"{minutes}:{seconds:D2}";
    }

    private static string FormatImportedAt(string? importedAt)
    {
        // Values shorter than 16 characters come back unchanged, with null as empty. Longer ones
        // keep the first 16 characters with hyphens turned into slashes, and anything after that
        // is dropped.
        if (string.IsNullOrEmpty(importedAt) || importedAt.Length < 16) return importedAt ?? "";
        return importedAt[..16].Replace('-', '/');
    }

    /// <summary>
    /// Maps UIDs to localization keys by exact ordinal match; several UIDs can share one key.
    /// </summary>
    private static readonly Dictionary<string, string> ShortNameKeys = new(StringComparer.Ordinal)
    {
        ["1.2.840.10008.1.2"] = "Transfer_Native",
        ["1.2.840.10008.1.2.1"] = "Transfer_Native",
        ["1.2.840.10008.1.2.1.99"] = "Transfer_Deflated",
        ["1.2.840.10008.1.2.5"] = "Transfer_Rle",
        ["1.2.840.10008.1.2.4.50"] = "Transfer_Jpeg",
        ["1.2.840.10008.1.2.4.57"] = "Transfer_JpegLossless",
        ["1.2.840.10008.1.2.4.70"] = "Transfer_JpegLossless"
    };

    /// <summary>
    /// A UID listed here has its family name inserted into the unsupported text; these names are
    /// literal strings, not localized.
    /// </summary>
    private static readonly Dictionary<string, string> UnsupportedFamilies = new(StringComparer.Ordinal)
    {
        ["1.2.840.10008.1.2.2"] = "Big Endian",
        ["1.2.840.10008.1.2.4.51"] = "JPEG",
        ["1.2.840.10008.1.2.4.80"] = "JPEG-LS",
        ["1.2.840.10008.1.2.4.81"] = "JPEG-LS",
        ["1.2.840.10008.1.2.4.90"] = "JPEG 2000",
        ["1.2.840.10008.1.2.4.91"] = "JPEG 2000",
        ["1.2.840.10008.1.2.4.100"] = "MPEG-2",
        ["1.2.840.10008.1.2.4.102"] = "MPEG-4"
    };

    /// <summary>
    /// Blank gives empty text. A match in the short-name table wins over the unsupported table, and
    /// a UID found in neither gets the unknown label.
    /// </summary>
    public static string TransferSyntaxText(string? uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return "";
        if (ShortNameKeys.TryGetValue(uid, out var key)) return Loc.S(key);
        return UnsupportedFamilies.TryGetValue(uid, out var family)
            ? Loc.F("Transfer_Unsupported", family)
            : Loc.S("Transfer_UnknownShort");
    }

    public static string TransferSyntaxDetail(string? uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return "";
        // Shows the resolved display name with the raw UID on the next line.
        var resolution = TransferSyntaxSupport.Resolve(uid);
        return $"{resolution.DisplayName}{Environment.NewLine}{uid}";
    }

    public static string CountText(SeriesRecord series)
    {
        // Multi-frame is checked before sequence, so a series flagged as both shows its frame
        // count.
        if (series.IsMultiFrame) return Loc.F("Main_Frames", series.FrameCount);
        if (series.IsSequence) return Loc.F("Main_SequenceHint", series.InstanceCount);
        return Loc.F("Main_Images", series.InstanceCount);
    }

    public static string? DisabledReason(SeriesRecord series)
    {
        // Unsupported takes precedence over single-frame; null means the row has no reason to be
        // disabled.
        if (!series.IsSupported) return Loc.S("Main_Unsupported");
        if (!series.CanMakeVideo) return Loc.S("Main_SingleFrameHint");
        return null;
    }

    private static string Display(string? value)
    {
        // Blank, whitespace-only or NUL-padded values show the no-value text.
        var stripped = Strip(value);
        return stripped.Length == 0 ? Loc.S("Main_NoValue") : stripped;
    }

    private static string DisplayName(string? value)
    {
        var stripped = Strip(value);
        // Names made only of ^ separators count as empty, but a non-empty name is returned with
        // its ^ characters intact.
        return stripped.Trim('^').Length == 0 ? Loc.S("Main_NoValue") : stripped;
    }

    /// <summary>
    /// Trims whitespace, then NUL characters, then whitespace again, so padding mixed as space,
    /// NUL, space is all removed.
    /// </summary>
    private static string Strip(string? value) =>
        (value ?? string.Empty).Trim().Trim('\0').Trim();
}
