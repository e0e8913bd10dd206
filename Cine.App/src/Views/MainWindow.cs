/*
 * Builds the window: it sets the view model as data context, creates the play timer and the scrub
 * settle timer, and wires every control event to handlers in the other parts of the class. The
 * parameterless constructor passes null services, and each action that needs services then returns
 * early. Loaded fills the license, library and storage displays once. Closed stops the timer and
 * disposes the player.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cine.App.ViewModels;
using Cine.Core.Data;

namespace Cine.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() : this(null) { }

    public MainWindow(AppServices? services)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        _services = services;
        Model = new MainViewModel();
        DataContext = Model;
        _playTimer = new DispatcherTimer(DispatcherPriority.Render);
        // Runs at Render priority, and each tick advances one frame, wrapping at the end.
        _playTimer.Tick += (_, _) => StepFrame(1);

        StudyTree.SelectedItemChanged += OnTreeSelectionChanged;
        // 右クリック: 押した行を選んでから、その行についた文脈メニューを開く。
        StudyTree.PreviewMouseRightButtonDown += OnTreeRightButtonDown;
        StudyTree.ContextMenuOpening += OnTreeContextMenuOpening;
        StudyTree.KeyDown += OnTreeKeyDown;
        // _menuTarget is set in OnTreeContextMenuOpening just before this menu can be clicked.
        DeleteFromListMenu.Click += (_, _) => DeleteFromList(_menuTarget);
        DeleteCheckedMenu.Click += (_, _) => DeleteCheckedFromList();

        ImportFolderButton.Click += async (_, _) => await ImportFolderAsync();
        ImportMediaButton.Click += async (_, _) => await ImportMediaAsync();
        EmptyImportButton.Click += async (_, _) => await ImportFolderAsync();
        ManualButton.Click += (_, _) => OpenManual();
        SettingsButton.Click += (_, _) => OpenSettings();
        LicenseChip.MouseLeftButtonUp += (_, _) => OpenLicense();

        MaskButton.Click += (_, _) => EditMasksForChecked();
        ConvertButton.Click += (_, _) => StartConversion();

        // Stepping by hand stops playback first, so the timer does not move the frame as well.
        PrevFrameButton.Click += (_, _) => { StopPlayback(); StepFrame(-1); };
        NextFrameButton.Click += (_, _) => { StopPlayback(); StepFrame(1); };
        PlayButton.Click += (_, _) => TogglePlayback();

        // つまみを速く動かしている間は、軽い表示で済ませる。
        // 動かし終わって少しだけ止まったとき、その場所を本格的に表示し直す。
        _scrubSettleTimer = new DispatcherTimer { Interval = ScrubSettle };
        // Fires after the slider has paused during a drag. _scrubbing is cleared just for the
        // call, so ShowFrame draws the full frame and does not restart this timer. It is then set
        // again because the drag goes on.
        _scrubSettleTimer.Tick += (_, _) =>
        {
            _scrubSettleTimer.Stop();
            if (!_scrubbing) return;
            _scrubbing = false;
            ShowFrame(Model.FrameIndex);
            _scrubbing = true;
        };
        // つまみを引きはじめたら、その時点で止める。
        FrameSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
            new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => { StopPlayback(); _scrubbing = true; }),
            handledEventsToo: true);
        // 引き終えた位置を、本格的に表示し直す。
        FrameSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
            {
                // Both drag handlers use handledEventsToo, so they run even if the slider has
                // already handled the thumb events. At drag end the settle timer stops and the
                // frame is drawn in full once, with the flag cleared so ShowFrame does not scrub.
                _scrubSettleTimer.Stop();
                if (!_scrubbing) return;
                _scrubbing = false;
                ShowFrame(Model.FrameIndex);
            }),
            handledEventsToo: true);
        SetRangeStartButton.Click += (_, _) => MarkRange(start: true);
        SetRangeEndButton.Click += (_, _) => MarkRange(start: false);
        TimeRangeButton.Click += (_, _) => OpenTimeRange();
        // 幅が変わったら、コマ数の表示を詰めるかを決め直す。
        PlaybackRow.SizeChanged += (_, _) => UpdateFrameTextCompact();
        ClearRangeButton.Click += (_, _) =>
        {
            var s = Model.SelectedSeries;
            // Logs only when ClearRange returns true.
            if (s is not null && Model.ClearRange())
                Log($"範囲を解除 [{SeriesKey(s)}]");
        };
        PreviewReportButton.Click += (_, _) => ReportLastProblem();
        PreviewErrorCloseButton.Click += (_, _) => { Model.DismissPreviewError(); Log("プレビューの失敗表示を閉じた"); };
        Model.SortChanged += () => Log($"並べ替えを変更");
        // Handlers run in subscription order: first the log line, then the reload.
        Model.SortChanged += ReloadLibrary;
        Model.SpeedChanged += ApplyPlaybackInterval;
        Model.PropertyChanged += OnModelPropertyChanged;
        Drop += OnDrop;
        DragOver += OnDragOver;
        Loaded += (_, _) =>
        {
            // The chip colour is applied even without services. With services, RefreshLicense
            // recolours it from the real status.
            ApplyLicenseChipColor();
            if (_services is not null)
            {
                RefreshLicense();
                ReloadLibrary();
                UpdateStorageText();
            }
        };
        Closed += (_, _) => { _playTimer.Stop(); _player?.Dispose(); _player = null; };
    }

    public MainViewModel Model { get; }

    private void Log(string message) => _services?.Operations.Add(message);

    // ログに出すシリーズの印。UID をそのまま出さず、短い印にする。
    private static string SeriesKey(SeriesItemVm series)
        => Cine.Core.Diagnostics.UidHasher.Short(series.SeriesUid);

    // エラー時に開く、問題点の報告ダイアログ。
    private void ReportLastProblem()
    {
        StopPlayback();
        var last = _services?.LastProblem;
        Cine.App.Diagnostics.ProblemReporter.Show(this, _services, last?.Error, last?.Data, null, false);
    }
}
