/*
 * Opens the mask window for a visual check of one series. The accepted masks, grayscale, range,
 * rate and frame count are stored in _reviewed under the series UID, replacing any earlier entry.
 * IsReviewedFor, BuildJob and StartConversion read that entry later. The player is borrowed from
 * the preview when it shows the same series; otherwise it is opened here and disposed at the end.
 * A borrowed player gets its grayscale mode back through RestorePreviewAfterReview. Cancel and
 * every error return false, and a missing source file gets its own message instead of a problem
 * record.
 */
using System.Windows;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Cine.Core.Licensing;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow
{
    // ========= マスク編集・変換 =========
    /// <summary>マスク編集の窓による目視確認。<paramref name="goesToConvert"/> なら
    /// ［変換へ進む］として開く。<paramref name="wantedRange"/> は
    /// この確認で見たいコマの範囲（null=全部）。やめたら false。</summary>
    private bool ReviewSeries(SeriesItemVm series, int index, int total, bool goesToConvert,
                              FrameRange? wantedRange = null, Window? ownerOverride = null)
    {
        if (_services is null || string.IsNullOrEmpty(series.FilePath)) return false;
        SeriesPlayer? player = null;
        // 開いているプレビューが同じ動画なら、それを使う。
        bool previewOwnsPlayer = _player is not null && _player.SeriesUid == series.SeriesUid;
        // 確認のあとでプレビューの階調を戻すため、いまの設定を覚えておく。
        bool previewAuto = previewOwnsPlayer && _player!.UseAutoGrayscale;
        try
        {
            // A borrowed player is never disposed here; the finally block restores it instead.
            if (previewOwnsPlayer) player = _player;
            else
            {
                // この行に並ぶファイル。一覧に置かないので、ここで順番どおりに引く。
                var siblingPaths = _services.Library.GetSeriesFiles(series.SeriesUid);
                player = SeriesPlayer.Open(series.SeriesUid, series.IsMultiFrame,
                                                  series.FilePath!, siblingPaths, series.InputKind);
            }

            // ownerOverride lets the convert window own this dialog when it asks for a second
            // review.
            var maskWindow = new MaskWindow { Owner = ownerOverride ?? this } ;
            maskWindow.LogSink = Log;
            maskWindow.LogKey = SeriesKey(series);
            maskWindow.Model.ProceedGoesToConvert = goesToConvert;
            _reviewed.TryGetValue(series.SeriesUid, out var prior);
            FrameRange? clamped = wantedRange is { } want && player!.FrameCount > 0
                ? want.ClampTo(player.FrameCount)
                : wantedRange;
            // Same clamping as BuildJob: with 60 frames, 10–80 becomes 10–59, and 0–59 becomes
            // null, meaning all frames.
            if (clamped is { } c && c.Start == 0 && c.End == player!.FrameCount - 1) clamped = null;
            // 前の確認が今回の範囲を含んでいるか（前の確認が無ければ含むとみなす）。
            bool rangeCovered = prior is null
                               || FrameRange.Covers(prior.Range, clamped, player!.FrameCount);
            // Generic series show their title alone, and DICOM series show the patient name first.
            // The position text appears only when more than one series is queued.
            maskWindow.Attach(player!, series.IsGeneric ? series.Title : $"{series.Parent?.PatientName}　{series.Title}",
                              total > 1 ? Loc.F(goesToConvert ? "Mask_OfJobs" : "Mask_OfJobsEdit", index, total) : "",
                              series.TemplateKey, _services.MaskTemplates,
                              prior?.Masks, prior?.Grayscale, series.SizeText, clamped, rangeCovered, series.IsGeneric,
                              series.Columns, series.Rows);
            bool mixed = HasMixedImageSizes(series);   // 大きさの違う画像（動画ならずっと false）
            if (mixed) maskWindow.Model.SizeMixNotice = Loc.S("Mask_SizeMixNotice");
            Log($"マスク編集を開いた [{SeriesKey(series)}] "
                + (player!.Snapshot?.ToShortText() ?? $"{player.FrameCount} フレーム")
                + maskWindow.TemplateLogText + (clamped is { } range ? $" / 確認する範囲 {range.Describe()}" : "")
                + (mixed ? " / 大きさの違う画像が入っている（知らせを出した）" : "")
                + (previewOwnsPlayer ? " / プレビュー中のデータを使った" : ""));
            maskWindow.ShowDialog();
            // Returning from inside try still runs the finally block.
            if (!maskWindow.Accepted)
            {
                Log($"マスク編集を途中でやめた [{SeriesKey(series)}]");
                return false;
            }
            if (!previewOwnsPlayer) FillCountedFrames(series, player);   // 枚数を調べたなら、覚えておく（自前で開いていたものの場合だけ）
            // 1 コマだけのものは速さを持たない（0）。
            double sourceFps = player.FrameCount > 1 ? player.SourceFps : 0;
            // Built from the window's results and the frame count the player reported. A later
            // review of the same series replaces it.
            _reviewed[series.SeriesUid] = new ReviewResult(maskWindow.Result, maskWindow.Grayscale, sourceFps,
                                                           maskWindow.Model.ReviewRange, player.FrameCount,
                                                           maskWindow.Model.Timeline);
            Log($"目視確認おわり [{SeriesKey(series)}] "
                + $"矩形 {maskWindow.Result.Rects.Count} 個 / {maskWindow.Result.FillMode}"
                + maskWindow.CropLogText
                + (maskWindow.Result.Rects.Count(r => r.HasText) is var textCount and > 0 ? $" / 文字あり {textCount} 個" : "")
                + $" / 階調 {(maskWindow.Grayscale is null ? "記載どおり" : "自動")}"
                + (maskWindow.Model.ReviewRange is { } reviewRange ? $" / 範囲 {reviewRange.Describe()}" : " / 全フレーム")
                + (sourceFps > 0 ? $" / 元の速度 {sourceFps:0.#} fps" : ""));
            return true;
        }
        catch (Exception ex)
        {
            // A missing file gets a warning box but no problem record. Other errors are recorded
            // with the player's snapshot when one exists.
            if (SourceFileErrors.IsMissingFile(ex))
            {
                Log($"元のファイルが見つからない [{SeriesKey(series)}] / {ex.GetType().Name}");
                System.Windows.MessageBox.Show(this, Loc.S("Preview_SourceMissing"), Loc.S("Main_EditMask"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            _services.RecordProblem("マスク編集", ex, player?.Snapshot);
            System.Windows.MessageBox.Show(this, Loc.F("Preview_OpenFailed", ex.Message), Loc.S("Main_EditMask"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            // player is still null when opening failed, so nothing is disposed in that case.
            if (previewOwnsPlayer) RestorePreviewAfterReview(previewAuto);
            else player?.Dispose();
        }
    }
}
