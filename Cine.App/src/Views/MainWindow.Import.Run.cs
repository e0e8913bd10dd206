/*
 * Runs one DICOM scan delegate on a worker thread behind a cancellable progress window, then
 * decides what the result means. The batch is either cancelled, all already registered, empty, or
 * holds headers to register in the library. The batch is returned only when no DICOM was found but
 * plain videos or images were, so the caller can hand them to the generic import. Every other path
 * returns null.
 */
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow
{
    /// <summary>取り込みを走らせる。キャンセル可能で進捗を出す。
    /// 一つも見つからないときは警告窓を出さず、ステータスへ。</summary>
    private async Task<Cine.App.Import.ImportBatch?> RunDicomImportAsync(
        Func<IProgress<Cine.App.Import.ImportProgress>, CancellationToken, Cine.App.Import.ImportBatch> work)
    {
        if (_services is null) return null;
        StopPlayback();
        var dialog = new ProgressWindow { Owner = this };
        var progress = new Progress<Cine.App.Import.ImportProgress>(dialog.Report);
        var token = dialog.Token;
        IsEnabled = false;   // 進捗の窓はモードレスなので、その間は本体を止めておく
        dialog.Show();
        try
        {
            // Progress was created on the UI thread, so reports from the worker are delivered back
            // on it.
            var batch = await Task.Run(() => work(progress, token));
            if (batch.Cancelled)
            {
                // A non-null LeftoverFolder means part of the copy stayed behind. The warning adds
                // counts only when LeftoverResult is present.
                if (batch.LeftoverFolder is null)
                    Log("取り込みを中止");
                else
                    _services.Operations.Warn("取り込みを中止 / 途中までのコピーを消せなかった"
                        + (batch.LeftoverResult is { } leftover
                            ? $"（{leftover.FailedFiles} 件・{leftover.ErrorType ?? "不明"}）"
                            : ""));
                Model.StatusMessage = Loc.S("Import_Cancelled");
            }
            else if (batch.Headers.Count == 0 && batch.AlreadyRegistered > 0)
            {
                // ここは登録しに行かない。
                Log($"取り込み: すべて取り込み済み（{batch.AlreadyRegistered} 件・コピーしていない）");
                // Nothing is copied or registered here. The status only gives the count, for
                // example 12 files already known.
                Model.SetStatus(Loc.F("Import_AllRegisteredShort", batch.AlreadyRegistered),
                    Loc.F("Import_AllRegistered", batch.AlreadyRegistered));
            }
            else if (batch.Headers.Count == 0)
            {
                if (batch.Generic is { HasAnything: true })
                {
                    Log("取り込み: DICOM は無く、動画・画像が見つかった");
                    // The finally block still runs, closing the progress window and re-enabling
                    // the main window before HandleGenericAsync opens its own.
                    return batch;   // ［取り込む］は呼び出し側が引き受ける
                }
                Log("取り込み: DICOM も動画・画像も見つからなかった");
                Model.StatusMessage = Loc.S("Import_NoDicom");
            }
            else
            {
                // The registering phase is shown before Library.Import, which runs on the UI
                // thread.
                dialog.Report(new Cine.App.Import.ImportProgress(Cine.App.Import.ImportPhase.Registering, 0, 0, null));
                Cine.Core.Data.ImportSummary summary;
                try
                {
                    summary = _services.Library.Import(batch.Headers, batch.SourcePath, batch.SourceLabel);
                }
                catch
                {
                    // 登録に失敗したら、今回写したコピーを消す。
                    if (batch.CreatedFolder is { } created)
                    {
                        // Deletes this run's copy and rethrows, so the outer catch records the
                        // failure. An incomplete cleanup only adds a warning.
                        var cleanup = Cine.App.Import.WorkAreaCleaner.DeleteTree(created);
                        if (!cleanup.Complete)
                            _services.Operations.Warn($"登録に失敗 / 今回のコピーを消せなかった（"
                                + $"{cleanup.FailedFiles} 件・{cleanup.ErrorType ?? "不明"}）");
                    }
                    throw;
                }
                // The list and storage size are refreshed before the message, so the status
                // matches what is shown.
                ReloadLibrary();
                UpdateStorageText();
                var (title, text) = MainViewModel.BuildImportMessage(
                    summary.NewStudies, summary.NewSeries,
                    summary.NewInstances, summary.UpdatedInstances, batch.CopiedFiles,
                    batch.AlreadyRegistered, batch.UnsupportedByFormat, batch.FromRemovable,
                    batch.VideosAlongside);
                Model.SetStatus(title, text);
                Log($"取り込み完了: 読めたファイル {batch.Headers.Count} 件 / " +
                    $"新規 検査{summary.NewStudies}・シリーズ{summary.NewSeries}・画像{summary.NewInstances}" +
                    (batch.AlreadyRegistered > 0 ? $" / 取り込み済みでコピーしなかった {batch.AlreadyRegistered} 件" : "")
                    + (batch.FromRemovable ? " / 外せるドライブから（写していない）" : "")
                    + (batch.VideosAlongside > 0 ? $" / DICOM と一緒の動画 {batch.VideosAlongside} 本は取り込んでいない" : ""));
            }
        }
        catch (Exception ex)
        {
            _services.RecordProblem("取り込み", ex);
            Model.StatusMessage = Loc.F("Import_Failed", ex.Message);
        }
        finally
        {
            dialog.Finish();
            IsEnabled = true;
            Activate();
        }
        return null;
    }
}
