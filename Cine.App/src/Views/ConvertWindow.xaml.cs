/*
 * Runs a conversion dialog that turns one or more series jobs into MP4 or GIF videos, PNG or JPEG
 * stills, a single joined video, or a two-file side-by-side video. The constructor fills a
 * ConvertViewModel with counts, blocking reasons and range helpers, then listens to its
 * PropertyChanged events to recompute the still count, the duration estimate and the window
 * height. StartAsync checks the reviewed range and the still count, freezes the view model into a
 * Settings record, and runs RunAll on a dedicated STA thread. RunAll hands the work to RunJoined,
 * RunSideBySide or a per-job loop, and each of these opens its frames through OpenSource. The
 * side-by-side preview keeps its own sources in the _side* fields; InitSideBySide opens them and
 * CloseSideSources releases them when the mode is turned off, when the order changes or when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Cine.App.Diagnostics;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Diagnostics;
using Cine.Core.Dicom;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Cine.Core.Licensing;
using Cine.Core.Video;


namespace Cine.App.Views;

public partial class ConvertWindow : Window
{
    // --- 左右に並べる ---
    IFrameSource? _sideLeftSource, _sideRightSource;
    /// <summary>
    /// Jobs shown on the left and right. InitSideBySide takes them from the first two entries of
    /// the current join order.
    /// </summary>
    ConvertJob? _sideLeftJob, _sideRightJob;
    (int Columns, int Rows)? _sideLeftSize, _sideRightSize;
    /// <summary>
    /// Slice spacing that SideBySide.SpacingOf computes from each job's slice locations, or null
    /// when none comes back. A null on either side makes CurrentSideInputs drop the spacing from
    /// both inputs.
    /// </summary>
    double? _sideLeftSpacing, _sideRightSpacing;
    /// <summary>
    /// True only when the left job has a non-null StudyUid and the right job has the same one. It
    /// gates automatic alignment and picks which manual note UpdateAlignNote shows.
    /// </summary>
    bool _sideSameStudy;

    /// <summary>空間情報から決めた、連れてくる側を左右反転する向き（無いなら 1）。</summary>
    int _sideRightDirection = 1;
    /// <summary>
    /// _sideWired stops WireSideBySide from attaching its handlers twice. _sideWasOn holds the last
    /// IsSideBySide value, so a repeated notification with the same value does not reopen or close
    /// the sources.
    /// </summary>
    bool _sideWired, _sideWasOn;

    /// <summary>左右に並べるファイルの、書き出す一覧の中での位置。</summary>
    int _sideLeftJobIndex = -1, _sideRightJobIndex = -1;

    /// <summary>
    /// A private copy of the constructor's list, because EnsureReviewedRange may replace element 0
    /// with a job that was reviewed again.
    /// </summary>
    readonly List<ConvertJob> _jobs;
    readonly AppServices? _services;
    /// <summary>
    /// Exists only while a run is in progress. StartAsync creates it and disposes and clears it in
    /// its finally block; the Cancel button and the Closing handler cancel through it.
    /// </summary>
    CancellationTokenSource? _cancellation;
    /// <summary>
    /// The most recent failure, kept so ReportFailure can pass its error and data snapshot to the
    /// problem reporter.
    /// </summary>
    ConvertFailure? _lastFailure;

    /// <summary>
    /// Base window height used when the settings are expanded. FitHeightToSettings adds the
    /// constants below for each optional section that is visible.
    /// </summary>
    const double FullHeight = 768;
    const double LightestWarnHeight = 20;
    const double SidePanelHeight = 420;
    const double SideSpacingHeight = 70;
    const double JoinRowHeight = 82;
    const double JoinNeedHeight = 28;
    const double JoinOrderHeadHeight = 20;
    const double JoinOrderRowHeight = 26;
    const double JoinNoteHeight = 50;

    /// <summary>
    /// Used only when no speed source was given; the Speed property prefers the live speed of
    /// _speedSource.
    /// </summary>
    readonly PlaybackSpeed _fixedSpeed;
    readonly MainViewModel? _speedSource;
    /// <summary>
    /// Source frame rates in the same order as the jobs. EstimateSeconds reads any missing entry as
    /// 0.
    /// </summary>
    readonly IReadOnlyList<double> _sourceFps;

    public ConvertWindow(IReadOnlyList<ConvertJob> jobs, PlaybackSpeed speed, string speedText, bool watermark,
        AppServices? services = null, FrameRange? initialRange = null, LicenseState licenseState = default,
        MainViewModel? speedSource = null, IReadOnlyList<double>? sourceFps = null)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        // Copied into a new list so the window can change its own entries without touching the
        // caller's list.
        _jobs = jobs.ToList();
        _services = services;
        _fixedSpeed = speed;
        _speedSource = speedSource;
        _sourceFps = sourceFps ?? Array.Empty<double>();
        Watermark = watermark;
        Model = new ConvertViewModel();
        DataContext = Model;
        Model.SeriesCount = jobs.Count;
        // True only when there is at least one job and every job has a non-null InputKind, which
        // OpenSource routes to GenericFrameSources.
        Model.AllGeneric = jobs.Count > 0 && jobs.All(j => j.InputKind != null);
        // Counts jobs that carry their own range, but only when there are several jobs. A single
        // job's range comes from the window's start and end fields instead.
        Model.RangedSeriesCount = jobs.Count > 1 ? jobs.Count(j => j.Range.HasValue) : 0;
        // Known only for a single job; 0 otherwise. SnapshotSettings treats 0 as "no upper bound"
        // when it clamps the range.
        Model.TotalFrames = jobs.Count == 1 ? jobs[0].FrameCount : 0;
        if (initialRange is { } range && jobs.Count == 1)
        {
            // FrameRange is zero-based and the view model shows one-based frame numbers, so a
            // range of 0..9 appears as 1..10.
            Model.ApplyInitialRange(range.Start + 1, range.End + 1);
        }
        if (jobs.Count == 1)
        {
            // The output file name follows the one job's patient ID, study date and series number.
            Model.UseActualFileName(jobs[0].PatientId, jobs[0].StudyDate, jobs[0].SeriesNumber);
        }
        Model.SpeedText = speedText;

        // Passes the settable static CountSizes, so the way image sizes are counted can be
        // replaced.
        var (videoBlocked, mixedSizes) = VideoBlock(_jobs, CountSizes);
        Model.SetVideoBlocked(videoBlocked);
        if (mixedSizes.Count > 0)
        {
            // Lists the titles of the image jobs whose files differ in size, joined with an
            // ideographic comma.
            Model.SizeMixText = Loc.F("Convert_SizeMixNotice", string.Join("、", mixedSizes.Select(j => j.Title)));
        }
        Model.SetJoinBlocked(JoinBlock(_jobs));
        // The labels are built in _jobs order; JoinOrderIndices later point back to these
        // positions.
        Model.SetJoinItems(_jobs.Select(SideLabel).ToList());

        // The size after cropping is shown only for a single job that has a crop and known column
        // and row counts.
        if (jobs.Count == 1 && jobs[0].Masks is { HasCrop: true } masks && jobs[0].Columns > 0 && jobs[0].Rows > 0)
        {
            var (width, height) = FrameCropper.SizeAfter(jobs[0].Columns, jobs[0].Rows, masks.Crop);
            Model.SetCropSize(width, height);
        }

        if (jobs.Count == 1 && jobs[0].InputKind == "video" && jobs[0].Timeline is { } timeline)
        {
            // Turns the one-based start and end back into zero-based frames clamped to the video
            // timeline. With 100 frames, start 0 and end 150 give from = clamp(-1, 0, 99) = 0 and
            // to = clamp(149, 0, 99) = 99, so RangeText gets 0..99. An empty timeline gives null.
            Model.RangeTimeFormatter = (start, end) =>
            {
                var last = timeline.FrameCount - 1;
                if (last < 0)
                {
                    return null;
                }
                var from = Math.Clamp(start - 1, 0, last);
                var to = Math.Clamp(end - 1, from, last);
                return timeline.RangeText(new FrameRange(from, to));
            };
        }

        // Computes the initial still count and estimate directly, because the range handler
        // attached below fires only on later changes.
        UpdateStillTotal();
        UpdateSizeEstimate();
        WireSideBySide();
        Model.PropertyChanged += OnRangePropertyChanged;

        if (_speedSource != null)
        {
            Model.SpeedSource = _speedSource;
            Model.SpeedFpsText = _speedSource.ConvertFpsText(_sourceFps);
            _speedSource.SpeedChanged += OnSpeedChanged;
            // Unsubscribes when the window closes, so the speed source stops calling into a closed
            // window.
            Closed += (_, _) => _speedSource.SpeedChanged -= OnSpeedChanged;
        }

        Model.ShowWatermarkWarn = watermark;
        Model.WatermarkWarnText = MainViewModel.WatermarkWarnFor(licenseState);

        BrowseButton.Click += (_, _) => Browse();
        // The handler awaits StartAsync, which makes its own checks before it starts anything.
        StartButton.Click += async (_, _) => await StartAsync();
        OpenFolderButton.Click += (_, _) => OpenOutputFolder();
        ReportButton.Click += (_, _) => ReportFailure();
        ExpandSettingsButton.Click += (_, _) => Model.ExpandSettings();
        EnterLicenseButton.Click += (_, _) => OpenLicense();
        Model.PropertyChanged += OnLayoutPropertyChanged;
        // When the join choice is visible from the start, no property change will fit the height,
        // so it is fitted once here.
        if (Model.ShowJoinChoice)
        {
            FitHeightToSettings();
        }
        CancelButton.Click += (_, _) => CancelOrClose();
        // Closing during a run is refused and turned into a cancellation request. The window stays
        // open until it is closed again after the run ends.
        Closing += (_, e) =>
        {
            if (Model.IsRunning)
            {
                e.Cancel = true;
                _cancellation?.Cancel();
            }
        };
    }

    void OnRangePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the frame range affect the still count and the duration estimate.
        if (e.PropertyName is nameof(ConvertViewModel.StartFrame) or nameof(ConvertViewModel.EndFrame) or nameof(ConvertViewModel.IsAllFrames))
        {
            UpdateStillTotal();
            UpdateSizeEstimate();
        }
    }

    void OnLayoutPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each of these properties shows or hides a section, so the window height has to be
        // recomputed.
        switch (e.PropertyName)
        {
            case nameof(ConvertViewModel.ShowSettings):
            case nameof(ConvertViewModel.ShowJoinNote):
            case nameof(ConvertViewModel.ShowSideNote):
            case nameof(ConvertViewModel.ShowJoinChoice):
            case nameof(ConvertViewModel.HasJoinBlocked):
            case nameof(ConvertViewModel.ShowNeedJoinChoice):
            case nameof(ConvertViewModel.ShowLightestWarn):
                FitHeightToSettings();
                break;
        }
    }

    /// <summary>
    /// When the settings are collapsed, WPF sizes the window to its content height. When they are
    /// expanded, the height is summed by hand: for example, the join choice plus a join note with 3
    /// items gives 768 + 82 + (20 + 26×3 + 50) = 998, which then passes through
    /// WindowFit.CapHeight.
    /// </summary>
    void FitHeightToSettings()
    {
        if (!Model.ShowSettings)
        {
            SizeToContent = SizeToContent.Height;
            return;
        }
        SizeToContent = SizeToContent.Manual;
        // The blocked-join line adds a fixed 22 and the side panel a fixed 492. SideSpacingHeight
        // is added only when the spacing choice is shown inside the side panel.
        var extra = (Model.ShowJoinChoice ? JoinRowHeight : 0)
                    + (Model.ShowNeedJoinChoice ? JoinNeedHeight : 0)
                    + (Model.ShowJoinNote ? JoinOrderHeadHeight + JoinOrderRowHeight * Model.JoinOrder.Count + JoinNoteHeight : 0)
                    + (Model.HasJoinBlocked ? 22 : 0)
                    + (Model.ShowLightestWarn ? LightestWarnHeight : 0)
                    + (Model.ShowSideNote ? 492 + (Model.Side.ShowSpacingChoice ? SideSpacingHeight : 0) : 0);
        Height = WindowFit.CapHeight(this, FullHeight + extra);
    }

    public ConvertViewModel Model { get; }

    /// <summary>
    /// The default counts image sizes across a file list. VideoBlock treats any result of 2 or more
    /// as mixed sizes.
    /// </summary>
    public static Func<IReadOnlyList<string>, int> CountSizes { get; set; } = files => ImageFileFrameSource.CountSizes(files, 2);

    /// <summary>動画にできない理由と、大きさの混ざった画像の並び。</summary>
    public static (string? Message, IReadOnlyList<ConvertJob> MixedSizes) VideoBlock(IReadOnlyList<ConvertJob> jobs,
        Func<IReadOnlyList<string>, int> countSizes)
    {
        // Any job that is a single image blocks video output, whatever the other jobs are.
        var hasSingle = jobs.Any(j => j.IsSingleImage);
        // Only image jobs with at least two files are size-checked, so countSizes is never called
        // for single-file or non-image jobs.
        var mixed = jobs.Where(j => j.InputKind == "image" && j.Files.Count >= 2 && countSizes(j.Files) >= 2).ToList();
        var reasons = new List<string>();
        if (hasSingle)
        {
            reasons.Add(Loc.S("Convert_VideoBlockedSingle"));
        }
        if (mixed.Count > 0)
        {
            reasons.Add(Loc.S("Convert_VideoBlockedMixed"));
        }
        // When both reasons apply they are joined by a newline. A null message means video is
        // allowed; the mixed list is also returned so its titles can be shown.
        return (reasons.Count == 0 ? null : string.Join("\n", reasons), mixed);
    }

    /// <summary>
    /// The number of frames one job adds when there are several jobs. Without a range it is
    /// FrameCount, with negatives read as 0. With a range it is the range clamped to FrameCount, or
    /// the range's own count when FrameCount is not positive.
    /// </summary>
    static int RangedFrameCount(ConvertJob job)
    {
        if (job.Range is not { } range)
        {
            return Math.Max(0, job.FrameCount);
        }
        return job.FrameCount <= 0 ? range.Count : range.ClampTo(job.FrameCount).Count;
    }

    /// <summary>
    /// For a single job, a specified range with end ≥ start gives end − start + 1 files, so frames
    /// 5..12 give 8. Otherwise it is the job's frame count. For several jobs it is the sum of
    /// RangedFrameCount.
    /// </summary>
    public static int CountStillFiles(IReadOnlyList<ConvertJob> jobs, bool rangeSpecified, int startFrame, int endFrame)
    {
        if (jobs.Count == 1)
        {
            var job = jobs[0];
            if (rangeSpecified && endFrame >= startFrame)
            {
                return endFrame - startFrame + 1;
            }
            return Math.Max(0, job.FrameCount);
        }
        long total = 0;
        foreach (var job in jobs)
        {
            total += RangedFrameCount(job);
        }
        // The total is summed in a long and capped at int.MaxValue, so many large jobs cannot
        // overflow the result.
        return (int)Math.Min(total, int.MaxValue);
    }

    void UpdateStillTotal()
    {
        // The window's range counts only when a range can be specified and the user chose to
        // specify it.
        Model.StillTotal = CountStillFiles(_jobs, Model.CanSpecifyRange && Model.IsRangeSpecified, Model.StartFrame, Model.EndFrame);
    }

    void UpdateSizeEstimate()
    {
        // Whenever a side-by-side plan can be built, its length takes the place of the per-job
        // estimate.
        if (SideBySideSeconds() is { } seconds)
        {
            Model.EstimatedSeconds = seconds;
            return;
        }
        Model.EstimatedSeconds = EstimateSeconds(_jobs, Model.CanSpecifyRange && Model.IsRangeSpecified, Model.StartFrame, Model.EndFrame, Speed, _sourceFps);
    }

    /// <summary>
    /// Pairs each job's frame count, under the same rules as CountStillFiles, with its source frame
    /// rate. The list and the playback speed go to VideoSizeTiers.DurationSeconds.
    /// </summary>
    public static double EstimateSeconds(IReadOnlyList<ConvertJob> jobs, bool rangeSpecified, int startFrame, int endFrame,
        PlaybackSpeed speed, IReadOnlyList<double> sourceFps)
    {
        var parts = new List<(int, double)>(jobs.Count);
        for (var i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            int frames;
            if (jobs.Count == 1)
            {
                frames = rangeSpecified && endFrame >= startFrame ? endFrame - startFrame + 1 : Math.Max(0, job.FrameCount);
            }
            else
            {
                frames = RangedFrameCount(job);
            }
            // When sourceFps has fewer entries than there are jobs, the remaining jobs get 0.
            var fps = i < sourceFps.Count ? sourceFps[i] : 0;
            parts.Add((frames, fps));
        }
        return VideoSizeTiers.DurationSeconds(parts, speed);
    }

    /// <summary>
    /// When set, this hook alone decides whether many stills are written, and the message box is
    /// not shown.
    /// </summary>
    public Func<int, bool>? ConfirmManyStills { get; set; }

    bool AskManyStills(int count)
    {
        if (ConfirmManyStills is { } confirm)
        {
            return confirm(count);
        }
        // No is the default button, so pressing Enter alone does not approve a large still export.
        return MessageBox.Show(this, Loc.F("Convert_StillConfirm", count), Loc.S("Convert_StillConfirmTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Uses the live speed of the main view model when one was supplied, and the constructor's
    /// fixed speed otherwise.
    /// </summary>
    public PlaybackSpeed Speed => _speedSource?.Speed ?? _fixedSpeed;

    /// <summary>
    /// Called when the main window's speed changes. It refreshes both speed texts, the side-by-side
    /// timing note and the estimate, then logs the new speed.
    /// </summary>
    void OnSpeedChanged()
    {
        if (_speedSource == null)
        {
            return;
        }
        Model.SpeedText = _speedSource.ConvertSpeedText(_sourceFps);
        Model.SpeedFpsText = _speedSource.ConvertFpsText(_sourceFps);
        // The timing note exists only in side-by-side mode, so it is refreshed only there.
        if (Model.IsSideBySide)
        {
            UpdateTemporalNote();
        }
        UpdateSizeEstimate();
        _services?.Operations.Add("変換の窓で動画の速さを変えた / " + Model.SpeedText);
    }

    public bool Watermark { get; private set; }

    public bool LicenseChanged { get; private set; }

    /// <summary>
    /// Does nothing during a run or without services. After the modal license window reports a
    /// change, the status is read again and the watermark flag and warning text follow it.
    /// </summary>
    void OpenLicense()
    {
        if (Model.IsRunning || _services == null)
        {
            return;
        }
        _services.Operations.Add("変換の窓からライセンス画面を開いた");
        var window = new LicenseWindow(_services.License) { Owner = this, Operations = _services.Operations };
        window.ShowDialog();
        if (!window.Changed)
        {
            return;
        }
        // Set so the code that opened this window can see that the license changed here.
        LicenseChanged = true;
        var status = _services.License.GetStatus(null);
        ApplyLicense(status.NeedsWatermark);
        Model.WatermarkWarnText = MainViewModel.WatermarkWarnFor(status.State);
    }

    /// <summary>
    /// Sets the export flag and the warning banner together, so they always agree.
    /// </summary>
    public void ApplyLicense(bool needsWatermark)
    {
        Watermark = needsWatermark;
        Model.ShowWatermarkWarn = needsWatermark;
    }

    /// <summary>
    /// Becomes true once StartAsync has passed its checks, before the run itself, so it stays true
    /// even if the run later fails or is cancelled.
    /// </summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// Taken from the report of the last run that completed.
    /// </summary>
    public int WrittenCount { get; private set; }

    void Browse()
    {
        // Opens at the current output folder only if that folder exists.
        var dialog = new OpenFolderDialog { Multiselect = false };
        if (!string.IsNullOrWhiteSpace(Model.OutputFolder) && Directory.Exists(Model.OutputFolder))
        {
            dialog.InitialDirectory = Model.OutputFolder;
        }
        if (dialog.ShowDialog(this) == true)
        {
            Model.OutputFolder = dialog.FolderName;
        }
    }

    /// <summary>
    /// During a run this only requests cancellation and shows the cancelling text. The window
    /// closes on a later click, once the run has ended.
    /// </summary>
    void CancelOrClose()
    {
        if (Model.IsRunning)
        {
            _cancellation?.Cancel();
            Model.ProgressText = Loc.S("Convert_Cancelling");
            return;
        }
        Close();
    }

    /// <summary>
    /// Opens the folder through the shell only if it exists; any error from Process.Start is
    /// ignored.
    /// </summary>
    void OpenOutputFolder()
    {
        try
        {
            if (Directory.Exists(Model.OutputFolder))
            {
                Process.Start(new ProcessStartInfo(Model.OutputFolder) { UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>
    /// The button's Tag is parsed as an integer offset and passed to MoveJoinItem together with the
    /// row's item. A non-numeric Tag is ignored.
    /// </summary>
    void OnJoinMove(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: JoinOrderItemVm item, Tag: string tag })
        {
            return;
        }
        if (!int.TryParse(tag, out var delta))
        {
            return;
        }
        Model.MoveJoinItem(item, delta);
    }

    /// <summary>
    /// Uses the view model's order only when it is a permutation of 0..n−1: the right count, no
    /// duplicates and no index out of range. With 3 jobs, [2,0,1] gives jobs 3, 1, 2, while [0,0,1]
    /// falls back to the original order.
    /// </summary>
    public IReadOnlyList<ConvertJob> JobsInJoinOrder()
    {
        var order = Model.JoinOrderIndices;
        if (order.Count != _jobs.Count || order.Distinct().Count() != _jobs.Count || order.Any(i => i < 0 || i >= _jobs.Count))
        {
            return _jobs;
        }
        return order.Select(i => _jobs[i]).ToList();
    }

    async Task StartAsync()
    {
        // Nothing runs unless the view model allows a start and there is at least one job.
        if (!Model.CanStart || _jobs.Count == 0)
        {
            return;
        }
        // This check comes first because it may replace _jobs[0] with a job that was reviewed
        // again.
        if (!EnsureReviewedRange())
        {
            return;
        }
        // When the user declines the still confirmation, a message is shown and the method returns
        // before Accepted is set.
        if (Model.NeedsStillConfirm)
        {
            var ok = AskManyStills(Model.StillTotal);
            _services?.Operations.Add($"静止画の枚数の確認（{Model.StillTotal} 枚）→ {(ok ? "書き出す" : "やめた")}");
            if (!ok)
            {
                Model.ShowDone(Loc.S("Convert_ReviewRangeTitle"), Loc.S("Convert_StillConfirmDeclined"), true);
                return;
            }
        }

        // Clears the previous result and failure before a new run.
        Accepted = true;
        Model.ClearDone();
        Model.HasFailure = false;
        _lastFailure = null;

        // Freezing the settings can throw, for example when Directory.CreateDirectory rejects the
        // folder. That is reported as a failure and no run starts.
        Settings settings;
        try
        {
            settings = SnapshotSettings();
        }
        catch (Exception ex)
        {
            Model.ShowDone(Loc.S("Convert_FailedTitle"), ex.Message, true);
            KeepFailure(new ConvertFailure(Loc.S("Convert_Title"), ex, null));
            return;
        }

        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        // Progress<T> posts its callbacks to the UI context it was created on, so reports queued
        // just before the run ends can arrive after the finally block. This flag drops them.
        var finished = false;
        var progress = new Progress<ConvertProgress>(p =>
        {
            if (finished)
            {
                return;
            }
            Model.ProgressText = Loc.F("Convert_Running", p.Index, p.Total, p.Title);
            // The overall percentage counts finished jobs plus the fraction of the current one.
            // Job 2 of 4 at FrameRatio 0.5 gives 100 × (1 + 0.5) / 4 = 37.5.
            Model.ProgressValue = p.Total <= 0 ? 0 : 100.0 * (p.Index - 1 + p.FrameRatio) / p.Total;
        });
        Model.IsRunning = true;

        // Logs a one-line summary of the run, worded differently for videos and for stills.
        if (_services != null)
        {
            string startText;
            if (!settings.Format.IsStill())
            {
                startText = $"変換を開始: {_jobs.Count} 件 / {(settings.Format == VideoFormat.Gif ? "GIF" : "MP4")} / 大きさ {Model.SizeTier} / 透かし{(settings.Watermark ? "あり" : "なし")}"
                            + (settings.Join ? " / 1本につなぐ" : "")
                            + (settings.Side != null ? " / 左右に並べる" : "")
                            + (settings.Join && Model.IsJoinOrderChanged ? " / つなぐ順 " + string.Join(",", Model.JoinOrderIndices.Select(i => i + 1)) : "");
            }
            else
            {
                startText = $"変換を開始: {_jobs.Count} 件 / {(settings.Format == VideoFormat.Jpeg ? $"JPEG（静止画・品質 {settings.JpegQuality}）" : "PNG（静止画）")} / {Model.StillTotal} 枚 / 透かし{(settings.Watermark ? "あり" : "なし")}";
            }
            _services.Operations.Add(startText);
        }

        try
        {
            // RunAll runs on its own STA thread so the window stays responsive. The await resumes
            // on the UI thread, where the view model is updated.
            var report = await RunOnStaThread(() => RunAll(settings, progress, token));
            WrittenCount = report.Written;
            Model.ProgressValue = 100;
            Model.ProgressText = "";
            ApplyDone(report);
            _services?.Operations.Add(settings.Format.IsStill()
                ? $"変換おわり: 静止画 {report.Written} 件・{report.StillFiles} 枚 / 失敗 {report.Failures.Count} 件" + (report.Cancelled ? " / 中止" : "")
                : $"変換おわり: 書き出し {report.Written} 件 / 失敗 {report.Failures.Count} 件" + (report.Cancelled ? " / 中止" : ""));
            // Only the first failure is kept for the report button, although all of them are
            // listed in the done text.
            if (report.Failures.Count > 0)
            {
                KeepFailure(report.Failures[0]);
            }
        }
        catch (OperationCanceledException)
        {
            // The per-job loop checks for cancellation outside its try block, so a cancellation
            // seen at the start of a job is thrown here through the STA thread's task.
            Model.ProgressText = "";
            Model.ShowDone(Loc.S("Convert_CancelledTitle"), Loc.S("Convert_Cancelled"), true);
            _services?.Operations.Add("変換を中止");
        }
        catch (Exception ex)
        {
            Model.ProgressText = "";
            Model.ShowDone(Loc.S("Convert_FailedTitle"), ex.Message, true);
            KeepFailure(new ConvertFailure(Loc.S("Convert_Title"), ex, null));
        }
        finally
        {
            // Set before IsRunning is cleared, so late progress callbacks cannot write over the
            // final state.
            finished = true;
            Model.IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// Keeps the failure for ReportFailure, shows the report button and records the problem in the
    /// services when they exist.
    /// </summary>
    void KeepFailure(ConvertFailure failure)
    {
        _lastFailure = failure;
        Model.HasFailure = true;
        _services?.RecordProblem("変換", failure.Error, failure.Data);
    }

    /// <summary>
    /// Sends the last failure's error and data, if any, together with a description of the current
    /// settings.
    /// </summary>
    void ReportFailure()
    {
        ProblemReporter.Show(this, _services, _lastFailure?.Error, _lastFailure?.Data, DescribeSettings(), false);
    }

    /// <summary>
    /// Describes the view model's current values as Japanese label/value pairs, not the values
    /// frozen for the last run.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>> DescribeSettings()
    {
        var items = new List<KeyValuePair<string, string>>();
        var format = Model.Format switch
        {
            VideoFormat.Gif => "GIF",
            VideoFormat.Png => "PNG（静止画）",
            VideoFormat.Jpeg => $"JPEG（静止画・品質 {Model.JpegQuality}）",
            _ => "MP4 (H.264)",
        };
        items.Add(new("出力形式", format));

        // Stills are written at original size. For video, the size tier is shown with its width or
        // the original size, and MP4 also shows the bitrate divided by 1000000, in Mbps.
        var size = Model.IsStill
            ? "等倍（静止画）"
            : $"{Model.SizeTier}（{(Model.TargetWidth is { } width ? $"幅 {width} px" : "元の大きさ")}"
              + (Model.IsGif ? "）" : $"・{Mp4Writer.BitrateFor(Model.Quality) / 1000000} Mbps）");
        items.Add(new("動画の大きさ", size));
        items.Add(new("再生速度", Model.SpeedText));
        items.Add(new("動画に残す患者情報", Model.KeepPatientId ? "患者IDを残す" : "残さない"));
        items.Add(new("透かし", Watermark ? "あり（体験版）" : "なし"));
        items.Add(new("対象シリーズ数", Model.SeriesCount.ToString()));
        items.Add(new("静止画の枚数", Model.IsStill ? Model.StillTotal.ToString() : "—"));
        items.Add(new("1本につなぐ", Model.IsJoin ? "はい" : "いいえ"));

        string side;
        if (!Model.IsSideBySide)
        {
            side = "いいえ";
        }
        else
        {
            var s = Model.Side;
            var spacing = s.ShowSpacingChoice ? (s.IsCoarse ? "・粗いほうの間隔" : "・細かいほうの間隔") : "";
            // The starting frames are shown one-based, together with the alignment mode, the end
            // mode and the spacing choice when one is offered.
            side = $"はい（{(s.IsAuto ? "位置で自動" : "手で合わせる")}・左 {s.LeftIndex + 1}・右 {s.RightIndex + 1} から・{(s.End == SideBySideEnd.HoldLast ? "止めて待つ" : "短いほうで終える")}{spacing}）";
        }
        items.Add(new("左右に並べる", side));
        // Counts every mask rectangle that has text, summed across all jobs.
        items.Add(new("矩形の文字", $"{_jobs.Sum(j => j.Masks?.Rects.Count(r => r.HasText) ?? 0)} 個"));
        items.Add(new("階調", DescribeGrayscale()));

        // Shows the window's range for a single job, or otherwise the number of jobs that carry
        // their own range.
        if (Model.CanSpecifyRange && Model.IsRangeSpecified)
        {
            items.Add(new("フレームの範囲", $"{Model.StartFrame} 〜 {Model.EndFrame}"));
        }
        else if (_jobs.Count > 1 && Model.RangedSeriesCount > 0)
        {
            items.Add(new("フレームの範囲", $"範囲付き {Model.RangedSeriesCount} 本（各シリーズの範囲）"));
        }
        return items;
    }

    /// <summary>
    /// A job counts as automatic when its Grayscale value is set. The text says all, none, or both
    /// counts.
    /// </summary>
    string DescribeGrayscale()
    {
        var auto = _jobs.Count(j => j.Grayscale is not null);
        if (auto == 0)
        {
            return "すべて記載どおり";
        }
        if (auto == _jobs.Count)
        {
            return $"すべて自動（{auto} 件）";
        }
        return $"自動 {auto} 件 / 記載どおり {_jobs.Count - auto} 件";
    }

    /// <summary>
    /// The text uses the cancel message if cancelled, else the still count if any stills were
    /// written, else the written count. When there are failures, it appends the failure count and
    /// up to three descriptions. Cancellation or any failure marks the message as an error, and
    /// IsDone needs at least one written file.
    /// </summary>
    void ApplyDone(ConvertReport report)
    {
        var text = report.Cancelled
            ? Loc.S("Convert_Cancelled")
            : report.StillFiles > 0
                ? Loc.F("Convert_DoneStillCount", report.Written, report.StillFiles)
                : Loc.F("Convert_DoneCount", report.Written);
        if (report.Failures.Count > 0)
        {
            text = text + "\u3000" + Loc.F("Convert_SomeFailed", report.Failures.Count)
                   + "（" + string.Join(" / ", report.Failures.Take(3).Select(f => f.Describe())) + "）";
        }
        var title = report.Cancelled
            ? Loc.S("Convert_CancelledTitle")
            : report.Failures.Count > 0 ? Loc.S("Convert_DoneWithFailureTitle") : Loc.S("Convert_Done");
        Model.ShowDone(title, text, report.Cancelled || report.Failures.Count > 0);
        Model.ShowDoneFiles(report.Outputs);
        Model.IsDone = report.Written > 0;
    }

    /// <summary>
    /// Freezes the view model into an immutable record before the worker thread starts. It creates
    /// the output folder, which may throw, and turns the range into zero-based clamped frames. With
    /// TotalFrames 50, start 1 and end 80 give start = clamp(0, 0, 49) = 0 and end = clamp(79, 0,
    /// 49) = 49.
    /// </summary>
    Settings SnapshotSettings()
    {
        var folder = Model.OutputFolder.Trim();
        Directory.CreateDirectory(folder);
        var start = 0;
        int? end = null;
        if (Model.CanSpecifyRange && Model.IsRangeSpecified)
        {
            var last = Model.TotalFrames > 0 ? Model.TotalFrames - 1 : int.MaxValue;
            start = Math.Clamp(Model.StartFrame - 1, 0, last);
            end = Math.Clamp(Model.EndFrame - 1, start, last);
        }
        // Join applies only to video with at least two jobs. A side-by-side request is taken only
        // for video with exactly two jobs, and SnapshotSide still returns null when the mode is
        // off.
        return new Settings(Model.Format, Model.IsStill ? null : Model.TargetWidth, Model.Quality, Model.KeepPatientId, folder,
            start, end, Speed, Watermark, Model.JpegQuality,
            Model.IsJoin && !Model.IsStill && _jobs.Count >= 2,
            !Model.IsStill && _jobs.Count == 2 ? SnapshotSide() : null);
    }

    /// <summary>
    /// Only a single job is checked. If the wanted range is not covered by ReviewedRange,
    /// ReviewAgain is asked for a re-reviewed job, and it must cover the range before it replaces
    /// _jobs[0]. Without the callback, or on a null result, the run is refused with a message.
    /// </summary>
    bool EnsureReviewedRange()
    {
        if (_jobs.Count != 1)
        {
            return true;
        }
        var job = _jobs[0];
        var wanted = WantedRangeFromWindow(job.FrameCount);
        if (FrameRange.Covers(job.ReviewedRange, wanted, job.FrameCount))
        {
            return true;
        }
        var described = wanted is { } range ? range.Describe() : Loc.S("Convert_AllFrames");
        _services?.Operations.Add("確認した範囲の外を含む（" + described + "）→ 確認をやり直す");
        var reviewed = ReviewAgain?.Invoke(job, wanted);
        if (reviewed is null || !FrameRange.Covers(reviewed.ReviewedRange, wanted, reviewed.FrameCount))
        {
            Model.ShowDone(Loc.S("Convert_ReviewRangeTitle"), Loc.S("Convert_ReviewRangeCancelled"), true);
            return false;
        }
        _jobs[0] = reviewed;
        return true;
    }

    /// <summary>
    /// Null means all frames. A range that spans the whole known count is also null: with 30
    /// frames, 1..30 becomes 0..29 and returns null, while 5..10 returns 4..9.
    /// </summary>
    FrameRange? WantedRangeFromWindow(int frameCount)
    {
        if (!Model.CanSpecifyRange || !Model.IsRangeSpecified)
        {
            return null;
        }
        var last = frameCount > 0 ? frameCount - 1 : int.MaxValue;
        var start = Math.Clamp(Model.StartFrame - 1, 0, last);
        var end = Math.Clamp(Model.EndFrame - 1, start, last);
        if (frameCount > 0 && start == 0 && end == frameCount - 1)
        {
            return null;
        }
        return new FrameRange(start, end);
    }

    /// <summary>1本につなげない理由（切り抜き後の大きさがそろわない）。つなげるなら <c>null</c>。</summary>
    public static string? JoinBlock(IReadOnlyList<ConvertJob> jobs)
    {
        if (jobs.Count < 2)
        {
            return null;
        }
        // Jobs with unknown dimensions are skipped, and the crop is applied only when HasCrop is
        // set. Sizes (512,512), (512,512) and (640,480) give two distinct sizes, so the message
        // lists "512×512・640×480".
        var sizes = jobs
            .Where(j => j.Columns > 0 && j.Rows > 0)
            .Select(j => FrameCropper.SizeAfter(j.Columns, j.Rows, j.Masks is { HasCrop: true } masks ? masks.Crop : (MaskRect?)null))
            .ToList();
        if (sizes.Distinct().Count() <= 1)
        {
            return null;
        }
        var list = string.Join("・", sizes.Distinct().Select(s => $"{s.Item1}×{s.Item2}"));
        return Loc.F("Convert_JoinBlockedSize", list);
    }

    /// <summary>
    /// A single job uses the window's range, a job among several uses its own range clamped to the
    /// source, and otherwise all frames are used. The result must lie inside the reviewed range, or
    /// InvalidOperationException is thrown, and the per-job loop records that job as a failure.
    /// </summary>
    public static (int Start, int? End) ResolveExportRange(ConvertJob job, int jobCount, int settingsStart, int? settingsEnd, int sourceFrameCount)
    {
        int start;
        int? end;
        if (jobCount <= 1)
        {
            start = settingsStart;
            end = settingsEnd;
        }
        else if (job.Range is { } range)
        {
            var clamped = sourceFrameCount > 0 ? range.ClampTo(sourceFrameCount) : range;
            start = clamped.Start;
            end = clamped.End;
        }
        else
        {
            start = 0;
            end = null;
        }

        // The opened source's frame count is preferred; the job's count is used only when the
        // source reports none.
        var frameCount = sourceFrameCount > 0 ? sourceFrameCount : job.FrameCount;
        FrameRange? wanted;
        // An open end with start > 0 becomes start..last frame. Start 0 with an open end means the
        // whole series and gives null.
        if (end is { } last)
        {
            wanted = new FrameRange(start, last);
        }
        else if (start > 0 && frameCount > 0)
        {
            wanted = new FrameRange(start, frameCount - 1);
        }
        else
        {
            wanted = null;
        }
        if (!FrameRange.Covers(job.ReviewedRange, wanted, frameCount))
        {
            throw new InvalidOperationException(Loc.S("Convert_OutsideReviewed"));
        }
        return (start, end);
    }

    /// <summary>
    /// Runs on the worker thread. Join takes priority over side-by-side. In the per-job loop a
    /// failing job is recorded and the next one still runs, while a cancellation inside a job
    /// returns the partial report with Cancelled set.
    /// </summary>
    ConvertReport RunAll(Settings settings, IProgress<ConvertProgress> progress, CancellationToken token)
    {
        if (settings.Join)
        {
            return RunJoined(settings, progress, token);
        }
        if (settings.Side is { } side)
        {
            return RunSideBySide(settings, side, progress, token);
        }

        var failures = new List<ConvertFailure>();
        var outputs = new List<string>();
        var written = 0;
        var stillFiles = 0;
        // The sequence number for file names without a patient ID. It advances only when the ID is
        // not kept, after each name is built, so anonymous outputs are numbered 1, 2, 3 in job
        // order.
        var sequence = 1;
        for (var i = 0; i < _jobs.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var job = _jobs[i];
            var index = i + 1;
            progress.Report(new ConvertProgress(index, _jobs.Count, job.Title, 0));
            DataStructureSnapshot? snapshot = null;
            try
            {
                using var source = OpenSource(job);
                snapshot = source.Snapshot;
                var (start, end) = ResolveExportRange(job, _jobs.Count, settings.StartFrame, settings.EndFrame, source.FrameCount);
                // There are two reporters. Video counts progress against all source frames and
                // stills count against the exported range. For range 10..19, jobFrames is 10, so 5
                // frames done reports 0.5.
                var sourceProgress = new DirectProgress<int>(done => progress.Report(new ConvertProgress(index, _jobs.Count, job.Title,
                    source.FrameCount <= 0 ? 0 : Math.Min(1.0, (double)done / source.FrameCount))));
                // An open end means the last frame of the source.
                var jobFrames = (end ?? source.FrameCount - 1) - start + 1;
                var rangeProgress = new DirectProgress<int>(done => progress.Report(new ConvertProgress(index, _jobs.Count, job.Title,
                    jobFrames <= 0 ? 0 : Math.Min(1.0, (double)done / jobFrames))));
                var options = new ExportOptions
                {
                    Format = settings.Format,
                    TargetWidth = settings.TargetWidth,
                    Quality = settings.Quality,
                    Speed = settings.Speed,
                    StartFrame = start,
                    EndFrame = end,
                    Watermark = settings.Watermark,
                    Masks = job.Masks,
                    Cancellation = token,
                    FrameProgress = settings.Format.IsStill() ? rangeProgress : sourceProgress,
                    JpegQuality = settings.JpegQuality,
                };
                var patientId = settings.KeepPatientId ? job.PatientId : null;
                if (settings.Format.IsStill())
                {
                    var baseName = VideoExporter.BuildBaseName(patientId, job.StudyDate, job.SeriesNumber, sequence);
                    if (!settings.KeepPatientId)
                    {
                        sequence++;
                    }
                    var still = StillExporter.Export(source, settings.OutputFolder, baseName, options, null);
                    outputs.AddRange(still.Paths);
                    stillFiles += still.FileCount;
                    written++;
                }
                else
                {
                    var fileName = VideoExporter.BuildFileName(patientId, job.StudyDate, job.SeriesNumber, settings.Format, sequence);
                    if (!settings.KeepPatientId)
                    {
                        sequence++;
                    }
                    // The combined path goes through EnsureUniquePath before export, and the path
                    // actually written is taken from the result.
                    var path = VideoExporter.EnsureUniquePath(Path.Combine(settings.OutputFolder, fileName));
                    var result = VideoExporter.Export(source, path, options);
                    outputs.Add(result.Path);
                    written++;
                }
            }
            catch (OperationCanceledException)
            {
                return new ConvertReport { Written = written, StillFiles = stillFiles, Failures = failures, Outputs = outputs, Cancelled = true };
            }
            catch (Exception ex)
            {
                // The snapshot exists only if the source opened, so a failure to open is recorded
                // with null data.
                failures.Add(new ConvertFailure(job.Title, ex, snapshot));
            }
        }
        return new ConvertReport { Written = written, StillFiles = stillFiles, Failures = failures, Outputs = outputs };
    }

    /// <summary>
    /// Opens every source in join order and keeps them open until the export, because each JoinPart
    /// holds its source. The planned frame count drives progress. One file is written, named after
    /// the first job with the part count, and every opened source is disposed in finally even after
    /// a failure.
    /// </summary>
    ConvertReport RunJoined(Settings settings, IProgress<ConvertProgress> progress, CancellationToken token)
    {
        var sources = new List<IFrameSource>();
        DataStructureSnapshot? failureData = null;
        var ordered = JobsInJoinOrder();
        var title = Loc.F("Convert_SummaryJoin", ordered.Count);
        try
        {
            var parts = new List<JoinPart>();
            foreach (var job in ordered)
            {
                token.ThrowIfCancellationRequested();
                var source = OpenSource(job);
                sources.Add(source);
                // Holds the snapshot of the source opened most recently, so a failure carries data
                // from the last one opened.
                failureData = source.Snapshot;
                var (start, end) = ResolveExportRange(job, ordered.Count, settings.StartFrame, settings.EndFrame, source.FrameCount);
                parts.Add(new JoinPart(source, start, end, job.Masks));
            }
            progress.Report(new ConvertProgress(1, 1, title, 0));
            // Each part gives PlanJoin its frame count and its frame rate resolved by the speed.
            // Only the planned frame count is used, as the progress denominator.
            var totalFrames = VideoExporter.PlanJoin(parts
                .Select(p => ((p.EndFrame ?? p.Source.FrameCount - 1) - p.StartFrame + 1, settings.Speed.ResolveFps(p.Source.Rate.Fps)))
                .ToList()).Frames.Count;
            var perFrame = new DirectProgress<int>(done => progress.Report(new ConvertProgress(1, 1, title,
                totalFrames <= 0 ? 0 : Math.Min(1.0, (double)done / totalFrames))));
            var options = new ExportOptions
            {
                Format = settings.Format,
                TargetWidth = settings.TargetWidth,
                Quality = settings.Quality,
                Speed = settings.Speed,
                Watermark = settings.Watermark,
                Cancellation = token,
                FrameProgress = perFrame,
            };
            var first = ordered[0];
            // A joined file always uses sequence 1 for a name without an ID.
            var baseName = VideoExporter.BuildBaseName(settings.KeepPatientId ? first.PatientId : null, first.StudyDate, first.SeriesNumber, 1);
            var path = VideoExporter.EnsureUniquePath(Path.Combine(settings.OutputFolder, VideoExporter.BuildJoinedFileName(baseName, ordered.Count, settings.Format)));
            var result = VideoExporter.ExportJoined(parts, path, options);
            _services?.Operations.Add($"つないだ: {ordered.Count} 本 → 1本 / {result.FrameCount} コマ / {result.Fps:0.#} fps / {result.Width}x{result.Height}");
            return new ConvertReport { Written = 1, Outputs = new List<string> { result.Path } };
        }
        catch (OperationCanceledException)
        {
            // A cancelled join returns an empty report with only Cancelled set.
            return new ConvertReport { Cancelled = true };
        }
        catch (Exception ex)
        {
            return new ConvertReport { Failures = new() { new ConvertFailure(title, ex, failureData) } };
        }
        finally
        {
            foreach (var source in sources)
            {
                try { source.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// A job without InputKind opens as an ordered file sequence when it has two or more files and
    /// is not multi-frame, and otherwise as a multi-frame DicomImageFile from FilePath. Other jobs
    /// go through GenericFrameSources. The caller owns and disposes the returned source.
    /// </summary>
    static IFrameSource OpenSource(ConvertJob job)
    {
        IFrameSource source;
        if (job.InputKind == null)
        {
            if (!job.IsMultiFrame && job.Files.Count >= 2)
            {
                source = SequenceFrameSource.FromOrderedFiles(job.Files);
            }
            else
            {
                source = new MultiFrameSource(DicomImageFile.Open(job.FilePath), true);
            }
        }
        else
        {
            source = GenericFrameSources.Open(job.InputKind, job.FilePath, job.Files);
        }
        // The job's grayscale setting, which may be null, is applied as the window override.
        source.WindowOverride = job.Grayscale;
        return source;
    }

    /// <summary>
    /// Runs the work on a new background STA thread and moves its result or exception into the
    /// task. An OperationCanceledException thrown by the work is rethrown by await, so StartAsync's
    /// cancel branch catches it.
    /// </summary>
    static Task<T> RunOnStaThread<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// Attaches the side-by-side handlers only once, to the view model, to the join order and to
    /// the side view model.
    /// </summary>
    void WireSideBySide()
    {
        if (_sideWired)
        {
            return;
        }
        _sideWired = true;

        Model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConvertViewModel.IsSideBySide))
            {
                var on = Model.IsSideBySide;
                // A repeated notification with the same value is ignored, so the sources are not
                // reopened.
                if (on == _sideWasOn) return;
                _sideWasOn = on;
                if (on) InitSideBySide();
                else { CloseSideSources(); }
                // Switching the mode changes which estimate applies and whether the side panel
                // adds height.
                UpdateSizeEstimate();
                FitHeightToSettings();
                return;
            }
            if (e.PropertyName is nameof(ConvertViewModel.SelectedSize) or nameof(ConvertViewModel.IsGif) or nameof(ConvertViewModel.IsMp4)
                && Model.IsSideBySide)
            {
                // 出力の大きさを計算し直す。
                UpdateSideSize();
            }
        };
        Model.JoinOrder.CollectionChanged += (_, _) =>
        {
            // ファイルを並べ替えたとき、左右の図を組み直す。
            if (Model.IsSideBySide) InitSideBySide();
        };
        // 位置や終わり方を変えたら、絵と見積もりを更新する。
        Model.Side.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(SideBySideViewModel.LeftIndex):
                    // Moving the left frame redraws the left side. With auto alignment, AlignRight
                    // sets RightIndex, and the RightIndex case then redraws the right side.
                    RenderSide(left: true);
                    if (Model.Side.IsAuto) AlignRight();
                    UpdateSizeEstimate();
                    break;
                case nameof(SideBySideViewModel.RightIndex):
                    RenderSide(left: false);
                    UpdateSizeEstimate();
                    break;
                case nameof(SideBySideViewModel.IsAuto):
                    if (Model.Side.IsAuto) AlignRight();
                    UpdateAlignNote();
                    break;
                case nameof(SideBySideViewModel.IsCoarse):
                case nameof(SideBySideViewModel.IsHoldLast):
                    UpdateTemporalNote();
                    UpdateSizeEstimate();
                    break;
                case nameof(SideBySideViewModel.ShowSpacingChoice):
                    FitHeightToSettings();
                    break;
            }
        };
        // The preview sources are released when the window closes, whatever the mode is at that
        // moment.
        Closed += (_, _) => CloseSideSources();
    }

    /// <summary>速さが変わったときに、左右に並べたときの時間の説明を更新する。</summary>
    void UpdateTemporalNote()
    {
        // Kept as a separate entry point for speed changes; it calls the shared note builder.
        UpdateSideTemporalNoteCore();
    }

    /// <summary>左右に並べる 2 本を並べる順に開き、動かせる範囲・間隔・向きと位置合わせを整える。</summary>
    void InitSideBySide()
    {
        // A new order reopens both sides, so whatever the last order opened is closed first.
        CloseSideSources();
        // Clears any earlier problem text before reopening.
        Model.Side.ProblemText = "";
        var ordered = JobsInJoinOrder();
        _sideLeftJob = ordered[0];
        _sideRightJob = ordered[1];
        // The positions are recorded so SnapshotSide and RunSideBySide can fetch the same jobs
        // from _jobs later.
        _sideLeftJobIndex = _jobs.IndexOf(_sideLeftJob);
        _sideRightJobIndex = _jobs.IndexOf(_sideRightJob);
        try
        {
            _sideLeftSource = OpenSource(_sideLeftJob);
            _sideRightSource = OpenSource(_sideRightJob);
        }
        catch (Exception ex)
        {
            // If either side fails to open, both are closed and a problem is shown.
            // CurrentSideInputs then returns null and the estimates fall back to the per-job
            // figures.
            CloseSideSources();
            Model.Side.ProblemText = Loc.S("Convert_SideOpenFailed");
            _services?.Operations.Add("左右に並べる：開けなかった " + ex.GetType().Name);
            return;
        }

        var leftLocations = _sideLeftJob.SliceLocations;
        var rightLocations = _sideRightJob.SliceLocations;
        // The extra out value of SpacingOf is not used here.
        _sideLeftSpacing = SideBySide.SpacingOf(leftLocations, out _);
        _sideRightSpacing = SideBySide.SpacingOf(rightLocations, out _);
        // The right side follows the left through space: when their positions run opposite ways
        // along the frames, the right side is played backwards.
        _sideRightDirection = SideBySide.DirectionOf(leftLocations) * SideBySide.DirectionOf(rightLocations);
        // Both StudyUid values must be non-null and equal.
        _sideSameStudy = _sideLeftJob.StudyUid is not null && _sideLeftJob.StudyUid == _sideRightJob.StudyUid;

        // The spacing is a choice only when both sides have one and they differ.
        var side = Model.Side;
        if (_sideLeftSpacing is { } l && _sideRightSpacing is { } r && l != r)
        {
            side.SpacingTitleText = Loc.S("Convert_SideSpacingTitle");
            // The coarse label shows the larger spacing and the fine label the smaller one, both
            // formatted by Mm.
            side.CoarseLabel = Loc.F("Convert_SideCoarse", Mm(Math.Max(l, r)));
            side.FineLabel = Loc.F("Convert_SideFine", Mm(Math.Min(l, r)));
            side.ShowSpacingChoice = true;
        }
        else side.ShowSpacingChoice = false;

        // SetRanges raises both indices, and the handlers in WireSideBySide draw both sides.
        var (leftMin, leftMax) = AllowedRange(_sideLeftJob, _sideLeftSource.FrameCount);
        var (rightMin, rightMax) = AllowedRange(_sideRightJob, _sideRightSource.FrameCount);
        // The total frame counts are passed along with each side's allowed minimum and maximum.
        side.SetRanges(leftMin, leftMax, _sideLeftSource.FrameCount, rightMin, rightMax, _sideRightSource.FrameCount);
        // Slice positions are compared only within one study, where both series share the
        // patient's coordinates.
        side.CanAutoAlign = _sideSameStudy
            && leftLocations is not null && leftLocations.Any(v => v.HasValue)
            && rightLocations is not null && rightLocations.Any(v => v.HasValue);
        // With auto alignment, the right side is positioned from the left; otherwise only the note
        // is updated.
        if (side.IsAuto) AlignRight();
        else UpdateAlignNote();
        // The size text relies on the frame sizes that RenderSide stored when SetRanges redrew
        // both sides.
        UpdateSideSize();
        UpdateTemporalNote();
    }

    /// <summary>いまの入力と速さで左右に並べたときの、時間の合わせ方の説明を書く。</summary>
    void UpdateSideTemporalNoteCore()
    {
        // Without both sources open there is nothing to plan, so the note is cleared.
        if (CurrentSideInputs() is not var (left, right))
        {
            Model.Side.TemporalNoteText = "";
            return;
        }
        var plan = SideBySide.Plan(left, right, Model.Side.Step, Model.Side.End, Speed);
        Model.Side.TemporalNoteText = VideoExporter.DescribeSideBySideSpeed(Speed, plan);
    }

    /// <summary>
    /// Uses the original file name when there is one, and the job title otherwise.
    /// </summary>
    static string SideLabel(ConvertJob job) => string.IsNullOrWhiteSpace(job.OriginalName) ? job.Title : job.OriginalName;

    /// <summary>どこからどこまで書き出してよいか。指定した範囲、無ければ確認した範囲の内側に収める。</summary>
    public static (int Start, int End) AllowedRange(ConvertJob job, int frameCount)
    {
        // The job's own range is preferred, then its reviewed range, each clamped to the frame
        // count. With neither, the whole series is allowed; a frame count of 0 gives (0, 0).
        var last = Math.Max(0, frameCount - 1);
        var window = job.Range ?? job.ReviewedRange;
        return window is { } w ? (w.ClampTo(frameCount).Start, w.ClampTo(frameCount).End) : (0, last);
    }

    /// <summary>
    /// Uses one decimal for 10 or more and up to two below, with invariant culture: 12.34 becomes
    /// "12.3" and 1.25 stays "1.25".
    /// </summary>
    static string Mm(double v) => v.ToString(v >= 10 ? "0.#" : "0.##", System.Globalization.CultureInfo.InvariantCulture);

    static string Fps(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the frame at the side's current index, applies the job's masks through PreviewFrame
    /// and stores the resulting size for UpdateSideSize. A failure shows the problem text and logs
    /// only the exception type name.
    /// </summary>
    void RenderSide(bool left)
    {
        var source = left ? _sideLeftSource : _sideRightSource;
        var job = left ? _sideLeftJob : _sideRightJob;
        if (source is null || job is null)
        {
            return;
        }
        var index = left ? Model.Side.LeftIndex : Model.Side.RightIndex;
        try
        {
            var frame = VideoExporter.PreviewFrame(source.GetFrame(index), job.Masks);
            if (left)
            {
                _sideLeftSize = (frame.Width, frame.Height);
                Model.Side.LeftImage = SeriesPlayer.ToBitmap(frame);
            }
            else
            {
                _sideRightSize = (frame.Width, frame.Height);
                Model.Side.RightImage = SeriesPlayer.ToBitmap(frame);
            }
        }
        catch (Exception ex)
        {
            Model.Side.ProblemText = Cine.App.Localization.Loc.S("Convert_SideOpenFailed");
            _services?.Operations.Add("左右に並べる：絵を作れなかった（" + (left ? "左" : "右") + "） " + ex.GetType().Name);
        }
    }

    /// <summary>左の位置に合わせて、右の側から開始する枚数を決める。</summary>
    void AlignRight()
    {
        // Needs slice locations on both sides. The chosen frame lies within RightMin..RightMax,
        // and setting RightIndex redraws the right side through the handler in WireSideBySide.
        var leftLocations = _sideLeftJob?.SliceLocations;
        var rightLocations = _sideRightJob?.SliceLocations;
        if (leftLocations is null || rightLocations is null)
        {
            return;
        }
        // 右は動かせる範囲の中から選ぶ。
        Model.Side.RightIndex = SideBySide.AlignByPosition(leftLocations, Model.Side.LeftIndex, rightLocations, Model.Side.RightMin, Model.Side.RightMax, out _);
        UpdateAlignNote();
    }

    /// <summary>比較の位置をどう合わせたかの一文を更新する。</summary>
    void UpdateAlignNote()
    {
        // Without auto alignment available, the note depends on whether both files share a study.
        // With manual mode chosen, the same-study manual note is shown.
        var side = Model.Side;
        if (!side.CanAutoAlign)
        {
            side.AlignNoteText = Loc.S(_sideSameStudy ? "Convert_SideManualSameStudy" : "Convert_SideManualNote");
            return;
        }
        if (!side.IsAuto)
        {
            side.AlignNoteText = Loc.S("Convert_SideManualSameStudy");
            return;
        }
        var leftLocations = _sideLeftJob?.SliceLocations;
        var rightLocations = _sideRightJob?.SliceLocations;
        if (leftLocations is null || rightLocations is null)
        {
            return;
        }
        // The alignment is computed again only to get the distance; the returned index is not
        // used.
        SideBySide.AlignByPosition(leftLocations, side.LeftIndex, rightLocations, side.RightMin, side.RightMax, out var distance);
        var leftLocation = side.LeftIndex < leftLocations.Count ? leftLocations[side.LeftIndex] : null;
        // The threshold is 1.5 times the larger spacing, with an unknown spacing read as 0.
        // Spacings of 2.0 and 5.0 give 7.5 mm, so a distance of 8 mm shows the "far" note.
        var threshold = Math.Max(_sideLeftSpacing ?? 0, _sideRightSpacing ?? 0) * 1.5;
        side.AlignNoteText = double.IsNaN(distance) || leftLocation is null
            ? Loc.S("Convert_SideAutoNoPosition")
            : distance > threshold
                ? Loc.F("Convert_SideAutoFar", side.LeftIndex + 1, side.RightIndex + 1, Mm(distance))
                : Loc.F("Convert_SideAutoNote", side.LeftIndex + 1, side.RightIndex + 1, Mm(leftLocation.Value));
    }

    void UpdateSideSize()
    {
        // Both sides must have been drawn before an output size can be given.
        if (_sideLeftSize is not ({ } left) || _sideRightSize is not ({ } right))
        {
            Model.Side.SizeText = "";
            return;
        }
        // Enlarging is allowed for every format except GIF.
        var upscale = !Model.IsGif;
        var (w, h) = SideBySide.OutputSize(left.Columns, left.Rows, right.Columns, right.Rows, Model.TargetWidth, upscale);
        // The note also gives the smaller of the two row counts.
        var limit = Math.Min(left.Rows, right.Rows);
        Model.Side.SizeText = Loc.F("Convert_SideSize", w, h, limit);
    }

    /// <summary>いま左右に並べた図を組み立てる入力。両側が開いていないときは <c>null</c>。</summary>
    (SideInput Left, SideInput Right)? CurrentSideInputs()
    {
        if (_sideLeftSource is null || _sideRightSource is null)
        {
            return null;
        }
        var s = Model.Side;
        // The left side always runs forward, and the right side uses the direction derived from
        // the slice positions.
        var left = new SideInput(s.LeftIndex, s.LeftMin, s.LeftMax, _sideLeftSource.Rate.Fps, _sideLeftSpacing, Direction: 1);
        var right = new SideInput(s.RightIndex, s.RightMin, s.RightMax, _sideRightSource.Rate.Fps, _sideRightSpacing, _sideRightDirection);
        if (_sideLeftSpacing is null || _sideRightSpacing is null)
        {
            // 空間情報が読めないならどちらも絵のコマで足並みをそろえる。
            left = left with { SpacingMm = null };
            right = right with { SpacingMm = null, Direction = 1 };
        }
        return (left, right);
    }

    /// <summary>いま出そうとしている図の長さ（秒）。組めないときは <c>null</c>。</summary>
    double? SideBySideSeconds()
    {
        if (!Model.IsSideBySide || CurrentSideInputs() is not var (left, right))
        {
            return null;
        }
        var plan = SideBySide.Plan(left, right, Model.Side.Step, Model.Side.End, Speed);
        // The length is frames divided by the frame rate, so 90 frames at 30 fps give 3 seconds. A
        // frame rate of 0 gives null, and the per-job estimate is used instead.
        return plan.Fps > 0 ? plan.Frames.Count / plan.Fps : null;
    }

    void OnSideStep(object sender, RoutedEventArgs e)
    {
        // The first character of the Tag picks the side and the rest is parsed as a signed step.
        // "R-1" lowers RightIndex by one when the right side may move.
        if (sender is not FrameworkElement { Tag: string tag } || tag.Length < 2)
        {
            return;
        }
        if (!int.TryParse(tag.AsSpan(1), out var delta))
        {
            return;
        }
        // Only 'L' moves the left side; any other first character moves the right side.
        if (tag[0] == 'L')
        {
            Model.Side.LeftIndex += delta;
            return;
        }
        // The right side moves only while the side view model allows it.
        if (Model.Side.CanMoveRight)
        {
            Model.Side.RightIndex += delta;
        }
    }

    /// <summary>左右の並びを入れ替える。</summary>
    void OnSideSwap(object sender, RoutedEventArgs e)
    {
        // The swap is logged only when SwapSides reports that it swapped.
        if (Model.SwapSides())
        {
            _services?.Operations.Add("左右に並べる：左右を入れ替えた");
        }
    }

    /// <summary>
    /// Errors from Dispose are ignored. The stored sizes are cleared too, so the size text stays
    /// empty until both sides are drawn again.
    /// </summary>
    void CloseSideSources()
    {
        try { _sideLeftSource?.Dispose(); } catch { }
        try { _sideRightSource?.Dispose(); } catch { }
        _sideLeftSource = null;
        _sideRightSource = null;
        _sideLeftSize = null;
        _sideRightSize = null;
    }

    /// <summary>左右に並べる依頼をまとめる。組めないときは <c>null</c>。</summary>
    SideBySideRequest? SnapshotSide()
    {
        // Built on the UI thread while the settings are frozen, so the worker uses the indices and
        // inputs as they were at the start.
        if (!Model.IsSideBySide || CurrentSideInputs() is not var (left, right))
        {
            return null;
        }
        return new SideBySideRequest(_sideLeftJobIndex, _sideRightJobIndex, left, right, Model.Side.Step, Model.Side.End);
    }

    /// <summary>左右に並べた 1本を書き出す。</summary>
    ConvertReport RunSideBySide(Settings settings, SideBySideRequest request, IProgress<ConvertProgress> progress,
        CancellationToken token)
    {
        // Reopens both sources from _jobs by their recorded positions, separately from the preview
        // sources. The plan is computed again with the frozen speed to count frames for progress.
        var title = Loc.S("Convert_SummarySide");
        Cine.Core.Diagnostics.DataStructureSnapshot? failureData = null;
        IFrameSource? leftSource = null, rightSource = null;
        try
        {
            var left = _jobs[request.LeftJobIndex];
            var right = _jobs[request.RightJobIndex];
            // 依頼を受けてから開く。
            leftSource = OpenSource(left);
            failureData = leftSource.Snapshot;
            rightSource = OpenSource(right);
            // The right source's snapshot is used when it has one, and the left's otherwise.
            failureData = rightSource.Snapshot ?? failureData;
            var plan = SideBySide.Plan(request.Left, request.Right, request.Step, request.End, settings.Speed);
            var totalFrames = plan.Frames.Count;
            progress.Report(new ConvertProgress(1, 1, title, 0));
            var perFrame = new DirectProgress<int>(done => progress.Report(new ConvertProgress(1, 1, title,
                    totalFrames <= 0 ? 0 : Math.Min(1.0, (double)done / totalFrames))));
            var options = new ExportOptions
            {
                Format = settings.Format,
                TargetWidth = settings.TargetWidth,
                Quality = settings.Quality,
                Speed = settings.Speed,
                Watermark = settings.Watermark,
                Cancellation = token,
                FrameProgress = perFrame,
            };
            // 書き出す図の名前は左のファイルのものを使う。
            var baseName = VideoExporter.BuildBaseName(settings.KeepPatientId ? left.PatientId : null, left.StudyDate, left.SeriesNumber, anonymousIndex: 1);
            var path = VideoExporter.EnsureUniquePath(Path.Combine(settings.OutputFolder, VideoExporter.BuildSideBySideFileName(baseName, settings.Format)));
            var result = VideoExporter.ExportSideBySide(new SideBySidePart(leftSource, left.Masks, request.Left),
                new SideBySidePart(rightSource, right.Masks, request.Right), request.Step, request.End, path, options);
            // Logs both starting frames one-based, with the frame count, rate, size and speed
            // description.
            _services?.Operations.Add($"左右に並べた: 左 {request.Left.Start + 1} / 右 {request.Right.Start + 1} から / {result.FrameCount} コマ / {result.Fps:0.#} fps / {result.Width}x{result.Height} / {result.SpeedDescription}");
            return new ConvertReport { Written = 1, Outputs = new List<string> { result.Path } };
        }
        catch (OperationCanceledException)
        {
            return new ConvertReport { Cancelled = true };
        }
        catch (Exception ex)
        {
            return new ConvertReport { Failures = new() { new ConvertFailure(title, ex, failureData) } };
        }
        finally
        {
            // Both sources are disposed whether the export succeeded, failed or was cancelled, and
            // errors from disposal are ignored.
            try { leftSource?.Dispose(); } catch { }
            try { rightSource?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Given the job and the wanted range, it returns a job reviewed again, or null. When it is
    /// unset, a single-job run whose range falls outside the reviewed range is refused.
    /// </summary>
    public Func<ConvertJob, FrameRange?, ConvertJob>? ReviewAgain { get; set; }

    /// <summary>
    /// Chains to the main constructor with no jobs, normal speed, empty speed text and the
    /// watermark on.
    /// </summary>
    public ConvertWindow() : this(Array.Empty<ConvertJob>(), PlaybackSpeed.Normal, "", true)
    {
    }

    /// <summary>
    /// Immutable settings handed to the worker thread. StartFrame and EndFrame are zero-based, and
    /// a null EndFrame means through the last frame. Join and Side are set only under the
    /// conditions checked in SnapshotSettings.
    /// </summary>
    sealed record Settings(
        VideoFormat Format,
        int? TargetWidth,
        VideoQuality Quality,
        bool KeepPatientId,
        string OutputFolder,
        int StartFrame,
        int? EndFrame,
        PlaybackSpeed Speed,
        bool Watermark,
        int JpegQuality = StillExporter.JpegQualityHigh,
        bool Join = false,
        SideBySideRequest? Side = null);
}
