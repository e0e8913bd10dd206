/*
 * Prepares scanned series for import and returns the records to store. Each file of each series is
 * fingerprinted, and the results build a series key. A series is skipped if its key already came
 * up in this scan, or if its key is registered to a file that still exists. Without a work
 * directory the source paths are kept as they are; otherwise the files are copied into one folder,
 * made on the first copy, with a numbered subfolder for each image series. On cancel, on failure,
 * or when nothing was copied, that folder is deleted before returning.
 */
using Cine.Core.Data;
using Cine.Core.Generic;

namespace Cine.App.Import;

/// <summary>
/// 選んだ系列を作業フォルダへコピーして、取り込む記録（<see cref="GenericImportItem"/>）を作るだけ
///（記録の保存はしない）。一つの選択から複数の系列が出ても作るフォルダは一つ。
/// </summary>
public static class GenericImportRunner
{
    public const string WorkFolderLabel = "generic";

    public static GenericPrepared Prepare(
        GenericScanResult scan,
        IReadOnlyDictionary<string, string> registered,
        string? workDirectory,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var items = new List<GenericImportItem>();
        // Ordinal set of keys already handled in this scan; a second series with the same content
        // key is skipped and not counted as already registered.
        var decided = new HashSet<string>(StringComparer.Ordinal);
        var alreadyRegistered = 0;
        var copied = 0;
        string? createdFolder = null;
        // One total is used for both the fingerprint phase and the copy phase, e.g. series of 3
        // and 2 files give 5; copying ends below the total when series are skipped.
        var totalFiles = scan.Items.Sum(i => i.Files.Count);
        var fingerprinted = 0;
        var videoOrdinal = 0;
        var imagesCount = 0;

        try
        {
            foreach (var item in scan.Items)
            {
                var fingerprintedFiles = new List<(string Source, long SizeBytes, string Fingerprint)>(item.Files.Count);
                foreach (var file in item.Files)
                {
                    // Checked before each file; Compute also gets the token, and an
                    // OperationCanceledException it throws ends in the same Cancel path below.
                    if (cancellationToken.IsCancellationRequested) return Cancel(createdFolder);

                    var (fingerprint, length) = ContentFingerprint.Compute(file.Path, cancellationToken);
                    fingerprintedFiles.Add((file.Path, length, fingerprint));
                    fingerprinted++;
                    progress?.Report(new ImportProgress(ImportPhase.Fingerprinting, fingerprinted, totalFiles));
                }

                // The key depends on the kind, the source path and the size and fingerprint of
                // every file in scan order.
                var key = ContentFingerprint.SeriesKey(item.Kind, item.SourcePath, fingerprintedFiles.Select(f => (f.SizeBytes, f.Fingerprint)));
                if (!decided.Add(key)) continue;

                // A registered key whose stored path is missing, or cannot be checked, does not
                // count, so that series is prepared again.
                if (registered.TryGetValue(key, out var existing) && FileExists(existing))
                {
                    alreadyRegistered++;
                    continue;
                }

                List<GenericImportFile> files;
                if (workDirectory is null)
                {
                    // コピーせず、元のパスをそのまま入れる
                    files = fingerprintedFiles.Select(f => new GenericImportFile(f.Source, f.SizeBytes, f.Fingerprint)).ToList();
                }
                else
                {
                    // The folder is made only when the first series needs copying, so a run that
                    // keeps source paths or skips everything makes no folder.
                    if (createdFolder is null)
                    {
                        createdFolder = ImportRunner.UniqueFolder(workDirectory, WorkFolderLabel);
                        Directory.CreateDirectory(createdFolder);
                    }

                    files = new List<GenericImportFile>(fingerprintedFiles.Count);
                    var target = createdFolder;
                    if (item.Kind == GenericKind.Image)
                    {
                        imagesCount++;
                        // Each image series gets its own subfolder in order: images0001,
                        // images0002, and so on.
                        target = Path.Combine(createdFolder, $"images{imagesCount:D4}");
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        videoOrdinal++;
                    }

                    var ordinal = 0;
                    foreach (var (sourcePath, sizeBytes, fingerprint) in fingerprintedFiles)
                    {
                        if (cancellationToken.IsCancellationRequested) return Cancel(createdFolder);
                        ordinal++;
                        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                        // Video files take the running video-series number, e.g. the third video
                        // series gives video0003.mp4; image files are numbered inside their
                        // subfolder from 0001. The extension is lowercased.
                        var name = item.Kind == GenericKind.Video
                            ? $"video{videoOrdinal:D4}{extension}"
                            : $"{ordinal:D4}{extension}";
                        var destination = Path.Combine(target, name);

                        // Reported before the copy, so Done is the number of the file now being
                        // copied.
                        progress?.Report(new ImportProgress(ImportPhase.Copying, copied + 1, totalFiles));
                        File.Copy(sourcePath, destination, overwrite: true);
                        WorkAreaCleaner.MakeWritable(destination);
                        copied++;
                        files.Add(new GenericImportFile(destination, sizeBytes, fingerprint));
                    }
                }

                var info = item.Info;
                // Images always get FrameCount 1; DurationMs is kept only for a video with a
                // positive frame count.
                items.Add(new GenericImportItem
                {
                    Kind = item.Kind,
                    Files = files,
                    Width = info.Width,
                    Height = info.Height,
                    FrameCount = item.Kind == GenericKind.Video ? info.FrameCount : 1,
                    DurationMs = item.Kind == GenericKind.Video && info.FrameCount > 0 ? info.DurationMs : null,
                    FrameTimeMs = item.Kind == GenericKind.Video ? info.FrameTimeMs : null,
                    NameDate = item.NameDate,
                    ContentKey = key,
                    OriginalName = SafeFileName(item.Files[0].Path),
                    OriginalFolder = item.Kind == GenericKind.Image
                        ? SafeFileName(item.SourcePath.TrimEnd('\\', '/'))
                        : null,
                });
            }
        }
        catch (OperationCanceledException)
        {
            return Cancel(createdFolder);
        }
        catch
        {
            // 途中で失敗したら作りかけのフォルダを残さない
            if (createdFolder is not null) WorkAreaCleaner.DeleteTree(createdFolder);
            // The folder is deleted first, then the original exception goes on to the caller.
            throw;
        }

        // コピーしたファイルが無いときに空のフォルダを残さない
        if (createdFolder is not null && copied == 0)
        {
            WorkAreaCleaner.DeleteTree(createdFolder);
            // Clearing this tells the caller no folder remains, e.g. when the folder was made but
            // the series had no files.
            createdFolder = null;
        }
        return new GenericPrepared { Items = items, AlreadyRegistered = alreadyRegistered, CopiedFiles = copied, CreatedFolder = createdFolder };
    }

    /// <summary>
    /// Returns an empty result marked Cancelled; LeftoverResult is set only when the folder could
    /// not be fully deleted, so the caller can see what is left.
    /// </summary>
    private static GenericPrepared Cancel(string? createdFolder)
    {
        DeleteResult? leftoverResult = null;
        if (createdFolder is not null)
        {
            var deleted = WorkAreaCleaner.DeleteTree(createdFolder);
            if (!deleted.Complete) leftoverResult = deleted;
        }
        return new GenericPrepared { Items = [], Cancelled = true, LeftoverResult = leftoverResult };
    }

    /// <summary>
    /// パスから元の名前として持たせる部分を取り出す。空や取り出せない形だと<c>null</c>。
    /// </summary>
    public static string? SafeFileName(string path)
    {
        try
        {
            // A path ending in a separator gives an empty name, which becomes null, as does a
            // blank name or any exception.
            var name = Path.GetFileName(path);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
    }

    private static bool FileExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }
}
