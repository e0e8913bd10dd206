using System.Collections.Generic;
using System.IO;
using Cine.Core.Dicom;
using Cine.Core.Generic;

namespace Cine.App.Import;

/// <summary>
/// Result of one scan. Headers is empty whenever nothing was staged. SourcePath is the scanned
/// root, except after a media copy has started (including a cancelled one), where it is the
/// workspace folder.
/// </summary>
public sealed class ImportBatch
{
    public required List<DicomHeader> Headers { get; init; }
    public required string SourcePath { get; init; }
    public string? SourceLabel { get; init; }
    public int FilesSeen { get; init; }
    public int Skipped { get; init; }
    public bool Cancelled { get; init; }
    public int CopiedFiles { get; init; }
    public int AlreadyRegistered { get; init; }
    public Dictionary<string, int> UnsupportedByFormat { get; init; } = new(StringComparer.Ordinal);
    public string? CreatedFolder { get; init; }
    public string? LeftoverFolder { get; init; }
    public Cine.App.Import.DeleteResult? LeftoverResult { get; init; }
    public bool FromRemovable { get; init; }

    /// <summary>
    /// Set only when the DICOM scan found nothing and the generic fallback ran over the
    /// same path. Null means the fallback was never attempted.
    /// </summary>
    public GenericScanResult? Generic { get; init; }

    /// <summary>Videos seen but not imported: counted only when DICOM was found.</summary>
    public int VideosAlongside { get; init; }

    public bool FromMedia { get; init; }

    /// <summary>The folder that was scanned.</summary>
    public string? ScanRoot { get; init; }
}

public static class ImportRunner
{
    public static ImportBatch ScanFolder(
        string root,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Progress<T> posts each report to the context captured when it is constructed, so build
        // it on the thread that should receive updates. Scanner counts are forwarded as the
        // Scanning phase.
        var dicomProgress = new Progress<ScanProgress>(p =>
            progress?.Report(new ImportProgress(ImportPhase.Scanning, p.DicomFound, p.FilesSeen, p.CurrentFolder)));
        var dicom = DicomScanner.Scan(new[] { root }, dicomProgress, cancellationToken);

        // Runs after the DICOM scan because which pass it makes depends on whether DICOM was
        // found.
        var (generic, videos) = LookForGeneric(root, dicom, cancellationToken);

        return new ImportBatch
        {
            Headers = dicom.Headers,
            SourcePath = root,
            SourceLabel = LabelFor(root),
            FilesSeen = dicom.FilesSeen,
            Skipped = dicom.Skipped,
            Cancelled = dicom.Cancelled || (generic?.Cancelled ?? false),
            UnsupportedByFormat = dicom.UnsupportedByFormat,
            FromRemovable = IsRemovablePath(root),
            Generic = generic,
            VideosAlongside = videos,
            ScanRoot = root,
        };
    }

    /// <summary>
    /// The drive type of a path's root, when it can be determined.
    /// Unc paths and anything where the query fails return null.
    /// </summary>
    public static DriveType? DriveTypeOf(string path)
    {
        // Any failure resolving the path or querying the drive yields null, which IsOpticalPath
        // and IsRemovablePath read as false.
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A root starting with two backslashes is a UNC share; DriveInfo is never asked about
            // it.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) return null;
            return new DriveInfo(root).DriveType;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// driveTypeOf lets a caller substitute the drive query. A null answer never matches.
    /// </summary>
    public static bool IsOpticalPath(string path, Func<string, DriveType?>? driveTypeOf = null)
        => (driveTypeOf ?? DriveTypeOf)(path) == DriveType.CDRom;

    public static bool IsRemovablePath(string path, Func<string, DriveType?>? driveTypeOf = null)
        => (driveTypeOf ?? DriveTypeOf)(path) == DriveType.Removable;

    /// <summary>
    /// Copies a media folder into a workspace subfolder, then parses the copies. Copy-in-place:
    /// the source is read once and nothing is read from or written to it afterwards; the app
    /// never writes into it.
    /// </summary>
    /// <remarks>
    /// A file that cannot be copied contributes nothing, and its partial copy is deleted
    /// rather than left to look like one.
    /// </remarks>
    public static ImportBatch ScanMedia(
        string mediaRoot,
        string workDirectory,
        string volumeLabel,
        IReadOnlyDictionary<string, string> registered,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var dicomProgress = new Progress<ScanProgress>(p =>
            progress?.Report(new ImportProgress(ImportPhase.Scanning, p.DicomFound, p.FilesSeen, p.CurrentFolder)));
        var dicom = DicomScanner.Scan(new[] { mediaRoot }, dicomProgress, cancellationToken);

        // A blank or whitespace volume label falls back to the folder name; a given label is
        // trimmed.
        var label = string.IsNullOrWhiteSpace(volumeLabel) ? LabelFor(mediaRoot) : volumeLabel.Trim();

        var (generic, videos) = LookForGeneric(mediaRoot, dicom, cancellationToken);

        // LookForGeneric returns 0 videos in both of these cases, so VideosAlongside stays 0 here.
        if (dicom.Cancelled || dicom.Headers.Count == 0)
        {
            // Cancelled, or no DICOM here: nothing is staged and no copy is made.
            return new ImportBatch
            {
                Headers               = new List<DicomHeader>(),
                SourcePath            = mediaRoot,
                SourceLabel           = label,
                FilesSeen             = dicom.FilesSeen,
                Skipped               = dicom.Skipped,
                Cancelled             = dicom.Cancelled || (generic?.Cancelled ?? false),
                UnsupportedByFormat   = dicom.UnsupportedByFormat,
                Generic               = generic,
                FromMedia             = true,
                ScanRoot              = mediaRoot,
            };
        }

        var toCopy = SelectToCopy(dicom.Headers, workDirectory, registered, out var alreadyRegistered);

        // Every header was incomplete, a duplicate or already registered, so no folder is created.
        if (toCopy.Count == 0)
        {
            return new ImportBatch
            {
                Headers           = new List<DicomHeader>(),
                SourcePath        = mediaRoot,
                SourceLabel       = label,
                FilesSeen         = dicom.FilesSeen,
                Skipped           = dicom.Skipped,
                Cancelled         = false,
                UnsupportedByFormat = dicom.UnsupportedByFormat,
                AlreadyRegistered = alreadyRegistered,
                VideosAlongside   = videos,
                FromMedia         = true,
                ScanRoot          = mediaRoot,
            };
        }

        // The existence check and the creation are separate steps. The name only avoids folders
        // that are present at the moment of the check.
        var folder = UniqueFolder(workDirectory, label);
        Directory.CreateDirectory(folder);

        var copied = new List<DicomHeader>(toCopy.Count);
        var copyIndex = 0;

        try
        {
            foreach (var header in toCopy)
            {
                // Checked before each file, so a cancel takes effect between copies, not mid-copy.
                // LeftoverFolder and LeftoverResult are set only when the folder could not be
                // fully removed.
                if (cancellationToken.IsCancellationRequested)
                {
                    // The partial copy is temporary work-area data; never leave it behind.
                    var cleanup = WorkAreaCleaner.DeleteTree(folder);
                    return new ImportBatch
                    {
                        Headers                 = new List<DicomHeader>(),
                        SourcePath              = folder,
                        SourceLabel             = label,
                        FilesSeen               = dicom.FilesSeen,
                        Skipped                 = dicom.Skipped,
                        Cancelled               = true,
                        UnsupportedByFormat     = dicom.UnsupportedByFormat,
                        AlreadyRegistered       = alreadyRegistered,
                        LeftoverFolder          = cleanup.Complete ? null : folder,
                        LeftoverResult          = cleanup.Complete ? null : cleanup,
                        VideosAlongside         = videos,
                        FromMedia               = true,
                        ScanRoot                = mediaRoot,
                    };
                }
                // Incremented before the copy, even for files that later fail, so progress is
                // 1-based and ends at toCopy.Count. The same index names fallback files: the 7th
                // file with ".dcm" becomes "00007.dcm".
                copyIndex++;
                progress?.Report(new ImportProgress(ImportPhase.Copying, copyIndex, toCopy.Count, Path.GetFileName(header.FilePath)));

                var dest = Path.Combine(folder, RelativeName(mediaRoot, header.FilePath, copyIndex));
                var destDir = Path.GetDirectoryName(dest);
                // Nested source folders are recreated under the batch folder.
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                try
                {
                    File.Copy(header.FilePath, dest, overwrite: true);
                }
                catch
                {
                    // A file that could not be copied contributes nothing. A partial copy is
                    // deleted here — it must never stand in for the original.
                    TryDeleteFile(dest);
                    // A failed copy is not counted anywhere; CopiedFiles reflects only copies that
                    // parsed.
                    continue;
                }

                // Keep the software's hands off the copies: clear read-only, never stamp.
                WorkAreaCleaner.MakeWritable(dest);

                // The header is read again from the copy so the returned headers point into the
                // workspace. A copy that does not parse is deleted.
                var copiedHeader = DicomHeader.TryRead(dest);
                if (copiedHeader is not null) copied.Add(copiedHeader);
                else TryDeleteFile(dest);
            }
        }
        catch
        {
            // I/O failure midway: remove everything written into the workspace before the
            // error propagates, so the failed folder never appears as importable.
            TryDeleteFolder(folder);
            // Rethrown after the cleanup; the cleanup result is not checked.
            throw;
        }

        // Every copy failed or was unreadable, so the batch folder is removed and CreatedFolder
        // stays null.
        if (copied.Count == 0) TryDeleteFolder(folder);

        return new ImportBatch
        {
            Headers            = copied,
            SourcePath         = folder,
            SourceLabel        = label,
            FilesSeen          = dicom.FilesSeen,
            Skipped            = dicom.Skipped,
            Cancelled          = false,
            UnsupportedByFormat = dicom.UnsupportedByFormat,
            CopiedFiles        = copied.Count,
            AlreadyRegistered  = alreadyRegistered,
            // Only a batch that actually staged something holds a folder; a fully-failed
            // batch's folder is already deleted above.
            CreatedFolder      = copied.Count == 0 ? null : folder,
            VideosAlongside    = videos,
            FromMedia          = true,
            ScanRoot           = mediaRoot,
        };
    }

    /// <summary>
    /// The DICOM-less pass over a tree. Where DICOM was found, the videos beside it are only counted.
    /// </summary>
    private static (GenericScanResult? Generic, int Videos) LookForGeneric(
        string root, ScanResult dicom, CancellationToken cancellationToken)
        => dicom.Cancelled
            ? (null, 0)
            : dicom.Headers.Count == 0
                ? (GenericScanner.Scan(new[] { root }, cancellationToken: cancellationToken), 0)
                : (null, GenericScanner.CountVideos(root, cancellationToken));

    /// <summary>
    /// The files that ought actually to be copied: headers with a complete UID set, de-duplicated
    /// by SOPInstanceUID within the batch, minus those already registered and still on disk.
    /// </summary>
    public static List<DicomHeader> SelectToCopy(
        IReadOnlyList<DicomHeader> headers, string workDirectory,
        IReadOnlyDictionary<string, string> registered, out int alreadyRegistered)
    {
        // Headers missing any of the three UIDs are dropped without being counted.
        alreadyRegistered = 0;
        var toCopy = new List<DicomHeader>(headers.Count);
        // Files already registered under this workspace and still on disk are not copied again.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The trailing separator stops a sibling such as "work2" from passing as inside "work".
        var stage = NormalizeFolder(workDirectory);
        foreach (var header in headers)
        {
            if (string.IsNullOrEmpty(header.StudyUid)
                || string.IsNullOrEmpty(header.SeriesUid)
                || string.IsNullOrEmpty(header.SopInstanceUid)) continue;
            // The first header with a given SOPInstanceUID wins. Later duplicates are neither
            // copied nor counted as registered.
            if (!seen.Add(header.SopInstanceUid)) continue;

            // A registration is honoured only if its file lies under this workspace and still
            // exists; otherwise the file is copied again.
            if (registered is not null
                && registered.TryGetValue(header.SopInstanceUid, out var existing)
                && IsUnder(existing, stage)
                && FileExists(existing)) { alreadyRegistered++; continue; }
            toCopy.Add(header);
        }
        return toCopy;
    }

    private static string NormalizeFolder(string path)
    {
        var full = Path.GetFullPath(path);
        return full.EndsWith(Path.DirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
    }

    private static bool IsUnder(string path, string folderWithSeparator)
    {
        try
        {
            // Compared without regard to case. A path that cannot be resolved counts as outside.
            return Path.GetFullPath(path).StartsWith(folderWithSeparator, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool FileExists(string path)
    {
        // An access error is treated as a missing file, so the file is copied again.
        try { return File.Exists(path); } catch { return false; }
    }

    private static void TryDeleteFile(string path) => WorkAreaCleaner.TryDeleteFile(path, out _);

    /// <summary>
    /// Bounded recursive deletion of <paramref name="path"/>. Returns whether the folder is
    /// gone afterwards; a vanished folder counts as complete.
    /// </summary>
    public static bool TryDeleteFolder(string path) => WorkAreaCleaner.DeleteTree(path).Complete;

    /// <summary>
    /// A folder that does not exist yet, for this batch. If the folder already exists it gets
    /// a numeric suffix.
    /// </summary>
    public static string UniqueFolder(string workDirectory, string label)
    {
        var safe = Sanitize(label);
        // Local time to the second, giving "label_yyyyMMdd_HHmmss". A name already taken gets
        // "_2", then "_3", and so on.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var folder = Path.Combine(workDirectory, $"{safe}_{stamp}");
        var suffix = 2;
        while (Directory.Exists(folder))
        {
            folder = Path.Combine(workDirectory, $"{safe}_{stamp}_{suffix}");
            suffix++;
        }
        return folder;
    }

    /// <summary>Keeps the source's folder layout; falls back to a flat index-based name.</summary>
    public static string RelativeName(string root, string path, int index)
    {
        try
        {
            var rel = Path.GetRelativePath(root, path);
            // When the path is the root itself, only its file name is kept.
            if (rel == ".") rel = Path.GetFileName(path);
            // A relative name that climbs out with "..", comes back rooted because the roots
            // differ, or is 180 chars or longer falls back to the index name.
            if (rel.Length > 0 && !rel.StartsWith("..", StringComparison.Ordinal)
                && !Path.IsPathRooted(rel) && rel.Length < 180)
                return rel;
        }
        catch { }
        var ext = Path.GetExtension(path);
        // An extension longer than 8 chars, dot included, is dropped.
        if (ext.Length > 8) ext = "";
        return $"{index:D5}{ext}";
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "D:\disc\" yields "disc". When no final name
    /// remains, the trimmed path itself is the label.
    /// </summary>
    private static string LabelFor(string path) =>
        Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        is { Length: > 0 } name
            ? name
            : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static string Sanitize(string value)
    {
        var chars = value.Trim().ToCharArray();
        var invalid = Path.GetInvalidFileNameChars();
        for (var i = 0; i < chars.Length; i++)
        {
            // Invalid file-name chars, ASCII spaces and ideographic spaces all become '_'. For
            // example, " My Disc " is trimmed and becomes "My_Disc".
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == ' ' || chars[i] == '\u3000')
                chars[i] = '_';
        }
        var result = new string(chars);
        // A label that is empty after trimming becomes "media".
        return result.Length > 0 ? result : "media";
    }
}
