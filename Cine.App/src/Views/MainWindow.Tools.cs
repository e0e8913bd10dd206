/*
 * Drives the two toolbar actions over the checked series. EditMasksForChecked reviews each series
 * in list order and stops at the first cancel. StartConversion reviews only the series whose
 * earlier review does not cover the wanted range, then builds the jobs. It opens the convert
 * window with the speed text, the per-job source rates and, for a single job, that job's range.
 * The window can call back for another review. The output folder is loaded from and saved to the
 * database settings around the dialog.
 */
using System.Windows;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using Cine.Core.Licensing;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow
{
    // ========= マスク編集・変換 =========
    /// <summary>マスク編集。チェックしたシリーズを順に、一つずつ目視確認の窓へ送る。
    /// 取り消したらそこで止まる。</summary>

    private void EditMasksForChecked()
    {
        if (_services is null) return;
        var targets = Model.CheckedSeries();
        if (targets.Count == 0) return;
        StopPlayback();   // マスク編集はプレビューと同じデータで動く
        Log($"マスク編集へ進む（{targets.Count} シリーズ）");
        for (int i = 0; i < targets.Count; i++)
        {
            // Positions count from 1, so the second of three shows as 2 of 3.
            if (!ReviewSeries(targets[i], i + 1, targets.Count, goesToConvert: false,
                              wantedRange: WantedRange(targets[i])))
            {
                Model.StatusMessage = Loc.S("Mask_EditCancelled");
                return;
            }
        }
        Model.StatusMessage = Loc.F("Mask_EditedCount", targets.Count);
    }

    private void StartConversion()
    {
        if (_services is null) return;
        var targets = Model.CheckedSeries();
        if (targets.Count == 0) return;
        StopPlayback();
        Log($"変換へ進む（{targets.Count} シリーズ）");

        // 先に、まだ確認していないシリーズを目視確認させる。
        var unreviewed = targets.Where(s => !IsReviewedFor(s)).ToList();
        // The counter covers only the series that need review, so two unreviewed of five show as 1
        // of 2 and 2 of 2.
        for (int i = 0; i < unreviewed.Count; i++)
        {
            if (!ReviewSeries(unreviewed[i], i + 1, unreviewed.Count, goesToConvert: true,
                              wantedRange: WantedRange(unreviewed[i])))
            {
                Model.StatusMessage = Loc.S("Convert_ReviewCancelled");
                return;
            }
        }

        var jobs = new List<ConvertJob>(targets.Count);
        foreach (var s in targets)
        {
            var job = BuildJob(s);
            // A series without a file path gives no job. If no jobs remain, nothing opens.
            if (job is not null) jobs.Add(job);
        }
        if (jobs.Count == 0) return;

        var license = _services.License.GetStatus();

        string speed = Model.ConvertSpeedText(jobs.Select(j => _reviewed.TryGetValue(j.SeriesUid, out var rv) ? rv.SourceFps : 0));
        var singleRange = jobs.Count == 1 ? jobs[0].Range : null;   // 1 本だけのときは、その範囲を変換の窓へ引き継ぐ
        int rangedCount = jobs.Count > 1 ? jobs.Count(j => j.Range is not null) : 0;
        Log($"変換の設定を開いた / 再生速度 {speed}"
            + (singleRange is { } r ? $" / 範囲 {r.Describe()} を引き継いだ" : "")
            + (rangedCount > 0 ? $" / 範囲のあるシリーズ {rangedCount} 本（各シリーズの範囲で書き出す）" : ""));
        // Listed in job order, with 0 where no review recorded a rate.
        var sourceFps = jobs.Select(j => _reviewed.TryGetValue(j.SeriesUid, out var rv) ? rv.SourceFps : 0.0).ToList();
        var window = new ConvertWindow(jobs, Model.Speed, speed,
                                       license.NeedsWatermark, _services,
                                       singleRange, license.State, Model, sourceFps)
        {
            Owner = this
        };
        // 変換の窓で範囲を広げたら、その範囲で確認をやり直して、行の中身を作り直す。
        window.ReviewAgain = (job, wanted) =>
        {
            // Null tells the window the job stays as it was, either because the series is not
            // among the targets or because the review was cancelled. Otherwise the job is rebuilt
            // with the wanted range, where null means all frames.
            var series = targets.FirstOrDefault(s => s.SeriesUid == job.SeriesUid);
            if (series is null) return null;
            Log($"変換の窓で範囲を広げた [{SeriesKey(series)}] "
                + $"{(wanted?.Describe() ?? "全フレーム")} → 確認をやり直す");
            if (!ReviewSeries(series, 1, 1, goesToConvert: true, wantedRange: wanted, ownerOverride: window)) return null;
            return BuildJob(series, overrideRange: true, range: wanted);
        };
        // 前回の出力フォルダを覚えておく。
        window.Model.OutputFolder = _services.Database.GetSetting(OutputFolderKey) ?? "";
        window.ShowDialog();
        if (window.LicenseChanged) RefreshLicense();
        // Only a non-blank folder is saved, and it is trimmed first.
        if (!string.IsNullOrWhiteSpace(window.Model.OutputFolder))
            _services.Database.SetSetting(OutputFolderKey, window.Model.OutputFolder.Trim());
        if (window.WrittenCount > 0)
            Model.StatusMessage = Loc.F("Convert_DoneCount", window.WrittenCount);
        UpdateStorageText();
    }
}
