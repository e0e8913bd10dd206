/*
 * Imports plain video and image files that are not DICOM. Dropped files come in through
 * ImportGenericFilesAsync, which scans them off the UI thread. Scans found during a DICOM import
 * reach HandleGenericAsync directly from RunImportAsync. HandleGenericAsync shows what was found,
 * then runs the slow preparation on a worker thread behind a cancellable progress window. It
 * registers the prepared items on the UI thread and reports the counts. Every exit after the
 * progress window opens passes through the finally block, which closes that window and re-enables
 * the main window.
 */
using System.IO;
using System.Linq;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using WpfApp = System.Windows.Application;

namespace Cine.App.Views;

public partial class MainWindow
{
    private async Task ImportGenericFilesAsync(List<string> files)
    {
        if (_services is null) return;
        // The optical and removable checks look at the first file only, and files must hold at
        // least one path. The source root is that file's folder, or the path itself when
        // GetDirectoryName returns null.
        bool fromMedia = ImportRunner.IsOpticalPath(files[0]);
        var scan = await Task.Run(() => GenericScanner.Scan(files));
        var root = Path.GetDirectoryName(files[0]) ?? files[0];
        await HandleGenericAsync(scan, fromMedia, root,
            fromRemovable: ImportRunner.IsRemovablePath(files[0]));
    }

    private async Task HandleGenericAsync(GenericScanResult scan, bool fromMedia,
        string sourceRoot, bool fromRemovable)
    {
        if (_services is null) return;
        if (scan.Cancelled)
        {
            Model.StatusMessage = Loc.S("Import_Cancelled");
            return;
        }
        if (!scan.HasAnything)
        {
            Log("取り込み: DICOM も動画・画像も見つからなかった");
            Model.StatusMessage = Loc.S("Import_NoDicom");
            return;
        }
        StopPlayback();
        Log($"汎用ファイルが見つかった: 動画 {scan.VideoCount}・画像 {scan.ImageFolderCount} 組（{scan.ImageCount} 枚）"
            + (scan.UnusableCount > 0 ? $"・取り込めない {scan.UnusableCount}（{string.Join(" ", scan.Unusable.Keys)}）" : "")
            + (fromMedia ? "・CD/DVD" : ""));
        var window = new GenericImportWindow(scan, fromMedia) { Owner = this };
        var proceed = window.ShowDialog() == true;
        // Checked only after the dialog, so the listing, unusable files included, is shown even
        // when nothing can be imported.
        if (!scan.HasItems)
        {
            // 見つかったものを一通り知らせた後（HasAnything はフォルダにあるものの話）。
            Model.StatusMessage = Loc.S("Import_NoDicom");   // 汎用は専用の文にしない
            return;
        }
        if (!proceed)
        {
            Log("汎用ファイル: ［やめる］");
            Model.StatusMessage = Loc.S("GenericImport_Declined");
            return;
        }
        // Keys already in the library let Prepare count duplicates into AlreadyRegistered instead
        // of importing them again.
        var registered = _services.Library.GetGenericKeys();
        var copyRoot = fromMedia ? AppServices.WorkDirectory : null;   // 光学ドライブから来たら作業場所へ写す
        var dialog = new ProgressWindow { Owner = this };
        var progress = new Progress<ImportProgress>(dialog.Report);
        var token = dialog.Token;
        IsEnabled = false;   // 進捗の窓はモードレスなので、その間は本体を止めておく
        dialog.Show();
        try
        {
            // ファイルを読むこと → 中身の照合 → 同じものを数える（遅い処理）は裏で。
            var prepared = await Task.Run(() => GenericImportRunner.Prepare(
                scan, registered, copyRoot, progress, token));
            // A non-null LeftoverResult means the partial copy could not be removed, and that
            // becomes a warning rather than a plain log line.
            if (prepared.Cancelled)
            {
                var leftover = prepared.LeftoverResult;
                if (leftover is not null)
                    _services.Operations.Warn("汎用ファイルの取り込みを中止 / 途中までのコピーを消せなかった（"
                        + $"{leftover.FailedFiles} 件・{leftover.ErrorType ?? "不明"}）");
                else
                    Log("汎用ファイルの取り込みを中止");
                Model.StatusMessage = Loc.S("Import_Cancelled");
                return;
            }
            var summary = new GenericImportSummary();
            // With no new items, summary keeps its zero counts and the message still reports
            // AlreadyRegistered. For example, three known files give zero new and three skipped.
            if (prepared.Items.Count > 0)
            {
                dialog.Report(new ImportProgress(ImportPhase.Registering, 0, 0, null));
                try { summary = _services.Library.ImportGeneric(
                    prepared.Items, sourceRoot, Loc.S("Generic_StudyName"), DateTime.Now); }
                catch
                {
                    // The copy made for this run is deleted before rethrowing, so the outer catch
                    // records the problem and sets the failure status.
                    if (prepared.CreatedFolder is { } created)
                    {
                        var cleanup = WorkAreaCleaner.DeleteTree(created);
                        if (!cleanup.Complete)
                            _services.Operations.Warn($"汎用ファイルの登録に失敗 / 今回のコピーを消せなかった（"
                                + $"{cleanup.FailedFiles} 件・{cleanup.ErrorType ?? "不明"}）");
                    }
                    throw;
                }
                ReloadLibrary();
                UpdateStorageText();
            }
            // The removable wording applies only to non-optical sources, since optical media were
            // copied into the work directory.
            var (title, text) = MainViewModel.BuildGenericImportMessage(
                summary.Videos, summary.ImageFolders, summary.Images,
                prepared.AlreadyRegistered, fromRemovable: fromRemovable && !fromMedia);
            Model.SetStatus(title, text);
            Log("汎用ファイルの取り込み完了: "
                + $"動画 {summary.Videos}・画像 {summary.ImageFolders} 組（{summary.Images} 枚）"
                + (prepared.AlreadyRegistered > 0 ? $" / 取り込み済みで飛ばした {prepared.AlreadyRegistered}" : "")
                + (prepared.CopiedFiles > 0 ? $" / 作業領域へ写した {prepared.CopiedFiles}" : ""));
        }
        catch (Exception ex)
        {
            _services.RecordProblem("汎用ファイルの取り込み", ex);
            Model.StatusMessage = Loc.F("Import_Failed", ex.Message);
        }
        finally
        {
            dialog.Finish();
            IsEnabled = true;
            Activate();
        }
    }

}
