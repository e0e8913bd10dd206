/*
 * Steps, plays and marks ranges in the preview. Playback is a DispatcherTimer whose Tick calls
 * StepFrame(1). StepFrame only writes Model.FrameIndex, and OnModelPropertyChanged turns that into
 * the redraw. UpdateFrameTextCompact uses measured widths to decide whether the frame text must
 * shrink to leave room for the slider.
 */
using System.Windows.Threading;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;

namespace Cine.App.Views;

public partial class MainWindow
{
    private void StepFrame(int delta)
    {
        if (_player is null || Model.FrameCount <= 0) return;
        int next = Model.FrameIndex + delta;
        // Wraps once in either direction: with 10 frames, 9 + 1 gives 0 and 0 − 1 gives 9.
        if (next >= Model.FrameCount) next = 0;
        if (next < 0) next = Model.FrameCount - 1;
        Model.FrameIndex = next;
    }

    /// <summary>このコマから先（start）／ここまで（end）。整える（逆さま等）のはモデル側。</summary>

    private void MarkRange(bool start)
    {
        var series = Model.SelectedSeries;
        if (series is null) return;
        // The model orders the marks and returns the range it applied. A null result means nothing
        // is logged.
        var applied = start ? Model.MarkRangeStart() : Model.MarkRangeEnd();
        if (applied is { } r)
            Log($"範囲を付けた [{SeriesKey(series)}] {r.Describe()}（{(start ? "開始" : "終了")}を押した）");
    }

    /// <summary>［時刻］。時刻が分かるときだけ使える。小窓で時刻から選んだ範囲を付ける。</summary>

    private void OpenTimeRange()
    {
        var series = Model.SelectedSeries;
        if (series is null || Model.Timeline is not { } timeline || !Model.CanSetRangeByTime) return;
        StopPlayback();
        var window = new TimeRangeWindow(
            new TimeRangeViewModel(timeline, Model.CurrentRange, Model.FrameIndex)) { Owner = this };
        Log("時刻で指定の小窓を開いた");
        if (window.ShowDialog() == true && window.Result is { } picked)
        {
            if (Model.SetRange(picked) is { } applied)
            {
                Log($"範囲を時刻で付けた [{SeriesKey(series)}] {applied.Describe()}"
                    + $"（{timeline.TimeAt(applied.Start)}〜{timeline.TimeAt(applied.End)}）");
                // After a time range is applied, the preview jumps to its first frame.
                Model.FrameIndex = applied.Start;
            }
        }
        else Log("時刻で指定をやめた");
    }

    /// <summary>コマ数の字と再生ボタンを並べたあと、スライダーに十分な幅が残るかで、
    /// コマ数の表示を詰めるかを決める。</summary>

    private void UpdateFrameTextCompact()
    {
        var timeline = Model.Timeline;
        if (timeline is null || Model.FrameCount <= 0) { Model.FrameTextCompact = false; return; }
        // Measured with the total length and total frame count in every slot, which is the widest
        // the text can become.
        var probe = new FormattedText(
            Loc.F("Preview_TimeOf", timeline.LengthText, timeline.LengthText, Model.FrameCount, Model.FrameCount),
            CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
            new Typeface(FrameTextBlock.FontFamily, FrameTextBlock.FontStyle, FrameTextBlock.FontWeight,
                FrameTextBlock.FontStretch),
            FrameTextBlock.FontSize, System.Windows.Media.Brushes.Black,
            VisualTreeHelper.GetDpi(FrameTextBlock).PixelsPerDip);
        double textWidth = Math.Max(FrameTextBlock.MinWidth, probe.WidthIncludingTrailingWhitespace)
                           + FrameTextBlock.Margin.Left;
        double buttonsWidth = 0;
        foreach (FrameworkElement b in new FrameworkElement[] { PrevFrameButton, PlayButton, NextFrameButton })
            buttonsWidth += b.ActualWidth + b.Margin.Left + b.Margin.Right;
        double freeAfterText = PlaybackRow.ActualWidth - buttonsWidth - textWidth;
        // Example: a row of 400 with buttons of 120 and text of 180 leaves 100. That is below
        // MinSliderWidth of 120, so the text is compacted. Before layout ActualWidth is 0, which
        // keeps the full text.
        Model.FrameTextCompact = PlaybackRow.ActualWidth > 0 && freeAfterText < MinSliderWidth;
    }

    private void TogglePlayback()
    {
        if (_playTimer.IsEnabled) StopPlayback(); else StartPlayback();
    }

    private void StartPlayback()
    {
        // Series with one frame or none never start the timer.
        if (_player is null || Model.FrameCount <= 1) return;
        ApplyPlaybackInterval();
        _playTimer.Start();
        Model.IsPlaying = true;
    }

    private void StopPlayback()
    {
        _playTimer.Stop();
        Model.IsPlaying = false;
    }

    private void ApplyPlaybackInterval()
    {
        double fps = Model.ResolvedFps;
        if (fps <= 0) fps = FrameRate.Default;
        // 25 fps gives a 40 ms interval. A non-positive rate falls back to FrameRate.Default.
        _playTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / fps);
    }
}
