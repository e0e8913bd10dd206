using System.IO;

namespace Cine.App.Import;

/// <summary>
/// The outcome of cleaning a workspace folder back to nothing. Failed files are counted
/// rather than thrown past callers.
/// </summary>
public sealed record DeleteResult(int FailedFiles, bool RootRemoved, string? ErrorType)
{
    /// <summary>True only when the folder is gone and no file failed.</summary>
    public bool Complete => RootRemoved && FailedFiles == 0;
}

/// <summary>
/// The outcome of deleting the selected files. Kept apart from <see cref="DeleteResult"/> —
/// folder removal and per-file deletion have different recovery stories for the user.
/// </summary>
public sealed record FileDeleteResult(int Deleted, int Failed, int Outside, string? ErrorType)
{
    /// <summary>True only when every inside file was deleted.</summary>
    public bool Complete => Failed == 0;
}

/// <summary>
/// Deletion inside the app's own work area, and only there. The caller guarantees the
/// folder is a cine-owned stage before calling <see cref="DeleteTree"/>; source media
/// folders are never removed.
/// </summary>
public static class WorkAreaCleaner
{
    /// <summary>Bounded, recursive deletion. Reports the outcome instead of failing silently.</summary>
    public static DeleteResult DeleteTree(string path)
    {
        // Collects the failed-file count and the first error type seen across the recursive walk.
        var state = new State();
        try
        {
            // A folder that is already absent counts as complete. A failure while checking for it
            // reports the folder as not removed.
            if (!Directory.Exists(path)) return new DeleteResult(0, true, null);
        }
        catch (Exception ex)
        {
            return new DeleteResult(0, false, ex.GetType().Name);
        }

        DeleteFolder(path, state);

        // RootRemoved comes from a fresh existence check, not from the errors noted during the
        // walk.
        var gone = false;
        try { gone = !Directory.Exists(path); } catch { }
        return new DeleteResult(state.FailedFiles, gone, state.ErrorType);
    }

    /// <summary>
    /// Deletes the named files, but only the ones that really lie under
    /// <paramref name="workDirectory"/>. A path outside the work area is left untouched
    /// and counted as <see cref="FileDeleteResult.Outside"/>, never as a pass; empty folders
    /// that are left behind are pruned back to (not including) the work area.
    /// </summary>
    public static FileDeleteResult DeleteFilesUnder(IEnumerable<string> paths, string workDirectory)
    {
        string workRoot;
        // If the work area cannot be resolved, every path is counted as outside and nothing is
        // deleted.
        try { workRoot = WithSeparator(Path.GetFullPath(workDirectory)); }
        catch (Exception ex) { return new FileDeleteResult(0, 0, paths.Count(), ex.GetType().Name); }

        var deleted = 0;
        var failed = 0;
        var outside = 0;
        string? errorType = null;
        var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths)
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch { outside++; continue; }

            // Source media is never inside the work area, whatever the path string says.
            if (!full.StartsWith(workRoot, StringComparison.OrdinalIgnoreCase) || full.Length <= workRoot.Length)
            {
                outside++;
                continue;
            }

            if (TryDeleteFile(full, out var fileErrorType))
            {
                deleted++;
            }
            else
            {
                failed++;
                errorType ??= fileErrorType;
            }
            // Parents are collected even when a deletion failed; pruning stops at any non-empty
            // folder anyway.
            var dir = Path.GetDirectoryName(full);
            if (dir is not null) parents.Add(dir);
        }

        // Prune the folders the deletions may have emptied, deepest first.
        // A non-empty folder is never removed: the user may have put something there.
        foreach (var dir in parents.OrderByDescending(p => p.Length))
        {
            var current = dir;
            // Walks upward and stops before reaching the work area itself.
            while (current is not null && WithSeparator(current).StartsWith(workRoot, StringComparison.OrdinalIgnoreCase)
                                       && WithSeparator(current).Length > workRoot.Length)
            {
                try
                {
                    // A folder that is already missing is skipped, and the walk continues with its
                    // parent.
                    if (!Directory.Exists(current)) { current = Path.GetDirectoryName(current); continue; }
                    // Any remaining entry ends this chain, since every folder above it is then
                    // non-empty too.
                    if (Directory.EnumerateFileSystemEntries(current).Any()) break;
                    ClearReadOnly(current);
                    Directory.Delete(current);
                }
                catch (Exception ex)
                {
                    errorType ??= ex.GetType().Name;
                    break;
                }
                current = Path.GetDirectoryName(current);
            }
        }

        return new FileDeleteResult(deleted, failed, outside, errorType);
    }

    private static string WithSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>
    /// Deletes one file. A file that is already gone is success: during a race the stage can
    /// vanish between check and delete, and there is nothing left to clean.
    /// </summary>
    public static bool TryDeleteFile(string path, out string errorType)
    {
        errorType = null;
        try
        {
            if (!File.Exists(path)) return true;

            ClearReadOnly(path);
            File.Delete(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception ex)
        {
            // The error type is recorded even when the file turns out to be gone and true is
            // returned.
            errorType = ex.GetType().Name;
            try
            {
                // Still gone even if the entry could not be dealt with: nothing left to clean.
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Read-only copies block deletion until the flag is cleared.</summary>
    public static void MakeWritable(string path)
    {
        try { ClearReadOnly(path); } catch { }
    }

    private static void ClearReadOnly(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            var cleared = attributes & ~FileAttributes.ReadOnly;
            // Removing the only attribute leaves zero, which is written as Normal.
            File.SetAttributes(path, cleared == 0 ? FileAttributes.Normal : cleared);
        }
    }

    private static void DeleteFolder(string folder, State state)
    {
        // A reparse point is never followed into its target.
        var reparse = false;
        // If the attributes cannot be read, the folder is treated as a plain folder and walked.
        try { reparse = (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception ex) { state.Note(ex.GetType().Name); }

        // For a reparse point, only the link itself is removed below, not the contents of its
        // target.
        if (!reparse)
        {
            string[] files;
            // A folder that vanished is left alone, and Directory.Delete is not attempted.
            try { files = Directory.GetFiles(folder); }
            catch (DirectoryNotFoundException) { return; }
            catch (Exception ex)
            {
                state.Note(ex.GetType().Name);
                files = Array.Empty<string>();
            }

            foreach (var file in files)
            {
                if (!TryDeleteFile(file, out var type)) state.Fail(type);
            }

            string[] subfolders;
            try { subfolders = Directory.GetDirectories(folder); }
            catch (Exception ex)
            {
                state.Note(ex.GetType().Name);
                subfolders = Array.Empty<string>();
            }
            foreach (var sub in subfolders) DeleteFolder(sub, state);
        }

        try
        {
            ClearReadOnly(folder);
        }
        catch { }

        try
        {
            // Non-recursive, so it fails while anything is left inside. That shows as RootRemoved
            // false rather than as failed files.
            Directory.Delete(folder);
        }
        catch (DirectoryNotFoundException)
        {
            // Gone during the walk: that is the outcome we wanted.
        }
        catch (Exception ex)
        {
            state.Note(ex.GetType().Name);
        }
    }

    private sealed class State
    {
        public int FailedFiles;
        public string? ErrorType;
        /// <summary>
        /// Only the first error type is kept; later ones are dropped.
        /// </summary>
        public void Fail(string? type) { FailedFiles++; ErrorType ??= type; }
        public void Note(string type) { ErrorType ??= type; }
    }
}
