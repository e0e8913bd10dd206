/*
 * Holds the state of the masking panel: mask rectangles, an optional crop box, the fill choice,
 * generic template choices, grayscale mode and a per-frame review tracker that gates proceeding.
 * The host is told about changes through three events. MasksChanged covers edits to the rectangle
 * list, rectangle text and the fill choice. CropChanged covers crop changes, and GrayscaleChanged
 * covers switches made through the grayscale properties. Geometry is kept as fractions of the
 * frame and becomes pixel positions only once LayoutCrop or MaskRectVm.Layout receives the size of
 * the interactive area. Review progress is a set of frame indices limited to the current range;
 * ReviewDone, and so CanProceed, turns true once every frame in that range has been seen outside
 * of scrubbing. ToMaskSet and LoadFrom convert between this state and a MaskSet.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Media;
using Cine.Core.Imaging;
using Cine.App.Localization;

namespace Cine.App.ViewModels;

public sealed class MaskViewModel : Notifier
{
    public ObservableCollection<MaskRectVm> Rects { get; } = new();
    public ObservableCollection<string> GenericTemplateNames { get; } = new();
    /// <summary>
    /// Set only by NotifyProceedRejected, when proceed is pressed before review is complete.
    /// </summary>
    private bool _proceedRejected;
    private string _sizeMixNotice = "";

    public MaskViewModel()
    {
        // 添加 / 清空 / 删除矩形 → 遮盖范围变了 → 要重画框
        Rects.CollectionChanged += (_, e) =>
        {
            // The handler is removed before it is added, so a rect added twice, or added again
            // after removal, never ends up with two subscriptions.
            if (e.NewItems != null)
                foreach (MaskRectVm rect in e.NewItems) { rect.TextChanged -= OnRectTextChanged; rect.TextChanged += OnRectTextChanged; }
            // Removed rects are detached, so later text edits on them no longer raise
            // MasksChanged.
            if (e.OldItems != null)
                foreach (MaskRectVm rect in e.OldItems) rect.TextChanged -= OnRectTextChanged;
            Renumber();                                 // → (1) (2) (3) 1-based 序号
            Raise(nameof(HasRects));
            Raise(nameof(RectCount));
            // 删除也要重描（MaskSet 为空时不再画红框）
            MasksChanged?.Invoke(e.Action != NotifyCollectionChangedAction.Add);
        };
    }

    // 遮盖范围变了：画框和遮盖输出都按这个信号重画。
    public event Action<bool>? MasksChanged;
    public bool HasRects => Rects.Count > 0;
    /// <summary>
    /// A text change on any attached rect is always reported as affecting the mask scope (true).
    /// </summary>
    private void OnRectTextChanged(MaskRectVm rect) => MasksChanged?.Invoke(true);
    /// <summary>
    /// Counts rects whose Value reports HasText, recomputed on each read.
    /// </summary>
    public int TextRectCount => Rects.Count(r => r.HasText);

    private MaskRect? _crop;

    // 裁剪框变了；参数表示遮盖范围是否受影响（框被撤掉或超出原框）。
    public event Action<bool>? CropChanged;
    /// <summary>裁剪框。</summary>
    public MaskRect? Crop => _crop;
    /// <summary>
    /// A crop that exists but is empty counts as no crop.
    /// </summary>
    public bool HasCrop => _crop is { IsEmpty: false };

    private bool _isDrawingCrop;

    public bool IsDrawingCrop
    {
        get => _isDrawingCrop;
        set
        {
            // Set returns false for an unchanged value, so repeated assignments leave the notice
            // alone.
            if (!Set(ref _isDrawingCrop, value)) return;
            Raise(nameof(CropButtonText));
            // Leaving draw mode clears the notice only while it still shows the drawing prompt, so
            // a newer message, such as a too-small rejection, survives.
            if (value) Notice = Loc.S("Mask_CropDrawing");
            else if (Notice == Loc.S("Mask_CropDrawing")) Notice = "";
        }
    }

    /// <summary>工具栏按钮：没有裁剪时是「画裁剪框」，有裁剪时是「重新画」。</summary>
    public string CropButtonText => _isDrawingCrop
        ? Loc.S("Mask_CropCancelDraw")
        : Loc.S(HasCrop ? "Mask_CropRedraw" : "Mask_CropDraw");

    /// <summary>源图尺寸（像素）。</summary>
    private int _sourceWidth, _sourceHeight;

    /// <summary>互动层尺寸，裁剪框定位用。</summary>
    private double _areaWidth, _areaHeight;

    /// <summary>
    /// The source size feeds two things: the pixel figures in CropSizeText and the minimum-size
    /// check in TrySetCrop. Both fall back while either dimension is zero. Assigning the same size
    /// again raises nothing.
    /// </summary>
    public void SetSourceSize(int width, int height)
    {
        if (_sourceWidth == width && _sourceHeight == height) return;
        _sourceWidth = width;
        _sourceHeight = height;
        Raise(nameof(CropSizeText));
        Raise(nameof(CropStatusText));
    }

    public int SourceWidth => _sourceWidth;
    public int SourceHeight => _sourceHeight;

    public string CropStatusText => HasCrop ? CropSizeText : Loc.S("Mask_CropNoneShort");

    /// <summary>裁掉后输出多大。已知源图尺寸时给像素，否则给百分比。</summary>
    public string CropSizeText
    {
        get
        {
            // Empty text when there is no usable crop.
            if (_crop is not { IsEmpty: false } r) return "";
            if (_sourceWidth > 0 && _sourceHeight > 0)
            {
                // With a known source size, FrameCropper works out the pixel size of the cropped
                // output.
                var (w, h) = FrameCropper.SizeAfter(_sourceWidth, _sourceHeight, r);
                return Loc.F("Mask_CropSize", w, h);
            }
            // Without a source size the fractions are shown as percentages; for example, Width 0.5
            // and Height 0.25 give "50% × 25%".
            return $"{r.Width * 100:0}% × {r.Height * 100:0}%";
        }
    }

    /// <summary>设置 / 清除裁剪框。框太小时拒绝（返回 false）。</summary>
    public bool TrySetCrop(MaskRect? crop)
    {
        // An empty crop is treated as a request to clear the crop.
        if (crop is { IsEmpty: true }) crop = null;
        // 裁完太小的框不收。
        if (crop is { } c && _sourceWidth > 0 && _sourceHeight > 0
            && !FrameCropper.IsLargeEnough(_sourceWidth, _sourceHeight, c))
        {
            // The size check runs only when the source size is known; otherwise any non-empty crop
            // is accepted. On rejection the current crop is left as it was and no event fires.
            Notice = Loc.F("Mask_CropTooSmall", FrameCropper.MinimumSize);
            return false;
        }
        var before = _crop;
        // Assigning the same crop again reports success without raising anything.
        if (Equals(before, crop)) return true;
        _crop = crop;
        RaiseCrop();
        // The scope counts as changed when the crop is cleared, or when the new crop is not
        // contained in the previous one. A first crop after none gives false, since prev is null.
        // Example: the old crop spans 0 to 0.8; a new one spanning 0.1 to 0.5 gives false, while
        // one reaching 0.9 gives true.
        bool scopeChanged = crop is { } next
            ? before is { } prev && !prev.Contains(next)
            : before != null;
        // The confirmation notice appears only when a crop is set and the mask scope is
        // unaffected.
        if (crop != null && !scopeChanged) Notice = Loc.S("Mask_CropSet");
        CropChanged?.Invoke(scopeChanged);
        return true;
    }

    /// <summary>裁剪框在互动层上的位置和大小。</summary>
    public double CropLeft => (_crop?.X ?? 0) * _areaWidth;
    /// <summary>
    /// Pixel placement is the fractional crop scaled by the last size passed to LayoutCrop; it is 0
    /// with no crop or before any layout.
    /// </summary>
    public double CropTop => (_crop?.Y ?? 0) * _areaHeight;
    public double CropWidth => (_crop?.Width ?? 0) * _areaWidth;
    public double CropHeight => (_crop?.Height ?? 0) * _areaHeight;

    /// <summary>互动层给裁剪框定位。</summary>
    public void LayoutCrop(double areaWidth, double areaHeight)
    {
        // Stores the area size and raises the pixel properties again, so the crop overlay follows
        // the new scale.
        _areaWidth = areaWidth; _areaHeight = areaHeight;
        RaiseCropLayout();
    }

    /// <summary>
    /// Raises every property derived from _crop, layout ones included.
    /// </summary>
    private void RaiseCrop()
    {
        Raise(nameof(Crop)); Raise(nameof(HasCrop));
        Raise(nameof(CropButtonText)); Raise(nameof(CropSizeText)); Raise(nameof(CropStatusText));
        RaiseCropLayout();
    }

    private void RaiseCropLayout()
    {
        Raise(nameof(CropLeft)); Raise(nameof(CropTop)); Raise(nameof(CropWidth)); Raise(nameof(CropHeight));
    }

    /// <summary>面板标题里的矩形数。</summary>
    public int RectCount => Rects.Count;

    /// <summary>
    /// The header string is split around {0} so the count can be shown on its own; the localized
    /// text is looked up on each read.
    /// </summary>
    public string RectListHeaderPrefix => SplitAtPlaceholder("Mask_RectListCount").Item1;
    public string RectListHeaderSuffix => SplitAtPlaceholder("Mask_RectListCount").Item2;

    /// <summary>这个框管的是哪一段视频。</summary>
    public string RectScopeText => _frameCount > 0
        ? _range is { } r ? Loc.F("Mask_RectScopeRange", r.Start + 1, r.End + 1) : Loc.F("Mask_RectScope", _frameCount)
        : Loc.S("Mask_RectScopeNoCount");

    public string TargetText { get => _targetText; set => Set(ref _targetText, value); }

    public string JobText { get => _jobText; set => Set(ref _jobText, value); }

    /// <summary>
    /// _isBlack starts true and _isMosaic false, so a fresh panel uses the black fill.
    /// </summary>
    private bool _isBlack = true;

    private string _targetText = "";
    private string _jobText = "";

    /// <summary>预览帧的显示源。</summary>
    private ImageSource? _previewImage;

    public ImageSource? PreviewImage { get => _previewImage; set => Set(ref _previewImage, value); }

    /// <summary>黑 / 马赛克 二选一——RadioButton 绑的是这两个，不碰 FillMode 枚举。</summary>
    public bool IsBlack
    {
        get => _isBlack;
        // Turning black on reports no scope change (false) and turning it off reports true;
        // IsMosaic reports the opposite way round.
        set { if (!Set(ref _isBlack, value)) return; Raise(nameof(ShowMosaicWarn)); MasksChanged?.Invoke(!value); }
    }

    /// <summary>
    /// FillMode and ShowMosaicWarn are derived from this flag alone.
    /// </summary>
    private bool _isMosaic;

    public bool IsMosaic
    {
        get => _isMosaic;
        set { if (!Set(ref _isMosaic, value)) return; Raise(nameof(ShowMosaicWarn)); MasksChanged?.Invoke(value); }
    }

    /// <summary>选马赛克时显示警告；切回黑方块时收起。</summary>
    public bool ShowMosaicWarn => _isMosaic;

    /// <summary>界面上的二选一 → 输出的 MaskSet 填充方式</summary>
    public MaskFillMode FillMode => _isMosaic ? MaskFillMode.Mosaic : MaskFillMode.Black;

    /// <summary>当前视频的尺寸文字，泛型模板按它匹配。</summary>
    private string _templateSizeText = "";

    /// <summary>舞台上没有视频时为空。</summary>
    public string TemplateSizeText
    {
        get => _templateSizeText;
        // Each raised dependent includes the size text.
        set { if (!Set(ref _templateSizeText, value)) return;
            Raise(nameof(HasTemplateSizeText)); Raise(nameof(SaveTemplateHint)); Raise(nameof(GenericTemplateCountText)); }
    }

    public bool HasTemplateSizeText => !string.IsNullOrEmpty(_templateSizeText);

    /// <summary>
    /// The hint chooses among three texts: the generic-template text, a sized text when a size is
    /// known, or a plain one.
    /// </summary>
    public string SaveTemplateHint => !_isGenericTemplate
        ? (HasTemplateSizeText ? Loc.F("Mask_SaveTemplateHintSized", _templateSizeText) : Loc.S("Mask_SaveTemplateHint"))
        : Loc.F("Mask_SaveGenericTemplateHint", _templateSizeText);

    // ── 泛型模板：不认文件名，只认「这条视频多宽多高」 ──

    private bool _isGenericTemplate;

    public bool IsGenericTemplate
    {
        get => _isGenericTemplate;
        set { if (!Set(ref _isGenericTemplate, value)) return;
            Raise(nameof(SaveTemplateButtonText)); Raise(nameof(SaveTemplateHint)); Raise(nameof(GenericTemplateCountText)); }
    }

    public string SaveTemplateButtonText => _isGenericTemplate ? Loc.S("Mask_SaveGenericTemplate") : Loc.S("Mask_SaveTemplate");

    private string? _selectedGenericTemplate;

    public string? SelectedGenericTemplate
    {
        get => _selectedGenericTemplate;
        // Only CanApplyGenericTemplate depends on the selection.
        set { if (Set(ref _selectedGenericTemplate, value)) Raise(nameof(CanApplyGenericTemplate)); }
    }

    public bool HasGenericTemplates => GenericTemplateNames.Count > 0;
    public bool CanApplyGenericTemplate => _selectedGenericTemplate is not null;

    public string GenericTemplateCountText => HasGenericTemplates
        ? Loc.F("Mask_GenericTemplateCount", _templateSizeText, GenericTemplateNames.Count)
        : Loc.F("Mask_GenericTemplateNone", _templateSizeText);

    public string? AppliedTemplateName { get => _appliedTemplateName; set => Set(ref _appliedTemplateName, value); }

    private string? _appliedTemplateName;

    public void SetGenericTemplateNames(System.Collections.Generic.IEnumerable<string> names, string? select = null)
    {
        GenericTemplateNames.Clear();
        foreach (var n in names) GenericTemplateNames.Add(n);
        // The requested name is kept only if it is in the new list. Otherwise the first name is
        // chosen, or null for an empty list, which disables applying. Example: for names A and B
        // with select set to "C", A is selected.
        SelectedGenericTemplate = select != null && GenericTemplateNames.Contains(select) ? select : GenericTemplateNames.FirstOrDefault();
        Raise(nameof(HasGenericTemplates)); Raise(nameof(GenericTemplateCountText));
    }

    /// <summary>是否允许切换灰度方式；可用性跟着当前源走，所以绑定而不是写死 XAML。</summary>
    private bool _canChooseGrayscale;

    public bool CanChooseGrayscale { get => _canChooseGrayscale; set => Set(ref _canChooseGrayscale, value); }

    /// <summary>灰度方式改变要触发重算，由外壳接上。</summary>
    public event Action? GrayscaleChanged;

    private bool _isGrayscaleAuto = true;

    public bool IsGrayscaleAuto
    {
        get => _isGrayscaleAuto;
        // A change made through this property fires GrayscaleChanged so the host recomputes;
        // SetGrayscaleSilently syncs the value without firing it.
        set { if (!Set(ref _isGrayscaleAuto, value)) return; Raise(nameof(IsGrayscaleWritten)); GrayscaleChanged?.Invoke(); }
    }

    public bool IsGrayscaleWritten
    {
        get => !_isGrayscaleAuto;
        // Setting Written to true while Auto is true flips Auto to false, and the reverse also
        // holds; assigning the value it already has does nothing.
        set { if (value == _isGrayscaleAuto) IsGrayscaleAuto = !value; }
    }

    /// <summary>静默同步，不触发 GrayscaleChanged。</summary>
    public void SetGrayscaleSilently(bool auto)
    {
        if (_isGrayscaleAuto == auto) return;
        _isGrayscaleAuto = auto;
        Raise(nameof(IsGrayscaleAuto)); Raise(nameof(IsGrayscaleWritten));
    }

    private string _grayscaleNotice = "";

    public string GrayscaleNotice { get => _grayscaleNotice; set { if (Set(ref _grayscaleNotice, value)) Raise(nameof(HasGrayscaleNotice)); } }

    public bool HasGrayscaleNotice => !string.IsNullOrEmpty(_grayscaleNotice);

    /// <summary>多文件尺寸不一致时的说明</summary>
    public string SizeMixNotice { get => _sizeMixNotice; set { if (Set(ref _sizeMixNotice, value)) Raise(nameof(HasSizeMixNotice)); } }

    public bool HasSizeMixNotice => !string.IsNullOrEmpty(_sizeMixNotice);

    // ── 范围 / 逐帧审看 ──

    /// <summary>视频总帧数（0 = 还没加载视频）。</summary>
    private int _frameCount;

    public int FrameCount
    {
        get => _frameCount;
        // A new frame count moves the default range end and changes every review total, so all
        // range and review properties are raised again.
        set { if (!Set(ref _frameCount, value)) return; RaiseRangeShape(); Raise(nameof(RectScopeText)); RaiseReview(); }
    }

    /// <summary>设定审看范围；覆盖整段时记为 null。</summary>
    public void SetReviewRange(FrameRange? range)
    {
        // The range is clamped to the video, and it is dropped entirely while no frames are
        // loaded.
        _range = range is { } r && _frameCount > 0 ? r.ClampTo(_frameCount) : null;
        // Example: with 100 frames, a range of 0 to 99 is stored as null.
        if (_range is { } x && x.Start == 0 && x.End == _frameCount - 1) _range = null;
        // Frames seen outside the new range do not count toward its review.
        _reviewed.RemoveWhere(i => i < RangeFirst || i > RangeLast);
        RaiseRangeShape();
        RaiseReview();
    }

    /// <summary>审看的帧范围；null = 整段。</summary>
    private FrameRange? _range;

    public FrameRange? ReviewRange => _range;

    public string ReviewDoneText => _range is { } r
        ? Loc.F("Mask_ReviewDoneRange", r.Start + 1, r.End + 1)
        : Loc.S("Mask_ReviewDone");

    /// <summary>
    /// Without a range, the bounds are 0 and FrameCount minus 1. The upper bound is floored at 0,
    /// so an unloaded video gives 0 to 0.
    /// </summary>
    public int RangeFirst => _range?.Start ?? 0;
    public int RangeLast => _range?.End ?? Math.Max(0, _frameCount - 1);
    /// <summary>
    /// ReviewTotal is 0 while no video is loaded, which keeps ReviewDone false. Example: a range of
    /// 10 to 19 gives 10.
    /// </summary>
    public int ReviewTotal => _frameCount > 0 ? RangeLast - RangeFirst + 1 : 0;

    /// <summary>
    /// Times are shown only when the timeline has the same frame count as the video; otherwise
    /// 1-based frame numbers are used. The text is empty when there is no explicit range.
    /// </summary>
    public string ReviewRangeText => _range is { } r
        ? _timeline?.FrameCount == _frameCount
            // 有时间信息就给时间
            ? Loc.F("Mask_ReviewRangeTimeText", _timeline.TimeAt(r.Start), _timeline.TimeAt(r.End), r.Count, _frameCount)
            : Loc.F("Mask_ReviewRangeText", r.Start + 1, r.End + 1, _frameCount)
        : "";

    /// <summary>播放条的左右端——和审看范围是同一段。</summary>
    public int SliderMinimum => RangeFirst;
    public int SliderMaximum => RangeLast;

    private void RaiseRangeShape()
    {
        Raise(nameof(ReviewRange)); Raise("HasReviewRange");
        Raise(nameof(RangeFirst)); Raise(nameof(RangeLast)); Raise(nameof(ReviewTotal)); Raise(nameof(ReviewRangeText));
        Raise(nameof(ReviewDoneText)); Raise(nameof(RectScopeText));
        Raise(nameof(SliderMinimum)); Raise(nameof(SliderMaximum));
    }

    /// <summary>帧号到时间的换算，用于范围文字。</summary>
    private ElapsedTimeline? _timeline;

    public ElapsedTimeline? Timeline
    {
        get => _timeline;
        // Compared by reference, so only a different timeline instance raises the range text
        // again.
        set { if (ReferenceEquals(_timeline, value)) return; _timeline = value; Raise(nameof(ReviewRangeText)); }
    }

    /// <summary>拖动播放条期间为 true，这时读到的帧不算看过。</summary>
    private bool _isScrubbing;
    public bool IsScrubbing { get => _isScrubbing; set => Set(ref _isScrubbing, value); }

    /// <summary>当前预览帧的下标——播放条绑它。不在拖动时，换到的帧记为看过。</summary>
    private int _frameIndex;

    public int FrameIndex
    {
        get => _frameIndex;
        // Marking happens only on an actual index change made while not scrubbing.
        set { if (!Set(ref _frameIndex, value)) return; if (!_isScrubbing) MarkReviewed(value); }
    }

    /// <summary>在底部显示的提示</summary>
    private string _notice = "";

    public string Notice { get => _notice; set { if (Set(ref _notice, value)) Raise(nameof(HasNotice)); } }

    public bool HasNotice => !string.IsNullOrEmpty(_notice);

    // ── 审看完成度 ──

    private readonly System.Collections.Generic.HashSet<int> _reviewed = new();

    public int ReviewedCount => _reviewed.Count;

    public string ReviewProgressText => Loc.F("Mask_ReviewProgress", ReviewedCount, ReviewTotal);

    /// <summary>
    /// Counts are compared, not members. MarkReviewed and KeepReviewFromLastTime only add frames
    /// inside the range, and SetReviewRange removes the rest.
    /// </summary>
    public bool ReviewDone { get => ReviewTotal > 0 && _reviewed.Count >= ReviewTotal; }

    public bool CanProceed => ReviewDone;

    /// <summary>
    /// Fraction of the range seen; for example, 25 of 100 frames gives 0.25.
    /// </summary>
    public double ReviewRatio => ReviewTotal > 0 ? (double)_reviewed.Count / ReviewTotal : 0;

    /// <summary>
    /// Floored at 0, so the count never goes negative.
    /// </summary>
    public int RemainingReviewCount => Math.Max(0, ReviewTotal - _reviewed.Count);

    private bool _proceedGoesToConvert = true;

    /// <summary>继续之后是进入转换，还是直接完成。</summary>
    public bool ProceedGoesToConvert
    {
        get => _proceedGoesToConvert;
        // Both the button text and the finished-review hint depend on this choice.
        set { if (!Set(ref _proceedGoesToConvert, value)) return; Raise(nameof(ProceedText)); Raise(nameof(ProceedHint)); }
    }

    public string ProceedText => Loc.S(_proceedGoesToConvert ? "Mask_Proceed" : "Mask_ProceedFinish");

    /// <summary>没看完的时候按继续会拦下来。这里告诉用户点下去会怎样，以及还差多少帧。</summary>
    public string ProceedHint => ReviewDone
        ? Loc.S(_proceedGoesToConvert ? "Mask_ProceedHint_Convert" : "Mask_ProceedHint_Finish")
        : Loc.F("Mask_ProceedHint_Blocked", RemainingReviewCount);

    /// <summary>按 {0} 切开，让提示里的数字能单独着色。</summary>
    public string ProceedHintPrefix => SplitAtPlaceholder("Mask_ProceedHint_Blocked").Item1;
    public string ProceedHintSuffix => SplitAtPlaceholder("Mask_ProceedHint_Blocked").Item2;

    /// <summary>
    /// Splits a localized string at its first {0} into the text before and after it. For example,
    /// "a {0} b" gives "a " and " b". Without a placeholder, the whole text is the prefix and the
    /// suffix is empty.
    /// </summary>
    private static (string, string) SplitAtPlaceholder(string key)
    {
        string text = Loc.S(key);
        int at = text.IndexOf("{0}", StringComparison.Ordinal);
        return at >= 0 ? (text.Substring(0, at), text.Substring(at + 3)) : (text, "");
    }

    /// <summary>
    /// The private setter means only NotifyProceedRejected sets it, and only while review is
    /// unfinished.
    /// </summary>
    public bool ProceedRejected { get => _proceedRejected; private set => Set(ref _proceedRejected, value); }

    /// <summary>没看完就按了继续：记下被拦。</summary>
    public void NotifyProceedRejected()
    {
        if (ReviewDone) return;
        ProceedRejected = true;
    }

    /// <summary>读到这一帧了 → 打上「看过」</summary>
    public void MarkReviewed(int frameIndex)
    {
        // Frames outside the video or the current range are ignored, and so are repeats; only a
        // newly seen frame raises the review properties.
        if (frameIndex < 0 || frameIndex >= FrameCount) return;
        if (frameIndex < RangeFirst || frameIndex > RangeLast) return;
        if (!_reviewed.Add(frameIndex)) return;
        RaiseReview();
    }

    public bool IsReviewed(int frameIndex) => _reviewed.Contains(frameIndex);

    /// <summary>清掉所有打钩。</summary>
    public void ResetReview() { _reviewed.Clear(); RaiseReview(); }

    /// <summary>把范围内的帧全部记为看过。</summary>
    public void KeepReviewFromLastTime()
    {
        // The loop is also bounded by FrameCount; with no video loaded nothing is added, since
        // FrameCount is 0.
        for (int i = RangeFirst; i <= RangeLast && i < FrameCount; i++) _reviewed.Add(i);
        RaiseReview();
    }

    /// <summary>
    /// Raises every review-derived property, including ProceedHint, whose text depends on
    /// ReviewDone.
    /// </summary>
    private void RaiseReview()
    {
        Raise(nameof(ReviewedCount)); Raise(nameof(ReviewProgressText)); Raise(nameof(ReviewDone));
        Raise(nameof(CanProceed)); Raise(nameof(ReviewRatio)); Raise(nameof(RemainingReviewCount));
        Raise(nameof(ProceedHint));
    }

    // ── 矩形 ──

    public MaskRectVm AddRect(MaskRect rect)
    {
        var vm = new MaskRectVm { Value = rect };
        Rects.Add(vm);                                  // → CollectionChanged 挂上监听并触发 MasksChanged
        return vm;
    }

    /// <summary>当前界面状态 → 要写进 mask.json 的 MaskSet。
    /// templateKey 由调用方给。</summary>
    public MaskSet ToMaskSet(string templateKey) => new()
    {
        TemplateKey = templateKey,
        FillMode = FillMode,
        Rects = Rects.Select(r => r.Value).ToList(),
        Crop = HasCrop ? _crop : null,
    };

    /// <summary>mask.json → 界面。换文件时调，裁剪框也一起换掉。</summary>
    public void LoadFrom(MaskSet set)
    {
        // Clear and each Add go through CollectionChanged, so renumbering and MasksChanged happen
        // for every step.
        Rects.Clear();
        foreach (var rect in set.Rects) Rects.Add(new MaskRectVm { Value = rect });
        // IsMosaic is set first and IsBlack is derived from it, so the two flags end up opposite.
        IsMosaic = set.FillMode == MaskFillMode.Mosaic;
        IsBlack = !IsMosaic;
        // The crop is assigned directly: TrySetCrop's size check and CropChanged are skipped, and
        // only property notifications are raised.
        _crop = set.HasCrop ? set.Crop : null;
        RaiseCrop();
    }

    private void Renumber()
    {
        // Numbers are 1-based and follow list order, so removing a rect shifts the labels of later
        // ones.
        for (int i = 0; i < Rects.Count; i++) Rects[i].Index = i + 1;
    }
}

/// <summary>遮盖范围里的一个矩形。Value 是 Core.Imaging 的数据。</summary>
public sealed class MaskRectVm : Notifier
{
    /// <summary>
    /// Pixel geometry for the overlay, filled by Layout from the fractional Value.
    /// </summary>
    private double _left, _top, _width, _height;
    private int _index;
    /// <summary>
    /// Raised only when an edit to Text changes the normalized text stored in Value.
    /// </summary>
    public event Action<MaskRectVm>? TextChanged;

    public MaskRect Value
    {
        get => _value;
        // Assigning Value replaces the editable text with the rect's text (empty for null) when it
        // differs from the normalized current text, then raises HasText; it never fires
        // TextChanged.
        set { _value = value; var text = value.Text ?? ""; if (MaskRect.NormalizeText(_text) != value.Text) { _text = text; Raise(nameof(Text)); } Raise(nameof(HasText)); }
    }
    private MaskRect _value;
    private string _text = "";

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string.
            value ??= "";
            if (_text == value) return;
            _text = value;
            Raise(nameof(Text));
            // The raw text stays in the edit box, while only the normalized form goes into Value.
            // An edit that normalizes to the stored text updates the box without notifying the
            // mask.
            string normalized = MaskRect.NormalizeText(value);
            if (normalized == _value.Text) return;
            // A copy of Value carrying the new text replaces the old one.
            _value = _value with { Text = normalized };
            Raise(nameof(HasText));
            TextChanged?.Invoke(this);
        }
    }
    public bool HasText => _value.HasText;

    /// <summary>列表序号——由 Renumber() 维护。</summary>
    public int Index { get => _index; set { if (Set(ref _index, value)) Raise(nameof(Label)); } }

    public string Label => Loc.F("Mask_Rect", Index);
    /// <summary>
    /// Shown as percentages of the frame; for example, Width 0.3 gives "30%".
    /// </summary>
    public string SizeText => $"{Value.Width * 100:0}% × {Value.Height * 100:0}%";

    public double Left { get => _left; set => Set(ref _left, value); }
    public double Top { get => _top; set => Set(ref _top, value); }
    public double Width { get => _width; set => Set(ref _width, value); }
    public double Height { get => _height; set => Set(ref _height, value); }

    /// <summary>把比例坐标换成互动层上的像素位置</summary>
    public void Layout(double areaWidth, double areaHeight)
    {
        // Example: X 0.25 on an area 800 wide gives Left 200.
        Left = Value.X * areaWidth;
        Top = Value.Y * areaHeight;
        Width = Value.Width * areaWidth;
        Height = Value.Height * areaHeight;
    }
}
