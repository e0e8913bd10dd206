/*
 * Turns a library series and its latest review into a ConvertJob. Helpers supply the pieces: the
 * known frame count, the range wanted from the model, whether an earlier review covers that range,
 * mixed image sizes and slice locations. FillCountedFrames stores the frame count of a video whose
 * length was unknown, once a player has counted it. Errors from the store are logged and turned
 * into false or null.
 */
using System.Windows;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using Cine.Core.Generic;
using Cine.Core.Licensing;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow
{
    // ========= マスク編集・変換 =========
    /// <summary>長さの分からなかった動画のコマ数を、開いて数えた値で覚えておく。覚えたら true。</summary>
    private bool FillCountedFrames(SeriesItemVm series, SeriesPlayer player)
    {
        if (_services is null) return false;
        // Only video series with no stored count (0) and a positive counted value qualify. The
        // store may still decline and return false.
        if (series.InputKind != "video" || series.FrameCount > 0 || player.FrameCount <= 0) return false;
        try
        {
            double durationMs = player.Generic?.DurationMs ?? 0;
            if (!_services.Library.FillGenericCounts(series.SeriesUid, player.FrameCount, durationMs)) return false;
            Log($"長さ不明だった動画のコマ数を覚えた [{SeriesKey(series)}] {player.FrameCount} コマ / {durationMs / 1000:0.0} 秒");
            return true;
        }
        catch (Exception ex) { Log($"コマ数を覚えられなかった [{SeriesKey(series)}] {ex.GetType().Name}"); return false; }
    }

    /// <summary>分かっているコマ数。一覧に無ければ目視確認のときに調べた数（どちらも無ければ 0）。</summary>
    private int KnownFrameCount(SeriesItemVm series)
    {
        if (series.FrameCount > 0) return series.FrameCount;
        return _reviewed.TryGetValue(series.SeriesUid, out var prior) ? prior.FrameCount : 0;
    }

    /// <summary>画像の並びに、大きさの違う画像が入っているか。</summary>
    private bool HasMixedImageSizes(SeriesItemVm series)
    {
        if (_services is null || series.InputKind != "image") return false;
        try
        {
            var files = _services.Library.GetSeriesFiles(series.SeriesUid);
            // Needs at least two files and at least two distinct sizes among them.
            return files.Count >= 2 && ImageFileFrameSource.CountSizes(files, 2) >= 2;
        }
        catch (Exception ex) { Log($"画像の大きさを確かめられなかった [{SeriesKey(series)}] {ex.GetType().Name}"); return false; }
    }

    /// <summary>いま付いている範囲。</summary>
    private FrameRange? WantedRange(SeriesItemVm series) =>
        Model.RangeFor(series.SeriesUid, KnownFrameCount(series));

    /// <summary>前の目視確認が、いま要るコマの範囲をすべて含んでいるか。</summary>
    private bool IsReviewedFor(SeriesItemVm series)
    {
        if (!_reviewed.TryGetValue(series.SeriesUid, out var prior)) return false;
        // No review means not covered. Otherwise Covers compares the reviewed range with the
        // wanted one over the known count.
        return FrameRange.Covers(prior.Range, WantedRange(series), KnownFrameCount(series));
    }

    private ConvertJob? BuildJob(SeriesItemVm series, bool overrideRange = false, FrameRange? range = null)
    {
        if (_services is null || string.IsNullOrEmpty(series.FilePath)) return null;
        _reviewed.TryGetValue(series.SeriesUid, out var review);
        int frameCount = KnownFrameCount(series);
        // With overrideRange the given range is used even when it is null, which means all frames.
        FrameRange? fixedRange = overrideRange ? range : WantedRange(series);
        if (fixedRange is { } want && frameCount > 0)
        {
            fixedRange = want.ClampTo(frameCount);
            // The range is clamped to the frame count, and the full span becomes null: 100 frames
            // with 0–150 clamps to 0–99 and then becomes null. With an unknown count (0) the range
            // passes unclamped.
            if (fixedRange.Value.Start == 0 && fixedRange.Value.End == frameCount - 1)
                fixedRange = null;   // 全部は「絞っていない」のと同じ
        }
        return new ConvertJob(series.SeriesUid, series.Title, series.IsMultiFrame,
                              series.FilePath!,
                              _services.Library.GetSeriesFiles(series.SeriesUid),
                              series.PatientId, series.StudyDate,
                              series.SeriesNumber,
                              review?.Masks, frameCount, review?.Grayscale,
                              series.InputKind,
                              // 絞ったコマの範囲（全部なら null）。
                              fixedRange,
                              review?.Range,
                              series.Columns, series.Rows, Timeline: review?.Timeline,
                              OriginalName: series.OriginalName,
                              StudyUid: series.Parent?.StudyUid,
                              SliceLocations: SliceLocationsFor(series));
    }

    /// <summary>DICOM の単フレーム画像の並びだけ、スライスの位置を渡す。
    /// 2 枚に満たないときや読めないときは null。</summary>
    private IReadOnlyList<double?>? SliceLocationsFor(SeriesItemVm series)
    {
        // Generic series carry an InputKind, so only DICOM single-frame series get past this
        // check.
        if (_services is null || series.InputKind is not null || series.IsMultiFrame) return null;
        try
        {
            var locations = _services.Library.GetSeriesSliceLocations(series.SeriesUid);
            return locations.Count >= 2 ? locations : null;
        }
        catch (Exception ex) { Log($"スライスの位置を読めなかった [{SeriesKey(series)}] {ex.GetType().Name}"); return null; }
    }
}
