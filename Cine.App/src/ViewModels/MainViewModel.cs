/*
 * Holds the state and the display text of the main window: the study list with its checkable
 * series, and the preview of one selected series with its frames, playback speed, time frame and
 * output ranges. It also holds the license chip, the watermark notice, the status line and the
 * import result texts. A few backing fields (selected series, frame count and index, source FPS,
 * timeline, the range dictionary) feed many read-only computed properties, so each setter
 * re-raises the properties that depend on it; RaisePlayback and RaiseRange group these lists.
 * Check marks on series are not observed here, so callers run NotifySelectionChanged after
 * changing them and RefreshStudies after replacing Studies. Static helpers build the localized
 * text from plain arguments, so they need no instance state.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Cine.Core.Dicom;
using Cine.Core.Data;
using Cine.Core.Licensing;
using Cine.Core.Video;
using Cine.App.Localization;

namespace Cine.App.ViewModels;

public sealed partial class MainViewModel : Notifier
{
    /// <summary>
    /// Counts derived from this list are computed by scanning it on every read, so changes to its
    /// contents reach the view only through RefreshStudies or NotifySelectionChanged.
    /// </summary>
    public ObservableCollection<StudyItemVm> Studies { get; } = new();

    /// <summary>
    /// Builds the sort and speed choices with localized labels; the defaults are the first sort
    /// entry (study date, descending) and the Normal speed entry.
    /// </summary>
    public MainViewModel()
    {
        SortOptions = new ObservableCollection<SortOptionVm>
        {
            new() { Value = LibraryStore.StudyListSort.StudyDateDescending, Label = Loc.S("Main_Sort_StudyDateDesc") },
            new() { Value = LibraryStore.StudyListSort.StudyDateAscending, Label = Loc.S("Main_Sort_StudyDateAsc") },
            new() { Value = LibraryStore.StudyListSort.Patient, Label = Loc.S("Main_Sort_Patient") },
            new() { Value = LibraryStore.StudyListSort.Modality, Label = Loc.S("Main_Sort_Modality") },
            new() { Value = LibraryStore.StudyListSort.BodyPart, Label = Loc.S("Main_Sort_BodyPart") },
            new() { Value = LibraryStore.StudyListSort.Imported, Label = Loc.S("Main_Sort_Imported") },
        };
        // Assigned through the field, not the property, so SortChanged does not fire while the
        // object is still being constructed.
        _selectedSort = SortOptions[0];

        SpeedOptions = new ObservableCollection<SpeedOptionVm>
        {
            new() { Kind = SpeedKind.Quarter, Label = Loc.S("Preview_Speed_Quarter") },
            new() { Kind = SpeedKind.Half, Label = Loc.S("Preview_Speed_Half") },
            new() { Kind = SpeedKind.Normal, Label = Loc.S("Preview_Speed_Normal") },
            new() { Kind = SpeedKind.Double, Label = Loc.S("Preview_Speed_Double") },
            new() { Kind = SpeedKind.Custom, Label = Loc.S("Preview_Speed_Custom") },
        };
        // Index 2 is the Normal entry, so Speed starts as PlaybackSpeed.Normal and IsCustomSpeed
        // starts false.
        _selectedSpeed = SpeedOptions[2];
    }

    public ObservableCollection<SortOptionVm> SortOptions { get; }
    public ObservableCollection<SpeedOptionVm> SpeedOptions { get; }
    /// <summary>
    /// Fires only when SelectedSort actually changes; the view model itself never reorders Studies,
    /// so a listener must do the sorting.
    /// </summary>
    public event System.Action? SortChanged;
    /// <summary>
    /// Fires when the selected speed entry or CustomFps changes; a new SourceFps or FrameCount does
    /// not fire it.
    /// </summary>
    public event System.Action? SpeedChanged;

    private SortOptionVm _selectedSort = null!;
    public SortOptionVm SelectedSort
    {
        get => _selectedSort;
        set { if (Set(ref _selectedSort, value)) SortChanged?.Invoke(); }
    }

    // 再生速度の選択はシリーズの選択を切り替えても保持する。
    private SpeedOptionVm _selectedSpeed = null!;
    public SpeedOptionVm SelectedSpeed
    {
        get => _selectedSpeed;
        set
        {
            // The custom flag and both speed texts depend on the selected kind, so they are
            // re-raised before listeners hear SpeedChanged.
            if (!Set(ref _selectedSpeed, value)) return;
            Raise(nameof(IsCustomSpeed));
            Raise(nameof(SpeedText));
            Raise(nameof(SpeedFpsText));
            SpeedChanged?.Invoke();
        }
    }

    /// <summary>
    /// Starting custom rate, also used as the fallback when a non-finite value is written.
    /// </summary>
    private double _customFps = 15;
    /// <summary>自由指定を選んだときの FPS。値は 1 .. 60 に収める。</summary>
    public double CustomFps
    {
        get => _customFps;
        set
        {
            // NaN or infinity becomes 15 before clamping; for example 0 becomes 1, 120 becomes 60
            // and 24.5 is kept.
            var clamped = Math.Clamp(double.IsFinite(value) ? value : 15, 1, 60);
            // Writing 100 while the value is already 60 clamps to 60, finds no change and raises
            // nothing.
            if (!Set(ref _customFps, clamped)) return;
            Raise(nameof(SpeedText));
            Raise(nameof(SpeedFpsText));
            SpeedChanged?.Invoke();
        }
    }

    /// <summary>
    /// False also while no speed entry is set, because the null-conditional comparison yields
    /// false.
    /// </summary>
    public bool IsCustomSpeed => _selectedSpeed?.Kind == SpeedKind.Custom;

    /// <summary>表示用の速度。自由指定のときは <see cref="CustomFps"/> で固定する。</summary>
    public PlaybackSpeed Speed => _selectedSpeed?.Kind switch
    {
        SpeedKind.Quarter => PlaybackSpeed.Quarter,
        SpeedKind.Half => PlaybackSpeed.Half,
        SpeedKind.Double => PlaybackSpeed.Double,
        SpeedKind.Custom => PlaybackSpeed.Fixed(_customFps),
        _ => PlaybackSpeed.Normal,
    };

    /// <summary>表示速度で再生したときの実効 FPS。</summary>
    public double ResolvedFps => Speed.ResolveFps(SourceFps);

    /// <summary>一覧が空かどうか。</summary>
    public bool HasStudies => Studies.Count > 0;

    /// <summary>
    /// Null means nothing is previewed; every per-series range operation is keyed on this series'
    /// SeriesUid.
    /// </summary>
    private SeriesItemVm? _selectedSeries;
    public SeriesItemVm? SelectedSeries
    {
        get => _selectedSeries;
        set
        {
            if (!Set(ref _selectedSeries, value)) return;
            // A new selection changes CanPlay, the disabled reason and the current range (which is
            // looked up by the new series' uid), so all of these are refreshed.
            Raise(nameof(HasSelection));
            RaisePlayback();
        }
    }

    public bool HasSelection => _selectedSeries is not null;

    /// <summary>選択があり、かつ複数フレームがあるときだけ再生できる。</summary>
    public bool CanPlay => _selectedSeries is not null && _frameCount > 1;

    /// <summary>再生できない理由。</summary>
    public string PlaybackDisabledReason => _selectedSeries is null
        ? Loc.S("Preview_NeedSelection")
        : _frameCount <= 1 ? Loc.S("Preview_SingleFrameNoPlay")
        : "";

    /// <summary>再生系の操作のツールチップ。無効なときは理由を返す。</summary>
    private string PlaybackTooltip(string enabledKey) =>
        CanPlay ? Loc.S(enabledKey) : PlaybackDisabledReason;

    /// <summary>
    /// These tooltips show the enabled hint only when CanPlay holds; otherwise they show the same
    /// reason text as PlaybackDisabledReason.
    /// </summary>
    public string PrevFrameTooltip => PlaybackTooltip("Preview_PrevFrame");
    public string NextFrameTooltip => PlaybackTooltip("Preview_NextFrame");
    public string SliderTooltip => PlaybackTooltip("Preview_Position");

    /// <summary>
    /// Re-raises everything that depends on the selection or the frame count, ending with the whole
    /// range group, because CurrentRange is null unless a series is selected and has more than one
    /// frame.
    /// </summary>
    private void RaisePlayback()
    {
        Raise(nameof(CanPlay));
        Raise(nameof(PlaybackDisabledReason));
        Raise(nameof(PrevFrameTooltip));
        Raise(nameof(NextFrameTooltip));
        Raise(nameof(SliderTooltip));
        Raise(nameof(PlayButtonTooltip));
        Raise(nameof(SliderMaximum));
        RaiseRange();
    }

    /// <summary>
    /// 「マスク」ボタン右の状態表示。対象は一覧でチェックを入れたシリーズ。
    /// </summary>
    public string MaskButtonHint => SelectedSeriesCount > 0
        ? Loc.F("Main_MaskHint_Ready", SelectedSeriesCount)
        : Loc.S("Main_MaskHint_None");

    /// <summary>
    /// 「変換」ボタン右の状態表示。対象は一覧でチェックを入れたシリーズ。
    /// </summary>
    public string ConvertButtonHint => SelectedSeriesCount > 0
        ? Loc.F("Main_ConvertHint_Ready", SelectedSeriesCount)
        : Loc.S("Main_ConvertHint_None");

    /// <summary>
    /// マスクを編集できるか。チェックしたシリーズが 1 つ以上あればよく、単一フレームでも使える。
    /// </summary>
    public bool CanEditMask => HasCheckedSeries;

    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Only the button text and tooltip depend on this flag; CanPlay does not, so no other
            // property is refreshed.
            if (!Set(ref _isPlaying, value)) return;
            Raise(nameof(PlayButtonText));
            Raise(nameof(PlayButtonTooltip));
        }
    }

    /// <summary>
    /// Shows the pause glyph while playing and the play glyph otherwise.
    /// </summary>
    public string PlayButtonText => _isPlaying ? "❚❚" : "▶";

    public string PlayButtonTooltip => CanPlay
        ? Loc.S(_isPlaying ? "Preview_Pause" : "Preview_Play")
        : PlaybackDisabledReason;

    private ImageSource? _previewImage;
    public ImageSource? PreviewImage
    {
        get => _previewImage;
        set => Set(ref _previewImage, value);
    }

    private int _frameIndex;
    public int FrameIndex
    {
        get => _frameIndex;
        // Not bounded against FrameCount here; MarkRangeStart and MarkRangeEnd read this index as
        // the frame to mark.
        set { if (Set(ref _frameIndex, value)) UpdateFrameText(); }
    }

    private int _frameCount;
    public int FrameCount
    {
        get => _frameCount;
        set
        {
            // FrameCount feeds the frame text, HasSourceFps (which needs more than one frame),
            // both speed texts and every playback and range property.
            if (!Set(ref _frameCount, value)) return;
            UpdateFrameText();
            Raise(nameof(HasSourceFps));
            Raise(nameof(SpeedText));
            Raise(nameof(SpeedFpsText));
            RaisePlayback();
        }
    }

    /// <summary>
    /// Last zero-based frame index: 120 frames give 119; 0 or 1 frames give 1, so the slider range
    /// never collapses to zero width.
    /// </summary>
    public int SliderMaximum => _frameCount <= 1 ? 1 : _frameCount - 1;

    /// <summary>チェックを入れたシリーズの数。</summary>
    public int SelectedSeriesCount => Studies.Sum(s => s.Series.Count(x => x.IsChecked));

    /// <summary>
    /// Each read sums the checked series across all studies; for example studies with 3 and 1
    /// checked series give 4.
    /// </summary>
    public string SelectedCountText => Loc.F("Main_SelectedCount", SelectedSeriesCount);

    public bool HasCheckedSeries => SelectedSeriesCount > 0;

    /// <summary>
    /// 変換・削除の案内文。チェックがなければ理由を、あれば件数を示す。
    /// </summary>
    public string ActionLineText => HasCheckedSeries
        ? Loc.F("Main_ActionReady", SelectedSeriesCount)
        : Loc.S("Main_ActionReasonNone");

    /// <summary>案内文が理由行（チェックなし）かどうか。</summary>
    public bool ActionLineIsReason => !HasCheckedSeries;

    /// <summary>
    /// チェックが変わったときに、チェック件数に依る状態をすべて再評価する。
    /// </summary>
    public void NotifySelectionChanged()
    {
        // Check marks are not observed by this class, so after any IsChecked change this must be
        // called to refresh every count-based text and flag.
        Raise(nameof(SelectedSeriesCount));
        Raise(nameof(SelectedCountText));
        Raise(nameof(HasCheckedSeries));
        Raise(nameof(ConvertButtonHint));
        Raise(nameof(CanEditMask));
        Raise(nameof(MaskButtonHint));
        Raise(nameof(ActionLineText));
        Raise(nameof(ActionLineIsReason));
    }

    /// <summary>
    /// 一覧でチェックを入れたすべてのシリーズ（削除の対象）。変換できないシリーズも含める。
    /// </summary>
    public List<SeriesItemVm> CheckedSeriesForDelete() =>
        Studies.SelectMany(s => s.Series).Where(x => x.IsChecked).ToList();

    /// <summary>対象シリーズを消すとシリーズがすべてなくなる Study の数。</summary>
    public int StudiesEmptiedBy(IReadOnlyCollection<SeriesItemVm> targets)
    {
        // Membership is tested with the default equality of SeriesItemVm.
        var set = new HashSet<SeriesItemVm>(targets);
        // A study counts only when it has at least one series and every one of them is a target:
        // with study A holding a1 and a2, study B holding b1 and b2, and targets a1, a2 and b1,
        // the result is 1; studies that are already empty are never counted.
        return Studies.Count(st => st.Series.Count > 0 && st.Series.All(set.Contains));
    }

    /// <summary>削除の確認文。</summary>
    public static string DeleteCheckedConfirmText(int seriesCount, int studiesEmptied) =>
        Loc.F("Main_DeleteCheckedConfirm", seriesCount)
        + (studiesEmptied > 0 ? "\n\n" + Loc.F("Main_DeleteCheckedStudiesNote", studiesEmptied) : "")
        + "\n\n" + Loc.S("Main_DeleteFilesNote");

    /// <summary>
    /// Unlike CheckedSeriesForDelete, this leaves out checked series whose CanConvert is false, so
    /// the two lists can differ in length.
    /// </summary>
    public List<SeriesItemVm> CheckedSeries() =>
        Studies.SelectMany(s => s.Series).Where(x => x.IsChecked && x.CanConvert).ToList();

    /// <summary>
    /// The three license display fields are normally written together by ApplyLicense.
    /// </summary>
    private string _licenseText = "";
    public string LicenseText { get => _licenseText; set => Set(ref _licenseText, value); }

    private bool _licenseWarn;
    public bool LicenseWarn { get => _licenseWarn; set => Set(ref _licenseWarn, value); }

    private string _licenseAction = "";
    public string LicenseAction { get => _licenseAction; set => Set(ref _licenseAction, value); }

    /// <summary>
    /// 状態チップを押したときの操作の文言。試用中と期限切れはライセンスコードの入力、それ以外は開く。
    /// </summary>
    public static string LicenseActionFor(LicenseState state) =>
        state is LicenseState.NoLicense or LicenseState.Expired
            ? Loc.S("License_ChipEnterCode")
            : Loc.S("License_ChipOpen");

    /// <summary>
    /// The notice is shown until ApplyLicense sets it from the status' NeedsWatermark.
    /// </summary>
    private bool _showWatermarkNotice = true;
    public bool ShowWatermarkNotice { get => _showWatermarkNotice; set => Set(ref _showWatermarkNotice, value); }

    /// <summary>
    /// Starts with the generic wording; ApplyLicense swaps in the wording for expired or
    /// clock-suspect states.
    /// </summary>
    private string _watermarkNoticeText = Loc.S("Preview_WatermarkNotice");
    public string WatermarkNoticeText { get => _watermarkNoticeText; set => Set(ref _watermarkNoticeText, value); }

    /// <summary>
    /// 印の注記の文言。ライセンス状態に合わせて言い分ける。
    /// </summary>
    public static string WatermarkNoticeFor(LicenseState state) => state switch
    {
        LicenseState.Expired => Loc.S("Preview_WatermarkNotice_Expired"),
        LicenseState.ClockSuspect => Loc.S("Preview_WatermarkNotice_Clock"),
        _ => Loc.S("Preview_WatermarkNotice"),
    };

    /// <summary>
    /// 出力時の印に関する警告文。ライセンス状態に合わせて言い分ける。
    /// </summary>
    public static string WatermarkWarnFor(LicenseState state) => state switch
    {
        LicenseState.Expired => Loc.S("Convert_WatermarkWarn_Expired"),
        LicenseState.ClockSuspect => Loc.S("Convert_WatermarkWarn_Clock"),
        _ => Loc.S("Convert_WatermarkWarn"),
    };

    /// <summary>ライセンスの状態の一行（状態チップ・ライセンス画面・設定画面で同じ文）。</summary>
    public static string LicenseTextFor(LicenseStatus status) =>
        status.State switch
        {
            LicenseState.Active => status.IsUnlimited
                ? Loc.S("License_Demo")
                : Loc.F("License_Remaining", status.RemainingDays),
            LicenseState.Expired => Loc.S("License_Expired"),
            LicenseState.ClockSuspect => Loc.S("License_ClockSuspect"),
            _ => Loc.S("License_Trial"),
        };

    /// <summary>ライセンスの状態を表示に反映する。</summary>
    public void ApplyLicense(LicenseStatus status)
    {
        LicenseText = LicenseTextFor(status);
        LicenseAction = LicenseActionFor(status.State);
        // Expired and clock-suspect states always warn, even when the status itself does not ask
        // for a warning.
        LicenseWarn = status.ShouldWarn || status.State is LicenseState.Expired or LicenseState.ClockSuspect;
        ShowWatermarkNotice = status.NeedsWatermark;
        WatermarkNoticeText = WatermarkNoticeFor(status.State);
    }

    /// <summary>一覧を入れ替えたあとに、所有者の設定と件数に依る状態を更新する。</summary>
    public void RefreshStudies()
    {
        // Each study gets this view model as Owner, then HasStudies and the check-count state are
        // refreshed because the list may have a new size and new check marks.
        foreach (var study in Studies) study.Owner = this;
        Raise(nameof(HasStudies));
        NotifySelectionChanged();
    }

    // ==== 経過時間の枠 ====

    /// <summary>
    /// 経過時間の枠。枠がなければ null。
    /// </summary>
    private ElapsedTimeline? _timeline;
    public ElapsedTimeline? Timeline
    {
        get => _timeline;
        set
        {
            // The test is by reference, so a new timeline object with the same content still
            // refreshes the frame text and range texts.
            if (ReferenceEquals(_timeline, value)) return;
            _timeline = value;
            Raise(nameof(Timeline));
            Raise(nameof(ShowTimeRangeButton));
            UpdateFrameText();
            RaiseRange();
        }
    }

    /// <summary>経過時間で範囲指定をする入口。枠のない動画（<see cref="Timeline"/> が null）には出さない。</summary>
    public bool ShowTimeRangeButton => _timeline is not null;

    /// <summary>
    /// 経過時間の指定はフレームに解決するので、再生系と同じ条件で有効にする。
    /// </summary>
    public bool CanSetRangeByTime => CanPlay && _timeline is not null;

    /// <summary>
    /// Uses the same enabled and disabled rule as the other playback tooltips, although the button
    /// also needs a timeline.
    /// </summary>
    public string TimeRangeTooltip => PlaybackTooltip("Preview_TimeRangeHint");

    /// <summary>範囲を確定する。経過時間で指定できないときは何もしない。</summary>
    public FrameRange? SetRange(FrameRange range)
    {
        // Returns null and stores nothing when there is no selection, only one frame, or no
        // timeline.
        if (!CanSetRangeByTime) return null;
        // The range is fitted to the current frame count before storing, and that fitted value is
        // returned so the caller sees what was kept.
        var clamped = range.ClampTo(_frameCount);
        // The null-forgiving access holds because CanSetRangeByTime implies CanPlay, which
        // requires a selected series.
        _ranges[_selectedSeries!.SeriesUid] = clamped;
        RaiseRange();
        return clamped;
    }

    public string SetRangeStartTooltip => PlaybackTooltip("Preview_SetRangeStartHint");
    public string SetRangeEndTooltip => PlaybackTooltip("Preview_SetRangeEndHint");

    /// <summary>
    /// Three cases: playback unavailable gives the reason, no stored range gives the "nothing to
    /// clear" hint, otherwise the clear hint.
    /// </summary>
    public string ClearRangeTooltip => CanPlay ? (HasRange ? Loc.S("Preview_ClearRangeHint") : Loc.S("Preview_ClearRangeNone")) : PlaybackDisabledReason;

    // ==== 出力するフレーム範囲 ====

    /// <summary>
    /// 出力するフレーム範囲の指定。シリーズごとに保持し、保存はしない。
    /// </summary>
    private readonly Dictionary<string, FrameRange> _ranges = new(StringComparer.Ordinal);

    /// <summary>参照中シリーズの範囲をフレーム数に収めたもの。指定なしなら null。</summary>
    public FrameRange? CurrentRange =>
        _selectedSeries is not null && _frameCount > 1 && _ranges.TryGetValue(_selectedSeries.SeriesUid, out var r)
            ? r.ClampTo(_frameCount)
            : null;

    /// <summary>参照中シリーズに範囲が指定してあるか。</summary>
    public bool HasRange => CurrentRange is not null;

    /// <summary>
    /// Clearing is offered only when playback is possible and the selected series has a range that
    /// fits its frames.
    /// </summary>
    public bool CanClearRange => CanPlay && HasRange;

    /// <summary>範囲の始点。指定がなければ 0。</summary>
    public int RangeSelectionStart => CurrentRange?.Start ?? 0;

    /// <summary>
    /// With no range both start and end read 0, so the slider selection collapses to 0..0.
    /// </summary>
    public int RangeSelectionEnd => CurrentRange?.End ?? 0;

    /// <summary>表示用の範囲。枠がある動画は経過時間で示し、ない動画はフレーム番号（1 オリジン）で示す。</summary>
    public string RangeText =>
        CurrentRange is not { } r ? Loc.S("Preview_RangeNone") :
        _timeline is { } t ? t.RangeText(r)
        : Loc.F("Preview_RangeText", r.Start + 1, r.End + 1, r.Count);

    /// <summary>範囲の詳しい表示。枠がある動画ではフレーム番号の行を添える。</summary>
    public string RangeDetail =>
        $"{RangeText}{(_timeline is null || CurrentRange is not { } r ? "" : "\n" + Loc.F("Preview_RangeFramesLine", r.Start + 1, r.End + 1, r.Count))}"
        + "\n" + Loc.S("Preview_RangeDetail");

    /// <summary>現在のフレームから範囲の始点を打つ。</summary>
    public FrameRange? MarkRangeStart()
    {
        // CanPlay guarantees a selected series and at least two frames before a marker is placed.
        if (!CanPlay) return null;
        // The existing fitted range (or null) is combined with the current frame index to build
        // the new range.
        var range = FrameRange.WithStart(CurrentRange, _frameIndex, _frameCount);
        _ranges[_selectedSeries!.SeriesUid] = range;
        RaiseRange();
        return range;
    }

    /// <summary>現在のフレームから範囲の終点を打つ。</summary>
    public FrameRange? MarkRangeEnd()
    {
        // Same guard as MarkRangeStart; the end is built from the current frame and the existing
        // range in the same way.
        if (!CanPlay) return null;
        var range = FrameRange.WithEnd(CurrentRange, _frameIndex, _frameCount);
        _ranges[_selectedSeries!.SeriesUid] = range;
        RaiseRange();
        return range;
    }

    /// <summary>範囲を解除する。</summary>
    public bool ClearRange()
    {
        // Returns false, without notifying, when nothing is selected or the selected series has no
        // stored range.
        if (_selectedSeries is null) return false;
        if (!_ranges.Remove(_selectedSeries.SeriesUid)) return false;
        RaiseRange();
        return true;
    }

    /// <summary>
    /// 指定してある範囲をシリーズ単位で参照する。<c>frameCount &lt;= 0</c> のときはフレーム数に収めない。
    /// </summary>
    public FrameRange? RangeFor(string seriesUid, int frameCount) =>
        _ranges.TryGetValue(seriesUid, out var r)
            ? frameCount > 0 ? r.ClampTo(frameCount) : r
            : null;

    /// <summary>
    /// 指定したシリーズの範囲を忘れる。
    /// </summary>
    public void ForgetRanges(IEnumerable<string> seriesUids)
    {
        // Tracks whether any uid was removed so that one notification batch is raised at most
        // once.
        var removed = false;
        // The non-short-circuit |= makes every uid be removed, even after an earlier removal has
        // already set the flag.
        foreach (var uid in seriesUids) removed |= _ranges.Remove(uid);
        if (removed) RaiseRange();
    }

    /// <summary>指定してある範囲をすべて消す。</summary>
    public void ForgetAllRanges()
    {
        // An already empty dictionary needs no change notifications.
        if (_ranges.Count == 0) return;
        _ranges.Clear();
        RaiseRange();
    }

    /// <summary>
    /// Lists every property computed from the stored range of the selected series, from CanPlay or
    /// from the timeline; a new property of that kind must be added here or the view will not
    /// update.
    /// </summary>
    private void RaiseRange()
    {
        Raise(nameof(CurrentRange));
        Raise(nameof(HasRange));
        Raise(nameof(CanClearRange));
        Raise(nameof(RangeSelectionStart));
        Raise(nameof(RangeSelectionEnd));
        Raise(nameof(RangeText));
        Raise(nameof(RangeDetail));
        Raise(nameof(SetRangeStartTooltip));
        Raise(nameof(SetRangeEndTooltip));
        Raise(nameof(ClearRangeTooltip));
        Raise(nameof(CanSetRangeByTime));
        Raise(nameof(TimeRangeTooltip));
        Raise(nameof(RangeStatusText));
        Raise(nameof(RangeStatusIsReason));
        Raise(nameof(ShowRangeVolatile));
    }

    /// <summary>範囲の状態の文言。再生できないときは理由を示す。</summary>
    public string RangeStatusText => CanPlay
        ? CurrentRange is null ? Loc.S("Preview_RangeAll") : Loc.F("Preview_RangeStatus", RangeText)
        : Loc.F("Preview_DisabledMark", PlaybackDisabledReason);

    /// <summary>状態の文言が理由行かどうか。</summary>
    public bool RangeStatusIsReason => !CanPlay;

    /// <summary>範囲が保存されないことの注記。範囲があるときだけ見せる。</summary>
    public bool ShowRangeVolatile => HasRange;

    // ==== 再生速度 ====

    /// <summary>現在の動画のフレームレート（無ければ 0）。</summary>
    private double _sourceFps;
    public double SourceFps
    {
        get => _sourceFps;
        set
        {
            // Zero means the rate is unknown; HasSourceFps and both speed texts depend on it.
            if (!Set(ref _sourceFps, value)) return;
            Raise(nameof(HasSourceFps));
            Raise(nameof(SpeedText));
            Raise(nameof(SpeedFpsText));
        }
    }

    /// <summary>フレームレートが取れて、かつ複数フレームがあるとき。</summary>
    public bool HasSourceFps => _sourceFps > 0 && _frameCount > 1;

    /// <summary>再生速度の表示文。フレームレートが取れていれば実効 FPS を添える。</summary>
    public string SpeedText => HasSourceFps
        ? Loc.F("Preview_SpeedWithFps", _selectedSpeed?.Label ?? "", $"{ResolvedFps:0.#}")
        : Loc.F("Preview_SpeedNoSource", _selectedSpeed?.Label ?? "");

    /// <summary>変換するシリーズ群の速度の表示文。実効 FPS が揃わなければ最小と最大を示す。</summary>
    public static string DescribeConvertSpeed(string label, PlaybackSpeed speed, IEnumerable<double> sourceFps)
    {
        // Rates of zero or below are dropped, the rest are resolved for the speed, sorted as
        // numbers, formatted to one decimal and deduplicated on the text, so resolved 12.5, 12.54
        // and 25 become "12.5" and "25".
        var rates = sourceFps.Where(f => f > 0).Select(f => speed.ResolveFps(f)).OrderBy(f => f)
            .Select(f => f.ToString("0.#")).Distinct().ToList();
        // No usable source rate gives the "no source" wording; a single distinct rate shows it;
        // several show the lowest and highest, which are first and last after the sort.
        if (rates.Count == 0) return Loc.F("Preview_SpeedNoSource", label);
        if (rates.Count == 1) return Loc.F("Preview_SpeedWithFps", label, rates[0]);
        return Loc.F("Convert_SpeedPerSeries", label, rates[0], rates[rates.Count - 1]);
    }

    /// <summary>変換するシリーズ群の実効 FPS の表示文。自由指定では出さない。</summary>
    public static string DescribeConvertFps(bool isCustom, PlaybackSpeed speed, IEnumerable<double> sourceFps)
    {
        // The custom speed gives an empty text whatever the source rates are.
        if (isCustom) return "";
        // Same filtering, sorting and one-decimal deduplication as DescribeConvertSpeed.
        var rates = sourceFps.Where(f => f > 0).Select(f => speed.ResolveFps(f)).OrderBy(f => f)
            .Select(f => f.ToString("0.#")).Distinct().ToList();
        if (rates.Count == 0) return Loc.S("Preview_FpsUnknown");
        if (rates.Count == 1) return Loc.F("Preview_FpsOnly", rates[0]);
        return Loc.F("Convert_FpsPerSeries", rates[0], rates[rates.Count - 1]);
    }

    /// <summary>
    /// Binds the static helper to the current custom flag and speed.
    /// </summary>
    public string ConvertFpsText(IEnumerable<double> sourceFps) =>
        DescribeConvertFps(IsCustomSpeed, Speed, sourceFps);

    /// <summary>
    /// An empty label is used while no speed entry is selected.
    /// </summary>
    public string ConvertSpeedText(IEnumerable<double> sourceFps) =>
        DescribeConvertSpeed(_selectedSpeed?.Label ?? "", Speed, sourceFps);

    /// <summary>実効 FPS の表示文。自由指定では出さない。</summary>
    public string SpeedFpsText => IsCustomSpeed
        ? ""
        : (HasSourceFps
            ? Loc.F("Preview_FpsOnly", $"{ResolvedFps:0.#}")
            : Loc.S("Preview_FpsUnknown"));

    // ==== フレーム位置の表示 ====

    /// <summary>現在のフレーム位置の表示文。</summary>
    public string FrameText
    {
        get => _frameText;
        // The private setter lets only UpdateFrameText write the text; a change also refreshes the
        // detail line.
        private set { if (Set(ref _frameText, value)) Raise(nameof(FrameTextDetail)); }
    }
    private string _frameText = "";

    /// <summary>経過時間の短い表記にするか。</summary>
    public bool FrameTextCompact
    {
        get => _frameTextCompact;
        // Switching between the short and long time wording rebuilds the frame text at once.
        set { if (Set(ref _frameTextCompact, value)) UpdateFrameText(); }
    }
    private bool _frameTextCompact;

    /// <summary>フレーム位置の詳しい表示文。枠がなければ <see cref="FrameText"/> と同じ。</summary>
    public string FrameTextDetail =>
        FrameCount > 0
            ? (_timeline is not null && FrameCount == _timeline.FrameCount
                ? Loc.F("Preview_TimeOfDetail", _timeline.TimeAt(FrameIndex), _timeline.LengthText, FrameIndex + 1, FrameCount)
                : _frameText)
            : "";

    /// <summary>経過時間によるフレーム位置の表示文。枠がなければ空。</summary>
    public string TimeFrameText(bool compact)
    {
        // Returns an empty text when there is no timeline or no frames; unlike UpdateFrameText, it
        // does not compare the timeline's frame count.
        if (_timeline is not { } t || FrameCount <= 0) return "";
        return compact
            ? Loc.F("Preview_TimeOfCompact", t.TimeAt(FrameIndex), t.LengthText)
            : Loc.F("Preview_TimeOf", t.TimeAt(FrameIndex), t.LengthText, FrameIndex + 1, FrameCount);
    }

    private void UpdateFrameText()
    {
        // Time wording is used only when the timeline has as many frames as the preview; otherwise
        // the text is a 1-based frame number, so index 0 of 50 frames reads as frame 1 of 50.
        FrameText = FrameCount > 0
            ? (_timeline is { } t && FrameCount == t.FrameCount
                ? TimeFrameText(_frameTextCompact)
                : Loc.F("Preview_FrameOf", FrameIndex + 1, FrameCount))
            : "";
        // Raised separately because FrameTextDetail also depends on the timeline and the index,
        // even when FrameText itself is unchanged.
        Raise(nameof(FrameTextDetail));
    }

    /// <summary>保存先の空きの表示文。</summary>
    public string StorageText
    {
        get => _storageText;
        set => Set(ref _storageText, value);
    }
    private string _storageText = "";

    /// <summary>状態行の文。</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // Writing a message always drops the old detail, so the tooltip falls back to the
            // message itself.
            _statusDetail = null;
            if (Set(ref _statusMessage, value)) Raise(nameof(HasStatusMessage));
            // Raised even when the message is unchanged, because the detail may just have been
            // cleared.
            Raise(nameof(StatusToolTip));
        }
    }
    private string _statusMessage = "";

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>状態行の詳しい文（ツールチップ）。なければ状態行の文そのもの。</summary>
    private string? _statusDetail;
    public string StatusToolTip => _statusDetail ?? _statusMessage;

    /// <summary>状態行に短い文を、ツールチップに詳しい文を書く。</summary>
    public void SetStatus(string shortText, string detail)
    {
        // The order matters: the StatusMessage setter clears the detail, so the detail must be
        // stored afterwards.
        StatusMessage = shortText;
        // An empty detail, or one equal to the short text, is stored as null so that the tooltip
        // shows the short text.
        _statusDetail = string.IsNullOrEmpty(detail) || detail == shortText ? null : detail;
        Raise(nameof(StatusToolTip));
    }

    /// <summary>
    /// 取り込みの結果文を短い文と詳しい文の組で作る。
    /// </summary>
    public static (string Short, string Full) BuildImportMessage(
        int newStudies, int newSeries, int newInstances, int updatedInstances, int copiedFiles, int alreadyRegistered,
        IReadOnlyDictionary<string, int> unsupportedByFormat, bool fromRemovable = false, int videosAlongside = 0)
    {
        // The short "nothing new" wording depends only on the three new counts; updates, copies
        // and skips still add their notes after it.
        var shortMessage = (newStudies == 0 && newSeries == 0 && newInstances == 0)
            ? Loc.S("Import_ResultShortNone")
            : Loc.F("Import_ResultShort", newStudies, newSeries, newInstances);
        var fullMessage = Loc.F("Import_Result", newStudies, newSeries, newInstances);
        var notes = new List<string>();
        // Each of the following conditions adds a short note and appends its longer sentence to
        // the full message.
        if (fromRemovable)
        {
            notes.Add(Loc.S("Import_RemovableShort"));
            fullMessage += "　" + Loc.S("Import_Removable");
        }
        if (videosAlongside > 0)
        {
            notes.Add(Loc.F("Import_VideosSkippedShort", videosAlongside));
            fullMessage += "　" + Loc.F("Import_VideosSkipped", videosAlongside);
        }
        if (updatedInstances > 0)
        {
            notes.Add(Loc.F("Import_ResultUpdatedShort", updatedInstances));
            fullMessage += Loc.F("Import_ResultUpdated", updatedInstances);
        }
        if (copiedFiles > 0)
        {
            notes.Add(Loc.F("Import_MediaCopiedShort", copiedFiles));
            fullMessage += "　" + Loc.F("Import_MediaCopied", copiedFiles);
        }
        if (alreadyRegistered > 0)
        {
            notes.Add(Loc.F("Import_SkippedRegisteredShort", alreadyRegistered));
            fullMessage += "　" + Loc.F("Import_SkippedRegistered", alreadyRegistered);
        }
        if (unsupportedByFormat is { Count: > 0 })
        {
            // The formats are summed and named in the dictionary's enumeration order; for example
            // A with 2 files and B with 1 give 3 and "A / B".
            var unsupported = unsupportedByFormat.Values.Sum();
            var formats = string.Join(" / ", unsupportedByFormat.Keys);
            notes.Add(Loc.F("Import_UnsupportedShort", unsupported));
            fullMessage += "　" + Loc.F("Import_Unsupported", unsupported, formats);
        }
        // The short notes are joined with the localized separator and added to the short message
        // in a single formatted block.
        if (notes.Count > 0)
            shortMessage += Loc.F("Import_NotesShort", string.Join(Loc.S("Import_NotesSeparator"), notes));
        return (shortMessage, fullMessage);
    }

    /// <summary>動画・画像フォルダーの取り込みの結果文を短い文と詳しい文の組で作る。</summary>
    public static (string Short, string Full) BuildGenericImportMessage(
        int videos, int imageFolders, int images, int alreadyRegistered, bool fromRemovable)
    {
        // With no new videos and no new image folders, only the already-registered count is
        // reported, and the removable-media note is left out.
        if (videos == 0 && imageFolders == 0)
        {
            return (Loc.F("GenericImport_AllRegisteredShort", alreadyRegistered),
                Loc.F("GenericImport_AllRegistered", alreadyRegistered));
        }
        var shortParts = new List<string>();
        var fullParts = new List<string>();
        if (videos > 0)
        {
            shortParts.Add(Loc.F("GenericImport_Videos", videos));
            fullParts.Add(Loc.F("GenericImport_Videos", videos));
        }
        if (imageFolders > 0)
        {
            shortParts.Add(Loc.F("GenericImport_ImagesShort", imageFolders));
            // The short text counts only image folders; the full text also gives the number of
            // images.
            fullParts.Add(Loc.F("GenericImport_Images", imageFolders, images));
        }
        // The parts are joined with "・" in the order videos, then images.
        var shortMessage = Loc.F("GenericImport_ResultShort", string.Join("・", shortParts));
        var fullMessage = Loc.F("GenericImport_Result", string.Join("・", fullParts));
        var notes = new List<string>();
        if (fromRemovable)
        {
            notes.Add(Loc.S("Import_RemovableShort"));
            fullMessage += "　" + Loc.S("Import_Removable");
        }
        if (alreadyRegistered > 0)
        {
            notes.Add(Loc.F("GenericImport_SkippedShort", alreadyRegistered));
            fullMessage += "　" + Loc.F("GenericImport_Skipped", alreadyRegistered);
        }
        if (notes.Count > 0)
            shortMessage += Loc.F("Import_NotesShort", string.Join(Loc.S("Import_NotesSeparator"), notes));
        return (shortMessage, fullMessage);
    }

    /// <summary>
    /// プレビューの失敗を示す文。書くと元データ不在の印は外れる。
    /// </summary>
    public string PreviewError
    {
        get => _previewError;
        set
        {
            // Any write clears the source-missing flag, so ShowOpenFailure must set the flag after
            // assigning its text.
            _previewSourceMissing = false;
            if (Set(ref _previewError, value))
            {
                Raise(nameof(HasPreviewError));
            }
            // Raised on every write because the flag reset above can change reportability even
            // when the text is unchanged.
            Raise(nameof(CanReportPreviewError));
        }
    }
    private string _previewError = "";

    public bool HasPreviewError => !string.IsNullOrEmpty(_previewError);

    /// <summary>元データが見つからないことによる失敗かどうか。</summary>
    private bool _previewSourceMissing;

    /// <summary>失敗を報告できるか。元データが見つからないだけのときは報告しない。</summary>
    public bool CanReportPreviewError => HasPreviewError && !_previewSourceMissing;

    /// <summary>失敗の表示を消す。</summary>
    public void DismissPreviewError()
    {
        // Clearing the text also clears the source-missing flag through the setter.
        PreviewError = "";
    }

    /// <summary>プレビューを開けなかったことを表示する。</summary>
    /// <returns>元データが見つからなかったとき true。</returns>
    public bool ShowOpenFailure(Exception error)
    {
        // For any other error the exception message is shown and the failure stays reportable.
        if (!SourceFileErrors.IsMissingFile(error))
        {
            PreviewError = Loc.F("Preview_OpenFailed", error.Message);
            return false;
        }
        // A missing source also removes the old image, so no stale frame stays on screen.
        PreviewImage = null;
        PreviewError = Loc.S("Preview_SourceMissing");
        _previewSourceMissing = true;
        // Raised again because the PreviewError setter raised it while the flag was still false.
        Raise(nameof(CanReportPreviewError));
        return true;
    }

    // ==== グレースケールの注記 ====

    /// <summary>グレースケールに関する注記。</summary>
    public string GrayscaleNotice
    {
        get => _grayscaleNotice;
        // The presence flag depends only on this short text, not on GrayscaleDetail.
        set { if (Set(ref _grayscaleNotice, value)) Raise(nameof(HasGrayscaleNotice)); }
    }
    private string _grayscaleNotice = "";

    /// <summary>グレースケールに関する注記の詳しい文。</summary>
    public string GrayscaleDetail
    {
        get => _grayscaleDetail;
        set => Set(ref _grayscaleDetail, value);
    }
    private string _grayscaleDetail = "";

    /// <summary>
    /// Empty text means no grayscale notice is shown.
    /// </summary>
    public bool HasGrayscaleNotice => !string.IsNullOrEmpty(_grayscaleNotice);
}
