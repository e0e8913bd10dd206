/*
 * Opens a library series into a SeriesPlayer and draws its frames. The window owns the single
 * player in _player and disposes it whenever a series is replaced, closed or fails to open.
 * OpenSeries fills the model's frame count, index, rate and timeline from the player. ShowFrame
 * draws one frame and uses cheaper scrub frames while the slider is dragged. Failures go through
 * ShowOpenFailure, which only logs a missing source file and records everything else as a problem.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Microsoft.Win32;

namespace Cine.App.Views;

public partial class MainWindow
{
    // ========= プレビュー =========
    private void OpenSeries(SeriesItemVm series)
    {
        // The previous series is cleared first, so a failed open leaves no stale image, timeline
        // or running timer.
        if (_services is null) return;
        StopPlayback();
        _player?.Dispose();
        _player = null;
        Model.PreviewImage = null;
        Model.PreviewError = "";
        Model.Timeline = null;
        if (string.IsNullOrEmpty(series.FilePath))
        {
            Model.PreviewError = Loc.S("Preview_NoFile");
            return;
        }
        var previousCursor = Cursor;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // この行に並ぶファイル。一覧に置かないので、ここで順番どおりに引く。
            var siblingPaths = _services.Library.GetSeriesFiles(series.SeriesUid);
            _player = SeriesPlayer.Open(series.SeriesUid, series.IsMultiFrame,
                                               series.FilePath!, siblingPaths, series.InputKind);
            // The representative frame is clamped into range: 50 with 30 frames gives 29, and an
            // empty series gives 0.
            var first = Math.Clamp(_player.RepresentativeIndex, 0, Math.Max(0, _player.FrameCount - 1));
            _suspendFrameUpdates = true;
            Model.FrameCount = _player.FrameCount;
            Model.FrameIndex = first;
            _suspendFrameUpdates = false;
            Model.SourceFps = _player.SourceFps;
            Model.Timeline = ElapsedTimeline.For(_player.Generic, _player.FrameCount);
            UpdateFrameTextCompact();
            ApplyPlaybackInterval();
            ShowGrayscaleNotice(_player);
            ShowFrame(first);
            Log($"シリーズを開いた [{SeriesKey(series)}] "
                + (_player.Snapshot?.ToShortText() ?? $"{_player.FrameCount} フレーム"));
            // The reload is queued at Background priority, so the list is rebuilt after this
            // handler. ReloadLibrary restores the selection by series UID.
            if (FillCountedFrames(series, _player))
            {
                // ReloadLibrary は作り直す（選択はシリーズに反応して戻る）。
                Dispatcher.BeginInvoke(new Action(ReloadLibrary), DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            _player?.Dispose();
            _player = null;
            Model.Timeline = null;
            Model.FrameCount = 0;
            Model.SourceFps = 0;
            Model.GrayscaleNotice = "";
            ShowOpenFailure(ex, series);
        }
        finally { Cursor = previousCursor; }
    }

    /// <summary>プレビューが自動でかけた階調を伝える。</summary>

    private void ShowGrayscaleNotice(SeriesPlayer player)
    {
        if (!player.Grayscale.CanAuto || !player.UseAutoGrayscale)
        {
            Model.GrayscaleNotice = "";
            Model.GrayscaleDetail = "";
            return;
        }
        Model.GrayscaleNotice = Loc.S("Main_GrayscaleAuto");
        Model.GrayscaleDetail = Loc.S("Main_GrayscaleAutoDetail");
    }

    /// <summary>プレビューを開けなかったとき。元のファイルが無いだけなら、
    /// 問題の記録へは送らない。</summary>

    private void ShowOpenFailure(Exception ex, SeriesItemVm? series, DataStructureSnapshot? snapshot = null)
    {
        // True means the model treated this as a missing source file, which is logged but not
        // recorded as a problem.
        if (Model.ShowOpenFailure(ex))
        {
            Log($"元のファイルが見つからない{(series is null ? "" : $" [{SeriesKey(series)}]")} / {ex.GetType().Name}");
            return;
        }
        _services?.RecordProblem("プレビュー", ex, snapshot);
    }

    private void CloseSeries()
    {
        StopPlayback();
        _player?.Dispose();
        _player = null;
        Model.SelectedSeries = null;
        Model.PreviewImage = null;
        Model.PreviewError = "";
        Model.Timeline = null;
        Model.FrameCount = 0;
        _suspendFrameUpdates = true;
        Model.FrameIndex = 0;
        _suspendFrameUpdates = false;
        Model.SourceFps = 0;
        Model.GrayscaleNotice = "";
        Model.GrayscaleDetail = "";
        ShowSeriesInfo(null);
    }

    private void ShowFrame(int index)
    {
        if (_player is null) return;
        try
        {
            // つまみを動かしている間は、軽く出せるコマで済ませ、止まったら出し直す。
            if (_scrubbing)
            {
                // Each scrub draw restarts the settle timer, so it fires only once drawing has
                // paused for ScrubSettle.
                index = _player.ScrubFrameFor(index);
                _scrubSettleTimer?.Stop();
                _scrubSettleTimer?.Start();
            }
            Model.PreviewImage = _player.GetImage(index);
            Model.PreviewError = "";
        }
        catch (Exception ex)
        {
            // Playback stops so the timer does not repeat the failing draw on every tick.
            StopPlayback();
            ShowOpenFailure(ex, Model.SelectedSeries, _player?.Snapshot);
        }
    }
}
