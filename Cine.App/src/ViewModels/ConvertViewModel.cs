/*
 * Holds the state of the video and still export dialog and derives every displayed flag, text and
 * the start permission from a small set of private fields. Setters store a value through Set and,
 * when it reports a change, Raise the names of each derived property that reads that value. The
 * helper groups RaiseKind, RaiseStillCount, RaiseJoin, RaiseRangeTime and RaiseSettingsFold bundle
 * those notifications so related switches refresh together. The export kind, series count, join
 * mode and frame range feed CanStart, SettingsSummary and the file-name sample, which
 * UpdateFileNameSample rebuilds through VideoExporter and StillExporter. Outside state arrives
 * through plain setters and the Set..., Use... and Apply... methods, and the completion area is
 * filled through ShowDone, ShowDoneFiles and IsDone.
 */
using Cine.Core.Video;
using System.IO;

namespace Cine.App.ViewModels {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using System.Collections.ObjectModel;
    using Cine.App.Localization;

    /// <summary>動画書き出しダイアログの表示データ。</summary>
    public sealed class ConvertViewModel : Notifier {
        /// <summary>
        /// Maximum number of paths ShowDoneFiles lists by name; with 5 paths, 3 are listed and one
        /// extra line reports the remaining 2.
        /// </summary>
        private const int LimitDone = 3;

        /// <summary>
        /// The MP4 and GIF flags are stored separately; Format and the file-name sample look only
        /// at _isGif, choosing MP4 whenever it is false.
        /// </summary>
        private bool _isMp4 = true;
        private bool _isGif;
        private bool _isStill;
        /// <summary>
        /// As with the video pair, Format looks only at _isJpeg and falls back to PNG whenever it
        /// is false.
        /// </summary>
        private bool _isPng = true;
        private bool _isJpeg;
        /// <summary>
        /// Total number of still images to write, compared with StillExporter.MaxFiles and
        /// StillExporter.ConfirmAbove.
        /// </summary>
        private int _stillTotal;
        /// <summary>
        /// False while SetVideoBlocked holds a reason; the IsStill setter then refuses to leave
        /// still mode.
        /// </summary>
        private bool _canChooseVideo = true;
        private string _videoBlockedText = "";
        /// <summary>
        /// When true, anonymization is pinned to the full option and the choice is hidden.
        /// </summary>
        private bool _allGeneric;
        private string _sizeMixText = "";
        /// <summary>
        /// A crop width of 0 means no crop is known, which hides CropSizeText and drops the crop
        /// part of ResolutionLabel.
        /// </summary>
        private int _cropWidth;
        private int _cropHeight;
        /// <summary>
        /// Receives the 1-based start and end frames and returns the time text; a null or empty
        /// result hides the range-time line.
        /// </summary>
        private Func<int, int, string> _rangeTimeFormatter;
        public SideBySideViewModel Side { get; } = new();
        private string _outputFolder = "";
        private bool _isAllFrames = true;
        /// <summary>
        /// Both range ends are 1-based; SetFrame keeps each one between 1 and _totalFrames when the
        /// total is known.
        /// </summary>
        private int _startFrame = 1;
        private int _endFrame = 1;
        /// <summary>
        /// A value of 0 means the frame count is unknown, so SetFrame applies no upper limit.
        /// </summary>
        private int _totalFrames;
        private bool _showWatermarkWarn = true;
        private string _watermarkWarnText = Loc.S("Convert_WatermarkWarn");
        private bool _isRunning;
        private string _progressText = "";
        private double _progressValue;
        private string _fileNameSample = "";
        private string _speedText = "";
        private int _seriesCount;
        /// <summary>
        /// Number of series that carry their own frame range when several series are exported; 0
        /// means every series uses all frames.
        /// </summary>
        private int _rangedSeriesCount;
        private string _doneText = "";
        private string _doneHeading = "";
        private string _doneFiles = "";
        private bool _doneIsFailure;
        private bool _isDone;
        /// <summary>完了画面で設定を開いているか</summary><remarks>完了して設定を畳んだあと、利用者が「設定を変える」で開く。完了の状態が変わったら畳み直す。</remarks>
        private bool _settingsOpenedAfterDone;
        private bool _hasFailure;
        /// <summary>
        /// These actual-name parts are used by UpdateFileNameSample only after UseActualFileName
        /// sets _hasActualName.
        /// </summary>
        private string _actualPatientId;
        private string _actualStudyDate;
        private int? _actualSeriesNumber;
        private bool _hasActualName;
        private SizeOptionVm _selectedSize;
        /// <summary>
        /// Always kept at 0 or above by the EstimatedSeconds setter; 0 hides every size estimate.
        /// </summary>
        private double _estimatedSeconds;
        private JpegQualityOptionVm _selectedJpegQuality;
        private string _speedFpsText = "";
        /// <summary>
        /// Holds the localized option text itself, so KeepPatientId and ShowAnonNotice compare it
        /// against Loc.S strings.
        /// </summary>
        private string _selectedAnonymize ="";

        /// <summary>
        /// Builds the option lists and selects the first entry of each. Many getters dereference
        /// _selectedSize, so it is assigned right after SizeOptions is filled.
        /// </summary>
        public ConvertViewModel() {
            SizeOptions = new ObservableCollection<SizeOptionVm>{
                new() { Tier = VideoSizeTier.HighQuality, Label = Loc.S("Convert_SizeHigh"), ShortLabel = Loc.S("Convert_SizeHighShort") },
                new() { Tier = VideoSizeTier.Standard, Label = Loc.S("Convert_SizeStandard"), ShortLabel = Loc.S("Convert_SizeStandardShort") },
                new() { Tier = VideoSizeTier.Light, Label = Loc.S("Convert_SizeLight"), ShortLabel = Loc.S("Convert_SizeLightShort") },
                new() { Tier = VideoSizeTier.Lightest, Label = Loc.S("Convert_SizeLightest"), ShortLabel = Loc.S("Convert_SizeLightestShort") },
            };
            // Set directly rather than through SelectedSize, and the setter rejects null, so
            // _selectedSize is never null afterwards.
            _selectedSize = SizeOptions[0];
            JpegQualityOptions = new ObservableCollection<JpegQualityOptionVm>{
                new() { Value = StillExporter.JpegQualityHigh, Label = Loc.S("Convert_JpegHigh") },
                new() { Value = StillExporter.JpegQualityNormal, Label = Loc.S("Convert_JpegNormal") },
            };
            _selectedJpegQuality = JpegQualityOptions[0];
            AnonymizeOptions = new ObservableCollection<string>{
                Loc.S("Convert_AnonFull"), Loc.S("Convert_AnonKeepId")
            };
            // Goes through the property, so a change from the initial empty text reruns
            // UpdateFileNameSample and raises ShowAnonNotice.
            SelectedAnonymize = AnonymizeOptions[0];
            // Builds the sample once more regardless of whether the anonymize setter reported a
            // change.
            UpdateFileNameSample();
        }

        /// <summary>出力サイズの案（高画質・標準・軽量・最大限軽量）</summary>
        public ObservableCollection<SizeOptionVm> SizeOptions { get; }

        /// <summary>匿名化の選択肢。</summary>
        public ObservableCollection<string> AnonymizeOptions { get; }

        /// <summary>選んでいる案</summary>
        public SizeOptionVm SelectedSize {
            get => _selectedSize;
            set {
                // A null value is ignored, which keeps _selectedSize usable by the getters that
                // dereference it without checks.
                if (value == null || !Set(ref _selectedSize, value)) {
                    return;
                }
                // Every property raised here is derived from the selected tier's width, quality or
                // labels.
                Raise(nameof(TargetWidth));
                Raise(nameof(Quality));
                Raise(nameof(CropSizeText));
                Raise(nameof(HasCropSizeText));
                Raise(nameof(ShowLightestWarn));
                Raise(nameof(SettingsSummary));
            }
        }

        public VideoSizeTier SizeTier => _selectedSize.Tier;

        /// <summary>書き出す秒数の見込み（見込みのサイズを出す）</summary>
        public double EstimatedSeconds {
            get => _estimatedSeconds;
            set {
                // Negative values, zero, NaN and infinity all become 0; for example, -5 or NaN is
                // stored as 0, which hides the estimates.
                double v = value > 0 && !double.IsInfinity(value) ? value : 0;
                if (!Set(ref _estimatedSeconds, v)) {
                    return;
                }
                RefreshSizeEstimates();
            }
        }

        /// <summary>各案に「およそ N MB」を添える。動画の MP4 だけが見積もり対象</summary>
        private void RefreshSizeEstimates() {
            // Estimates appear only for MP4 video with a positive duration; in every other case
            // each option's text is cleared to empty.
            bool show = !_isStill && !_isGif && _estimatedSeconds > 0;
            foreach (var opt in SizeOptions) {
                opt.EstimateText = show
                    ? Loc.F("Convert_SizeEstimate",
                        VideoSizeTiers.FormatMegabytes(VideoSizeTiers.EstimateMp4Bytes(opt.Tier, _estimatedSeconds)))
                    : "";
            }
            Raise(nameof(SizeNoteText));
        }

        /// <summary>
        /// The note depends only on the GIF flag, so it still shows the MP4 text while still mode
        /// is selected.
        /// </summary>
        public string SizeNoteText => Loc.S(_isGif ? "Convert_SizeNoteGif" : "Convert_SizeNoteMp4");

        /// <summary>
        /// The warning appears only in video mode, for the lightest tier.
        /// </summary>
        public bool ShowLightestWarn => !_isStill && _selectedSize.Tier == VideoSizeTier.Lightest;

        /// <summary>静止画JPEGの画質の選択肢</summary>
        public ObservableCollection<JpegQualityOptionVm> JpegQualityOptions { get; }

        /// <summary>選んでいる静止画JPEGの画質</summary>
        public JpegQualityOptionVm SelectedJpegQuality {
            get => _selectedJpegQuality;
            set => Set(ref _selectedJpegQuality, value);
        }

        /// <summary>
        /// Falls back to the high JPEG quality when no option is selected.
        /// </summary>
        public int JpegQuality => _selectedJpegQuality?.Value ?? StillExporter.JpegQualityHigh;

        // 種類は [動画 / 静止画] の相互排他で選ぶ。
        public bool IsVideo {
            // Setting false does nothing here; setting true asks IsStill to turn off, which the
            // IsStill setter may refuse.
            get => !_isStill;
            set { if (value) { IsStill = false; } }
        }

        public bool IsStill {
            get => _isStill;
            set {
                // 動画を選べないあいだは、利用者が [動画] を選びに来ても静止画に戻すだけで、
                // どちらも ON にさせない（相互排他を壊さない）。
                if (!value && !_canChooseVideo) {
                    Raise(nameof(IsStill));
                    Raise(nameof(IsVideo));
                    return;
                }
                // An unchanged value raises nothing further.
                if (!Set(ref _isStill, value)) {
                    return;
                }
                Raise(nameof(IsVideo));
                RaiseKind();
            }
        }

        /// <summary>
        /// Each setter stores only its own flag and leaves the other one unchanged. RaiseKind
        /// reaches the file-name sample through RaiseJoin.
        /// </summary>
        public bool IsPng { get => _isPng; set { if (Set(ref _isPng, value)) RaiseKind(); } }
        public bool IsJpeg { get => _isJpeg; set { if (Set(ref _isJpeg, value)) RaiseKind(); } }

        public string KindNoteText => Loc.S(_isStill ? "Convert_KindStillNote" : "Convert_KindVideoNote");

        /// <summary>
        /// For example, still mode with _isJpeg gives Jpeg, video mode with _isGif gives Gif, and
        /// video mode without it gives Mp4.
        /// </summary>
        public VideoFormat Format => !_isStill ? (_isGif ? VideoFormat.Gif : VideoFormat.Mp4)
            : (_isJpeg ? VideoFormat.Jpeg : VideoFormat.Png);

        public bool ShowVideoSettings => !_isStill;
        public bool ShowStillSettings => _isStill;
        public bool ShowPngNotice => _isStill && !_isJpeg;
        public bool ShowJpegSettings => _isStill && _isJpeg;

        public bool CanChooseVideo => _canChooseVideo;
        public string VideoBlockedText => _videoBlockedText;
        /// <summary>
        /// A blocking reason given as an empty string blocks video without showing any notice.
        /// </summary>
        public bool HasVideoBlocked => !_canChooseVideo && _videoBlockedText.Length > 0;
        /// <summary>
        /// A null reason unblocks video, and any other reason blocks it. Unblocking does not switch
        /// the dialog back to video.
        /// </summary>
        public void SetVideoBlocked(string reason) {
            _canChooseVideo = reason == null;
            _videoBlockedText = reason ?? "";
            // 動画を選べなくなったら静止画に戻す。
            if (!_canChooseVideo && !_isStill) {
                // Writes the field directly, then raises the same names the IsStill setter would
                // raise.
                _isStill = true;
                Raise(nameof(IsStill));
                Raise(nameof(IsVideo));
                RaiseKind();
            }
            Raise(nameof(CanChooseVideo));
            Raise(nameof(VideoBlockedText));
            Raise(nameof(HasVideoBlocked));
        }

        /// <summary>
        /// A change raises the count texts and CanStart through RaiseStillCount.
        /// </summary>
        public int StillTotal { get => _stillTotal; set { if (Set(ref _stillTotal, value)) RaiseStillCount(); } }
        public string StillCountText => Loc.F("Convert_StillCount", SeriesCount, _stillTotal);
        /// <summary>
        /// Only applies in still mode; going above the limit makes CanStart false.
        /// </summary>
        public bool StillOverLimit => _isStill && _stillTotal > StillExporter.MaxFiles;
        public string StillOverLimitText => Loc.F("Convert_StillOverLimit", StillExporter.MaxFiles, _stillTotal);
        /// <summary>
        /// A confirmation is needed only above ConfirmAbove and while the total is still within
        /// MaxFiles.
        /// </summary>
        public bool NeedsStillConfirm => _isStill && _stillTotal > StillExporter.ConfirmAbove && !StillOverLimit;

        /// <summary>大きさの違う系列の取り合わせの警告。空文字なら表示しない。</summary>
        public string SizeMixText { get => _sizeMixText; set { if (Set(ref _sizeMixText, value)) Raise(nameof(HasSizeMix)); } }
        /// <summary>
        /// An empty string hides the warning.
        /// </summary>
        public bool HasSizeMix => _sizeMixText.Length > 0;

        /// <summary>すべて汎用の系列なら匿名化を全項目に固定し、選択肢を隠す。</summary>
        public bool AllGeneric {
            // Turning this on selects the full option through SelectedAnonymize, so the sample and
            // notice update. Turning it off leaves the current choice in place.
            get => _allGeneric;
            set {
                if (!Set(ref _allGeneric, value)) {
                    return;
                }
                if (value) {
                    SelectedAnonymize = Loc.S("Convert_AnonFull");
                }
                Raise(nameof(ShowAnonymizeChoice));
            }
        }
        public bool ShowAnonymizeChoice => !_allGeneric;

        public void SetCropSize(int width, int height) {
            // Negative sizes are stored as 0. Only the width decides whether crop text is shown,
            // so the height is displayed exactly as stored.
            _cropWidth = Math.Max(0, width); _cropHeight = Math.Max(0, height);
            Raise(nameof(CropSizeText)); Raise(nameof(HasCropSizeText)); Raise(nameof(SettingsSummary));
        }

        /// <summary>
        /// Shows the crop size only when a width is known, even if the height is 0.
        /// </summary>
        public string CropSizeText => _cropWidth > 0 ? Loc.F("Convert_CropSize", _cropWidth, _cropHeight) : "";
        /// <summary>
        /// The crop size is hidden in still mode.
        /// </summary>
        public bool HasCropSizeText => _cropWidth > 0 && !_isStill;

        /// <summary>概要用の解像度の表示。トリムした幅が出力幅を超えないなら、トリム後の幅を添える。</summary>
        public string ResolutionLabel => _cropWidth > 0 && !(TargetWidth is int w && w < _cropWidth)
            ? _selectedSize.ShortLabel + "・" + Loc.F("Convert_ResolutionCropped", _cropWidth)
            : _selectedSize.Label;

        /// <summary>区間の始まりと終わりの枚から時間の文字を作る。</summary>
        public Func<int, int, string>? RangeTimeFormatter { get => _rangeTimeFormatter; set { _rangeTimeFormatter = value; Raise(nameof(RangeTimeText)); Raise(nameof(HasRangeTimeText)); } }

        /// <summary>区間の時間の案内。全ての枚数なら1枚目〜最後の枚の時間</summary>
        public string RangeTimeText => _rangeTimeFormatter == null || !CanSpecifyRange ? ""
            : _rangeTimeFormatter(IsAllFrames ? 1 : _startFrame, IsAllFrames ? (_totalFrames > 0 ? _totalFrames : 1) : _endFrame) is var t && !string.IsNullOrEmpty(t)
            ? Loc.F("Convert_RangeTime", t) : "";

        /// <summary>
        /// Evaluates RangeTimeText, so each read calls the formatter again.
        /// </summary>
        public bool HasRangeTimeText => RangeTimeText.Length > 0;

        /// <summary>
        /// Called after any kind change. It raises every kind-dependent flag, drops size estimates
        /// for GIF or still output, refreshes the still counts, and runs RaiseJoin, because join
        /// options are available only for video; RaiseJoin also rebuilds the file-name sample.
        /// </summary>
        private void RaiseKind() {
            Raise(nameof(Format));
            Raise(nameof(KindNoteText));
            Raise(nameof(ShowVideoSettings));
            Raise(nameof(ShowStillSettings));
            Raise(nameof(ShowPngNotice));
            Raise(nameof(ShowJpegSettings));
            Raise(nameof(ShowGifNotice));
            Raise(nameof(HasCropSizeText));
            Raise(nameof(ShowSpeed));
            Raise(nameof(ShowLightestWarn));
            RefreshSizeEstimates(); // MP4 だけが見積もり対象なので、GIF/静止画へ切り替われば消す
            RaiseStillCount(); // 件数と「次へ」は種類に依存する
            RaiseJoin();
        }

        /// <summary>
        /// CanStart is included because StillOverLimit can block starting.
        /// </summary>
        private void RaiseStillCount() {
            Raise(nameof(StillCountText));
            Raise(nameof(StillOverLimit));
            Raise(nameof(StillOverLimitText));
            Raise(nameof(NeedsStillConfirm));
            Raise(nameof(CanStart));
        }

        /// <summary>
        /// Raises the range-time texts. In still mode it also rebuilds the sample, because the
        /// still file name depends on the start frame.
        /// </summary>
        private void RaiseRangeTime() {
            Raise(nameof(RangeTimeText));
            Raise(nameof(HasRangeTimeText));
            if (_isStill) {
                UpdateFileNameSample(); // 静止画のファイル名の見本は区間の始まりの枚に依存する
            }
        }

        /// <summary>出力幅。null はソースのまま。</summary>
        public int? TargetWidth => _selectedSize.Width;
        /// <summary>
        /// The quality follows the selected tier through VideoSizeTiers.QualityOf.
        /// </summary>
        public VideoQuality Quality => VideoSizeTiers.QualityOf(_selectedSize.Tier);

        /// <summary>
        /// True only while the stored choice equals the current localized text of the keep-ID
        /// option.
        /// </summary>
        public bool KeepPatientId => _selectedAnonymize == Loc.S("Convert_AnonKeepId");

        /// <summary>再生速度の見出し。文字にして受け取る</summary>
        public string SpeedText {
            get => _speedText;
            set {
                if (!Set(ref _speedText, value)) {
                    return;
                }
                Raise(nameof(HasSpeedText));
                Raise(nameof(ShowSpeed));
            }
        }

        /// <summary>
        /// Empty text hides the speed line, in both video and still mode.
        /// </summary>
        public bool HasSpeedText => !string.IsNullOrEmpty(_speedText);

        /// <summary>
        /// The speed line is shown only when there is speed text and the dialog is in video mode.
        /// </summary>
        public bool ShowSpeed => HasSpeedText && !_isStill;

        private MainViewModel _speedSource;

        /// <summary>
        /// HasSpeedSource and ShowReadOnlySpeed are exact opposites, so one of the two speed
        /// displays is visible at a time.
        /// </summary>
        public MainViewModel SpeedSource {
            get => _speedSource;
            set {
                if (!Set(ref _speedSource, value)) {
                    return;
                }
                Raise(nameof(HasSpeedSource));
                Raise(nameof(ShowReadOnlySpeed));
            }
        }

        public bool HasSpeedSource => _speedSource != null;
        public bool ShowReadOnlySpeed => _speedSource == null;

        /// <summary>再生速度スライダなしのときの表示専用の文字。</summary>
        public string SpeedFpsText {
            get => _speedFpsText;
            set => Set(ref _speedFpsText, value);
        }

        /// <summary>
        /// A changed choice rebuilds the file-name sample, because KeepPatientId decides whether an
        /// ID appears in it.
        /// </summary>
        public string SelectedAnonymize {
            get => _selectedAnonymize;
            set {
                if (!Set(ref _selectedAnonymize, value)) {
                    return;
                }
                UpdateFileNameSample(); // 匿名化の切替で見本を作り直す
                Raise(nameof(ShowAnonNotice));
            }
        }

        /// <summary>
        /// The notice appears only for the full-anonymization option, compared by its localized
        /// text.
        /// </summary>
        public bool ShowAnonNotice => _selectedAnonymize == Loc.S("Convert_AnonFull");

        /// <summary>書き出す系列数。</summary>
        public int SeriesCount {
            // The series count drives the target text, CanStart, the output-folder hint, range
            // availability and every join option.
            get => _seriesCount;
            set {
                if (!Set(ref _seriesCount, value)) {
                    return;
                }
                Raise(nameof(TargetText));
                Raise(nameof(CanStart)); // CanStart は件数を見ている
                Raise(nameof(ShowNeedOutputFolder));
                Raise(nameof(CanSpecifyRange));
                Raise(nameof(ShowRangeSingleOnly));
                // For example, a range of 10 to 20 on one series followed by a count of 3 switches
                // back to all frames, and a later count of 1 does not restore the range.
                if (!CanSpecifyRange) {
                    IsAllFrames = true; // 枚数を指定したあとに複数系列へ変わっても矛盾させない
                }
                // RaiseJoin also clears a stored side-by-side choice once the count is no longer
                // 2.
                RaiseJoin();
            }
        }

        /// <summary>
        /// The count is inserted as the format argument of the localized target text.
        /// </summary>
        public string TargetText => Loc.F("Convert_Target", SeriesCount);

        /// <summary>枚数の指定は一系列のときだけ。複数系列は全ての枚数に限る</summary>
        public bool CanSpecifyRange => SeriesCount <= 1;

        /// <summary>
        /// Exactly the opposite of CanSpecifyRange, so the single-series-only notice appears
        /// whenever a range cannot be set.
        /// </summary>
        public bool ShowRangeSingleOnly => SeriesCount > 1;

        /// <summary>複数系列で別々に指定された枚数。0 は全ての枚数</summary>
        public int RangedSeriesCount {
            // A change also updates SettingsSummary, which mentions per-series ranges when several
            // series are exported.
            get => _rangedSeriesCount;
            set {
                if (!Set(ref _rangedSeriesCount, value)) {
                    return;
                }
                Raise(nameof(RangeMultiText));
                Raise(nameof(SettingsSummary));
            }
        }

        /// <summary>
        /// With 0 per-series ranges, the text reports that a range can be set only for a single
        /// series.
        /// </summary>
        public string RangeMultiText => _rangedSeriesCount > 0
            ? Loc.F("Convert_RangeMulti", _rangedSeriesCount) : Loc.S("Convert_RangeSingleOnly");

        /// <summary>動きの形式 [MP4／GIF]。</summary>
        public bool IsMp4 {
            // Does not clear _isGif; only the GIF flag decides the format and the sample.
            get => _isMp4;
            set {
                if (!Set(ref _isMp4, value)) {
                    return;
                }
                Raise(nameof(ShowGifNotice));
                RefreshSizeEstimates();
                UpdateFileNameSample();
            }
        }

        /// <summary>
        /// Refreshes the estimates, which are shown only for MP4, and the sample, whose extension
        /// follows the format.
        /// </summary>
        public bool IsGif {
            get => _isGif;
            set {
                if (!Set(ref _isGif, value)) {
                    return;
                }
                Raise(nameof(ShowGifNotice));
                RefreshSizeEstimates();
                UpdateFileNameSample();
            }
        }

        /// <summary>
        /// The GIF notice is shown only in video mode.
        /// </summary>
        public bool ShowGifNotice => _isGif && !_isStill;
        /// <summary>
        /// Side-by-side is offered only for exactly two series in video mode.
        /// </summary>
        public bool ShowSideBySideChoice => _seriesCount == 2 && !_isStill;

        public bool IsSideBySide {
            // The getter also requires the choice to be visible, so a stored SideBySide reads as
            // false after the count or kind changes.
            get => _joinMode == JoinMode.SideBySide && ShowSideBySideChoice;
            set {
                // 2系列でないのに横並びにはしない。
                if (value && !ShowSideBySideChoice) {
                    Raise(nameof(IsSideBySide));
                    return;
                }
                SetJoinMode(JoinMode.SideBySide, value);
            }
        }

        public bool ShowSideNote => IsSideBySide;

        /// <summary>
        /// Sets the mode when on is true. When on is false it clears the mode to None only if it
        /// matches, so SetJoinMode(Separate, false) while Join is chosen keeps Join. RaiseJoin runs
        /// in both branches so bound toggles resync.
        /// </summary>
        private void SetJoinMode(JoinMode mode, bool on) {
            JoinMode next = on ? mode : (_joinMode == mode ? JoinMode.None : _joinMode);
            if (next == _joinMode) {
                RaiseJoin();
                return;
            }
            _joinMode = next;
            RaiseJoin();
        }

        /// <summary>2系列以上の動画のとき、書き出し方を選ばせる</summary>
        public bool ShowJoinChoice => _seriesCount >= 2 && !_isStill;
        /// <summary>つないで書き出せるか</summary>
        public bool CanJoin => _joinBlockedText.Length == 0;
        /// <summary>つなげない理由の文言</summary>
        public string JoinBlockedText => _joinBlockedText;
        /// <summary>
        /// A blocking reason is shown only while the join choice itself is visible.
        /// </summary>
        public bool HasJoinBlocked => ShowJoinChoice && _joinBlockedText.Length > 0;

        /// <summary>つないで書き出すことを選んだ状態</summary>
        public bool IsJoin {
            // Reads true only while Join is stored, the choice is shown and joining is allowed.
            get => _joinMode == JoinMode.Join && ShowJoinChoice && CanJoin;
            set {
                // Turning on is refused when the choice is hidden or blocked, and the toggle is
                // reset by raising the name again.
                if (value && (!ShowJoinChoice || !CanJoin)) {
                    Raise(nameof(IsJoin));
                    return;
                }
                SetJoinMode(JoinMode.Join, value);
            }
        }

        /// <summary>別々に書き出すことを選んだ状態</summary>
        public bool IsSeparate {
            // The setter ignores both true and false while the choice is hidden.
            get => _joinMode == JoinMode.Separate && ShowJoinChoice;
            set {
                if (!ShowJoinChoice) {
                    Raise(nameof(IsSeparate));
                    return;
                }
                SetJoinMode(JoinMode.Separate, value);
            }
        }

        /// <summary>書き出し方をまだ選んでいない状態</summary>
        public bool NeedsJoinChoice => ShowJoinChoice && (CanJoin || ShowSideBySideChoice) && _joinMode == JoinMode.None;
        /// <summary>
        /// With two series the texts mention three ways to choose, because side-by-side is added to
        /// join and separate.
        /// </summary>
        public string JoinChoiceNeedText => Loc.S(ShowSideBySideChoice ? "Convert_JoinChoiceNeed3" : "Convert_JoinChoiceNeed");
        public string NeedJoinChoiceText => Loc.S(ShowSideBySideChoice ? "Convert_NeedJoinChoice3" : "Convert_NeedJoinChoice");
        public string JoinLabel => Loc.F("Convert_Join", _seriesCount);
        /// <summary>
        /// The title shows only after a mode is chosen, and the need-choice hint shows only before
        /// a choice and while not running.
        /// </summary>
        public bool ShowJoinChoiceTitle => ShowJoinChoice && !NeedsJoinChoice;
        public bool ShowNeedJoinChoice => !_isRunning && NeedsJoinChoice;

        /// <summary>
        /// A null or empty reason unblocks joining. A reason drops a chosen Join back to None, and
        /// NeedsJoinChoice then depends on side-by-side being offered, so with three or more series
        /// a blocked join no longer holds back CanStart.
        /// </summary>
        public void SetJoinBlocked(string? reason) {
            _joinBlockedText = reason ?? "";
            if (_joinBlockedText.Length > 0 && _joinMode == JoinMode.Join) {
                _joinMode = JoinMode.None;
            }
            RaiseJoin();
        }

        /// <summary>書き出す順</summary>
        public ObservableCollection<JoinOrderItemVm> JoinOrder { get; } = [];

        /// <summary>
        /// Rebuilds the list with each label's position as its source index, so SourceIndex i
        /// refers to the i-th label passed in.
        /// </summary>
        public void SetJoinItems(IReadOnlyList<string> labels) {
            JoinOrder.Clear();
            for (int i = 0; i < labels.Count; i++) {
                JoinOrder.Add(new JoinOrderItemVm(i, labels[i]));
            }
            RenumberJoin();
        }

        /// <summary>delta は上へ -1／下へ +1。動かしたら true（はみ出しは false）</summary>
        public bool MoveJoinItem(JoinOrderItemVm item, int delta) {
            // Refuses an item that is not in the list, a target outside the list, or any move
            // while running; with 3 items, moving the last one by +1 gives j = 3 and returns
            // false.
            int i = JoinOrder.IndexOf(item), j = i + delta;
            if (i < 0 || j < 0 || j >= JoinOrder.Count || _isRunning) {
                return false;
            }
            // After the move, RenumberJoin refreshes every position and up/down flag.
            JoinOrder.Move(i, j);
            RenumberJoin();
            return true;
        }

        /// <summary>2系列の入れ替え。動かしたら true</summary>
        public bool SwapSides() => JoinOrder.Count == 2 && MoveJoinItem(JoinOrder[1], -1);

        /// <summary>書き出す順に並べた元の番号</summary>
        public IReadOnlyList<int> JoinOrderIndices =>
            JoinOrder.Count > 0 ? JoinOrder.Select(j => j.SourceIndex).ToList() : Enumerable.Range(0, _seriesCount).ToList();

        /// <summary>標準の既定から動かしたか</summary>
        public bool IsJoinOrderChanged => JoinOrder.Select((j, i) => j.SourceIndex != i).Any(b => b);

        /// <summary>
        /// Positions are 1-based; the first item cannot move up and the last cannot move down.
        /// UseSides copies the current side-by-side state to each item.
        /// </summary>
        private void RenumberJoin() {
            for (int i = 0; i < JoinOrder.Count; i++) {
                JoinOrder[i].UseSides = IsSideBySide;
                JoinOrder[i].Position = i + 1;
                JoinOrder[i].CanUp = i > 0;
                JoinOrder[i].CanDown = i < JoinOrder.Count - 1;
            }
        }

        /// <summary>
        /// Starts at None, which counts as no choice made yet for NeedsJoinChoice.
        /// </summary>
        private JoinMode _joinMode;

        /// <summary>
        /// An empty text means joining is allowed.
        /// </summary>
        private string _joinBlockedText = "";

        /// <summary>
        /// Central refresh for the join options. A stored SideBySide is first dropped to None when
        /// two-series video no longer holds; this must happen before RenumberJoin, which copies
        /// IsSideBySide into every item.
        /// </summary>
        private void RaiseJoin() {
            if (_joinMode == JoinMode.SideBySide && !ShowSideBySideChoice) {
                _joinMode = JoinMode.None;
            }
            RenumberJoin();
            Raise(nameof(IsJoin));
            Raise(nameof(IsSeparate));
            Raise(nameof(IsSideBySide));
            Raise(nameof(ShowSideBySideChoice));
            Raise(nameof(ShowSideNote));

            Raise(nameof(ShowJoinOrder));
            Raise(nameof(JoinOrderTitle));
            Raise(nameof(JoinChoiceNeedText));
            Raise(nameof(NeedJoinChoiceText));
            Raise(nameof(ShowJoinChoice));
            Raise(nameof(CanJoin));
            Raise(nameof(JoinBlockedText));
            Raise(nameof(HasJoinBlocked));
            Raise(nameof(JoinLabel));
            Raise(nameof(ShowJoinNote));
            Raise(nameof(NeedsJoinChoice));
            Raise(nameof(ShowJoinChoiceTitle));
            Raise(nameof(ShowNeedJoinChoice));
            // CanStart depends on NeedsJoinChoice, so it is raised with the join state.
            Raise(nameof(CanStart));
            Raise(nameof(SettingsSummary));
            // The video sample name differs for join, side-by-side and separate output.
            UpdateFileNameSample();
        }

        /// <summary>連結を選んだときだけ表示する解説</summary>
        public bool ShowJoinNote => IsJoin;

        /// <summary>並べる順の欄を、つなぐか横並びのときに出す</summary>
        public bool ShowJoinOrder => IsJoin || IsSideBySide;

        /// <summary>
        /// The title of the order list follows the side-by-side state.
        /// </summary>
        public string JoinOrderTitle => Loc.S(IsSideBySide ? "Convert_SideOrderTitle" : "Convert_JoinOrderTitle");

        /// <summary>全ての枚数を書き出す。既定</summary>
        public bool IsAllFrames {
            // A change raises the range-time texts and, in still mode, the sample.
            get => _isAllFrames;
            set {
                if (!Set(ref _isAllFrames, value)) {
                    return;
                }
                Raise(nameof(IsRangeSpecified));
                RaiseRangeTime();
            }
        }

        /// <summary>区間を枚数で指定する</summary>
        public bool IsRangeSpecified {
            // Setting true is ignored when several series are exported; setting false is always
            // allowed.
            get => !_isAllFrames;
            set {
                if (value && !CanSpecifyRange) {
                    return;
                }
                // Changes IsAllFrames only when it differs; for example, true while all frames are
                // selected sets IsAllFrames to false.
                if (value != !_isAllFrames) { IsAllFrames = !value; }
            }
        }

        /// <summary>いまの系列の枚数。指定の入力欄はこれを上限にする</summary>
        public int TotalFrames {
            // Negative counts become 0. Any change resets the range to the full span, 1 to the
            // total, or 1 to 1 when the total is 0, writing the fields directly without SetFrame.
            get => _totalFrames;
            set {
                if (value < 0) {
                    value = 0;
                }
                if (!Set(ref _totalFrames, value)) {
                    return;
                }
                Raise(nameof(RangeTotalText));
                Raise(nameof(HasRangeTotal));
                // Any range the user entered earlier is discarded here.
                _startFrame = 1;
                _endFrame = value > 0 ? value : 1;
                Raise(nameof(StartFrame));
                Raise(nameof(EndFrame));
                RaiseRangeTime();
            }
        }

        /// <summary>
        /// The total text is hidden while the frame count is unknown.
        /// </summary>
        public string RangeTotalText => _totalFrames > 0 ? Loc.F("Convert_RangeTotal", _totalFrames) : "";
        public bool HasRangeTotal => _totalFrames > 0;

        /// <summary>
        /// Both ends go through SetFrame, which clamps the value but does not make start and end
        /// agree with each other.
        /// </summary>
        public int StartFrame { get => _startFrame; set => SetFrame(ref _startFrame, value, nameof(StartFrame)); }
        public int EndFrame { get => _endFrame; set => SetFrame(ref _endFrame, value, nameof(EndFrame)); }

        /// <summary>ダイアログを開いた時点の区間を見せる。</summary>
        public bool ApplyInitialRange(int startFrame, int endFrame) {
            // Rejects calls with several series, a start below 1 or an end before the start. An
            // end beyond the total is clamped by SetFrame, and the range is switched on last.
            if (!CanSpecifyRange || startFrame < 1 || endFrame < startFrame) {
                return false;
            }
            StartFrame = startFrame;
            EndFrame = endFrame;
            IsRangeSpecified = true;
            return true;
        }

        /// <summary>
        /// Clamps to 1 as the minimum and to the total when it is known; with 100 frames, 0 becomes
        /// 1, 150 becomes 100 and 50 stays 50.
        /// </summary>
        private void SetFrame(ref int field, int value, string name) {
            int clamped = value < 1 ? 1 : (_totalFrames > 0 && value > _totalFrames ? _totalFrames : value);
            // When clamping gives the value already stored, Set reports no change, so the name is
            // raised anyway to make the input show the clamped number.
            if (!Set(ref field, clamped, name) && clamped != value) { Raise(name); }
            // Range-time texts are refreshed on every call, even when nothing changed.
            RaiseRangeTime();
        }

        /// <summary>
        /// A whitespace-only folder still counts as missing for CanStart and ShowNeedOutputFolder.
        /// </summary>
        public string OutputFolder {
            get => _outputFolder;
            set {
                if (!Set(ref _outputFolder, value)) {
                    return;
                }
                Raise(nameof(CanStart));
                Raise(nameof(ShowNeedOutputFolder));
            }
        }

        /// <summary>出力先が未選択のあいだ [次へ] を押しても何も起きない無反応を防ぐ</summary>
        public bool ShowNeedOutputFolder => !_isRunning && SeriesCount > 0 && string.IsNullOrWhiteSpace(_outputFolder);
        /// <summary>
        /// Only UpdateFileNameSample writes the sample.
        /// </summary>
        public string FileNameSample { get => _fileNameSample; private set => Set(ref _fileNameSample, value); }
        public bool ShowWatermarkWarn { get => _showWatermarkWarn; set => Set(ref _showWatermarkWarn, value); }
        public string WatermarkWarnText { get => _watermarkWarnText; set => Set(ref _watermarkWarnText, value); }
        /// <summary>
        /// Running disables starting and editing, hides the folder and join hints, and turns the
        /// close button into stop.
        /// </summary>
        public bool IsRunning {
            get => _isRunning;
            set {
                if (!Set(ref _isRunning, value)) {
                    return;
                }
                Raise(nameof(CanStart));
                Raise(nameof(CanEditSettings));
                Raise(nameof(ShowNeedOutputFolder));
                Raise(nameof(ShowNeedJoinChoice));
                Raise(nameof(CloseButtonText));
            }
        }
        /// <summary>
        /// 書き出しが終わった状態。設定欄を畳む
        /// </summary>
        public bool IsDone { get => _isDone; set {
            // Any change, on or off, folds the settings again by clearing
            // _settingsOpenedAfterDone.
            if (!Set(ref _isDone, value)) {
                return;
            }
            Raise(nameof(StartButtonText));
            _settingsOpenedAfterDone = false;
            RaiseSettingsFold();
        } }

        /// <summary>設定欄を出すか</summary>
        public bool ShowSettings => !_isDone || _settingsOpenedAfterDone;

        /// <summary>設定欄を畳んだときに出す概要</summary>
        public bool ShowSettingsSummary => !ShowSettings;

        /// <summary>
        /// Joins the non-empty parts with "・", and null parts drop out. The range part prefers the
        /// per-series count when several series have ranges, and otherwise shows all frames or the
        /// start-end pair.
        /// </summary>
        public string SettingsSummary => string.Join("・", new[] {
            _isStill ? Loc.F("Convert_StillSummary", _isJpeg ? (Loc.S("Convert_Jpeg") + " " + _selectedJpegQuality?.Label) : Loc.S("Convert_Png"))
                : Loc.S(_isGif ? "Convert_Gif" : "Convert_Mp4"),
            _isStill ? null : ResolutionLabel,
            _selectedAnonymize,
            SeriesCount > 1 && _rangedSeriesCount > 0 ? Loc.F("Convert_SummaryRangeMulti", _rangedSeriesCount)
                : IsAllFrames ? Loc.S("Convert_AllFrames") : Loc.F("Convert_SummaryRange", StartFrame, EndFrame),
            IsJoin ? Loc.F("Convert_SummaryJoin", SeriesCount) : null,
            IsSideBySide ? Loc.S("Convert_SummarySide") : null,
        }.Where(t => !string.IsNullOrEmpty(t)));

        /// <summary>完了時に畳んでいる設定欄を開け直す</summary>
        public void ExpandSettings() {
            // Does nothing when the settings are already open, so repeated calls raise no events.
            if (_settingsOpenedAfterDone) {
                return;
            }
            _settingsOpenedAfterDone = true;
            RaiseSettingsFold();
        }

        /// <summary>
        /// The summary is raised too, because it becomes visible when the settings fold.
        /// </summary>
        private void RaiseSettingsFold() {
            Raise(nameof(ShowSettings));
            Raise(nameof(ShowSettingsSummary));
            Raise(nameof(SettingsSummary));
        }


        /// <summary>「始める」ボタンの文（終わったら「もう一度」にする）</summary>
        public string StartButtonText => Loc.S(_isDone ? "Convert_StartAgain" : "Convert_Start");

        /// <summary>「閉じる」ボタンの文（書き出し中は「やめる」にする）</summary>
        public string CloseButtonText => Loc.S(_isRunning ? "Convert_Stop" : "Common_Close");

        /// <summary>完了の見出し</summary>
        public string DoneHeading { get => _doneHeading; set => Set(ref _doneHeading, value); }

        /// <summary>
        /// ShowDone sets this flag together with the heading and text.
        /// </summary>
        public bool DoneIsFailure { get => _doneIsFailure; set => Set(ref _doneIsFailure, value); }

        /// <summary>
        /// Fills the completion texts without setting IsDone, which is changed separately.
        /// </summary>
        public void ShowDone(string heading, string text, bool isFailure) {
            DoneHeading = heading;
            DoneIsFailure = isFailure;
            DoneText = text;
        }

        /// <summary>
        /// An empty text hides the progress area.
        /// </summary>
        public string ProgressText { get => _progressText; set { if (Set(ref _progressText, value)) Raise(nameof(HasProgress)); } }
        public bool HasProgress => !string.IsNullOrEmpty(_progressText);

        /// <summary>
        /// IsDone is cleared last, which also folds the settings state back.
        /// </summary>
        public void ClearDone() {
            DoneText = "";
            DoneHeading = "";
            DoneFiles = "";
            DoneIsFailure = false;
            IsDone = false;
        }

        /// <summary>
        /// Starting needs every condition at once: not running, at least one series, a non-blank
        /// folder, stills within the limit and no pending join choice.
        /// </summary>
        public bool CanStart => !_isRunning && SeriesCount > 0 && !string.IsNullOrWhiteSpace(_outputFolder)
            && !StillOverLimit
            && !NeedsJoinChoice;
        /// <summary>
        /// Settings can be edited only while no export is running.
        /// </summary>
        public bool CanEditSettings => !_isRunning;

        public double ProgressValue { get => _progressValue; set => Set(ref _progressValue, value); }

        /// <summary>
        /// A null or empty list clears the text, which brings the file-name plan back into view.
        /// </summary>
        public void ShowDoneFiles(IReadOnlyList<string> paths) {
            if (paths == null || paths.Count == 0) {
                DoneFiles = "";
                return;
            }
            // The capacity is capped at LimitDone, matching the number of lines the loop can add.
            var shown = new List<string>(Math.Min(paths.Count, LimitDone));
            for (int i = 0; i < paths.Count && i < LimitDone; i++) {
                // The size text comes from the replaceable DoneFileSize; an empty result lists the
                // bare file name.
                string size = DoneFileSize(paths[i]);
                shown.Add(size.Length == 0 ? Path.GetFileName(paths[i]) : Loc.F("Convert_DoneFileWithSize", Path.GetFileName(paths[i]), size));
            }
            // Listed names are separated by the platform's newline.
            string text = string.Join(Environment.NewLine, shown);
            if (paths.Count > LimitDone) {
                text += Environment.NewLine + Loc.F("Convert_DoneFilesMore", paths.Count - LimitDone);
            }
            // The private setter also toggles HasDoneFiles and ShowFileNamePlan.
            DoneFiles = text;
        }

        /// <summary>書き出したファイルの大きさの文字を作る。差し替えられる</summary>
        public Func<string, string> DoneFileSize { get; set; } = SizeOf;

        /// <summary>
        /// Returns an empty string for a missing file, and also when FileInfo throws, for example
        /// on a malformed path.
        /// </summary>
        public static string SizeOf(string path) {
            try {
                var info = new FileInfo(path);
                return info.Exists ? VideoSizeTiers.FormatMegabytes(info.Length) : "";
            } catch (Exception) {
                // 見出しに足すだけの備考。表示できなくても後の作業を止めない。
                return "";
            }
        }

        /// <summary>
        /// An empty text hides the done area.
        /// </summary>
        public string DoneText { get => _doneText; set { if (Set(ref _doneText, value)) Raise(nameof(HasDone)); } }
        public bool HasDone => !string.IsNullOrEmpty(_doneText);

        /// <summary>
        /// HasDoneFiles and ShowFileNamePlan are exact opposites, so the plan shows until files are
        /// listed.
        /// </summary>
        public string DoneFiles { get => _doneFiles; private set { if (Set(ref _doneFiles, value)) { Raise(nameof(HasDoneFiles)); Raise(nameof(ShowFileNamePlan)); } } }

        public bool HasDoneFiles => !string.IsNullOrEmpty(_doneFiles);
        public bool ShowFileNamePlan => string.IsNullOrEmpty(_doneFiles);

        public bool HasFailure { get => _hasFailure; set => Set(ref _hasFailure, value); }

        /// <summary>
        /// After this call the sample uses the given values, including a null ID or series number,
        /// instead of the fixed example values.
        /// </summary>
        public void UseActualFileName(string? patientId, string studyDate, int? seriesNumber) {
            _actualPatientId = patientId;
            _actualStudyDate = studyDate;
            _actualSeriesNumber = seriesNumber;
            _hasActualName = true;
            UpdateFileNameSample();
        }

        /// <summary>
        /// 書き出すファイル名の見本。実ファイル名の材料が分かっていればそれで作り、分からなければ例で作る。
        /// </summary>
        private void UpdateFileNameSample() {
            // The ID is included only when the keep-ID option is chosen; otherwise null is passed
            // so the name carries no ID.
            string? id = KeepPatientId
                ? (_hasActualName ? _actualPatientId : "00000001")
                : null;
            // Without actual parts, fixed example values and series 1 are used.
            string day = _hasActualName ? _actualStudyDate : "20260915";
            int? series = _hasActualName ? _actualSeriesNumber : 1;
            // Still mode builds the name of the first file to be written.
            if (_isStill) {
                // The start frame is used only when a range is both allowed and chosen; otherwise
                // the sample starts at frame 1.
                int start = CanSpecifyRange && IsRangeSpecified ? _startFrame : 1;
                int total = _totalFrames > 0 ? _totalFrames : 1;
                // Passes the zero-based start frame and the known total (1 when unknown) and takes
                // the first name of the returned plan.
                string example = StillExporter.PlanNames("", VideoExporter.BuildBaseName(id, day, series, 1),
                    start - 1, start - 1, Format, total, 1)[0];
                FileNameSample = Loc.F(_hasActualName ? "Convert_FileNameStillRule" : "Convert_FileNameStillExample", example);
            } else {
                // Picks the joined, side-by-side or per-series name in that order of priority,
                // with the extension following the GIF flag.
                string example = IsJoin
                    ? VideoExporter.BuildJoinedFileName(
                        VideoExporter.BuildBaseName(id, day, series, 1), _seriesCount, _isGif ? VideoFormat.Gif : VideoFormat.Mp4)
                    : IsSideBySide
                        ? VideoExporter.BuildSideBySideFileName(
                            VideoExporter.BuildBaseName(id, day, series, 1), _isGif ? VideoFormat.Gif : VideoFormat.Mp4)
                        : VideoExporter.BuildFileName(id, day, series, _isGif ? VideoFormat.Gif : VideoFormat.Mp4, 1);
                // The "Rule" text is chosen once actual name parts are known, the "Example" text
                // otherwise.
                FileNameSample = Loc.F(_hasActualName ? "Convert_FileNameRule" : "Convert_FileNameExample", example);
            }
        }

        /// <summary>
        /// None means no choice yet; RaiseJoin and SetJoinBlocked fall back to it when the stored
        /// mode is no longer valid.
        /// </summary>
        private enum JoinMode {
            None = 0,
            Join = 1,
            Separate = 2,
            SideBySide = 3,
        }
    }
}
