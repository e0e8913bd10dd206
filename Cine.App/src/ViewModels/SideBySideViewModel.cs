/*
 * Holds the state for playing two series side by side: each side's frame range, index and slider,
 * the auto or manual align choice, the step size, the end behaviour, and the note and problem
 * texts. The index setters clamp the value to the range set by SetRanges and raise the linked
 * slider and position-text properties. Each pair of radio options shares one bool, and only a set
 * to true acts. Each note text drives its own Show flag, which is true when the text is not empty.
 */
using System.Windows;
using System.Windows.Media;
using Cine.Core.Video;
using Cine.App.Localization;

namespace Cine.App.ViewModels;

/// <summary>横並び再生の表示モデル。座標とスライダを受け持つ。</summary>
public sealed class SideBySideViewModel : Notifier
{
    private ImageSource? _leftImage;
    private ImageSource? _rightImage;
    private int _leftIndex, _leftMin, _leftMax, _leftCount;
    private int _rightIndex, _rightMin, _rightMax, _rightCount;
    private string _leftTitle = "", _rightTitle = "";
    private bool _autoAlign = true, _canAutoAlign;
    private string _alignNote = "";
    private bool _showSpacing, _coarse = true;
    private string _spacingTitle = "", _coarseLabel = "", _fineLabel = "";
    /// <summary>時間の案内。</summary>
    private string _temporalNote = "";
    /// <summary>大きさの案内。</summary>
    private string _unevenNote = "";
    /// <summary>向きの案内。</summary>
    private string _directionNote = "";
    private bool _holdLast = true;
    private string _sizeText = "", _problemText = "";

    public string LeftTitle { get => _leftTitle; set => Set(ref _leftTitle, value); }
    public string RightTitle { get => _rightTitle; set => Set(ref _rightTitle, value); }
    public ImageSource? LeftImage { get => _leftImage; set => Set(ref _leftImage, value); }
    public ImageSource? RightImage { get => _rightImage; set => Set(ref _rightImage, value); }

    /// <summary>
    /// Max is raised to at least min, e.g. min 5 with max 2 gives max 5. Both indexes go back to
    /// their minimum. The counts are used only in the position texts.
    /// </summary>
    public void SetRanges(int leftMin, int leftMax, int leftCount, int rightMin, int rightMax, int rightCount)
    {
        (_leftMin, _leftMax, _leftCount) = (leftMin, Math.Max(leftMin, leftMax), leftCount);
        (_rightMin, _rightMax, _rightCount) = (rightMin, Math.Max(rightMin, rightMax), rightCount);
        _leftIndex = _leftMin;
        _rightIndex = _rightMin;
        Raise(nameof(LeftMin)); Raise(nameof(LeftMax)); Raise(nameof(RightMin)); Raise(nameof(RightMax));
        RaiseLeft();
        RaiseRight();
    }

    public int LeftMin => _leftMin;
    public int LeftMax => _leftMax;
    public int RightMin => _rightMin;
    public int RightMax => _rightMax;

    public int LeftIndex
    {
        get => _leftIndex;
        // Out-of-range values are clamped, and change events go out only when the clamped value is
        // new.
        set { var v = Math.Clamp(value, _leftMin, _leftMax); if (v != _leftIndex) { _leftIndex = v; RaiseLeft(); } }
    }

    public int RightIndex
    {
        get => _rightIndex;
        set { var v = Math.Clamp(value, _rightMin, _rightMax); if (v != _rightIndex) { _rightIndex = v; RaiseRight(); } }
    }

    public double LeftSlider
    {
        get => _leftIndex;
        // Math.Round uses banker's rounding here, so 2.5 → 2 and 3.5 → 4, before the index clamp.
        set => LeftIndex = (int)Math.Round(value);
    }

    public double RightSlider
    {
        get => _rightIndex;
        set => RightIndex = (int)Math.Round(value);
    }

    /// <summary>
    /// Shown one-based: index 0 of 30 frames passes 1 and 30 to the format.
    /// </summary>
    public string LeftPosText => Loc.F("Convert_SidePos", _leftIndex + 1, _leftCount);
    /// <summary>
    /// The auto suffix is added only while IsAuto is true, which is why RaiseAlign also raises this
    /// text.
    /// </summary>
    public string RightPosText => Loc.F("Convert_SidePos", _rightIndex + 1, _rightCount) + (IsAuto ? Loc.S("Convert_SidePosAuto") : "");

    private void RaiseLeft() { Raise(nameof(LeftIndex)); Raise(nameof(LeftSlider)); Raise(nameof(LeftPosText)); }
    private void RaiseRight() { Raise(nameof(RightIndex)); Raise(nameof(RightSlider)); Raise(nameof(RightPosText)); }

    public bool CanAutoAlign
    {
        get => _canAutoAlign;
        set { if (Set(ref _canAutoAlign, value)) RaiseAlign(); }
    }

    public bool IsAutoAlign
    {
        get => _autoAlign;
        // Only setting true acts, so when the paired radio button unchecks this one, the false is
        // ignored instead of flipping the choice back.
        set { if (value && !_autoAlign) { _autoAlign = true; RaiseAlign(); } }
    }

    public bool IsManualAlign
    {
        get => !_autoAlign;
        set { if (value && _autoAlign) { _autoAlign = false; RaiseAlign(); } }
    }

    /// <summary>
    /// The auto choice is kept even when auto align is not possible; it takes effect only while
    /// CanAutoAlign is true.
    /// </summary>
    public bool IsAuto => _canAutoAlign && _autoAlign;

    /// <summary>
    /// False exactly while IsAuto is true.
    /// </summary>
    public bool CanMoveRight => !IsAuto;

    public string AlignNoteText { get => _alignNote; set => Set(ref _alignNote, value); }

    private void RaiseAlign() { Raise(nameof(IsAutoAlign)); Raise(nameof(IsManualAlign)); Raise(nameof(IsAuto)); Raise(nameof(CanMoveRight)); Raise(nameof(RightPosText)); }

    public bool ShowSpacingChoice { get => _showSpacing; set => Set(ref _showSpacing, value); }

    public string SpacingTitleText { get => _spacingTitle; set => Set(ref _spacingTitle, value); }

    public string CoarseLabel { get => _coarseLabel; set => Set(ref _coarseLabel, value); }

    public string FineLabel { get => _fineLabel; set => Set(ref _fineLabel, value); }

    public bool IsCoarse
    {
        get => _coarse;
        // Same true-only pattern as the align pair; Step below maps the choice to SideBySideStep.
        set { if (value && !_coarse) { _coarse = true; Raise(nameof(IsCoarse)); Raise(nameof(IsFine)); } }
    }

    public bool IsFine
    {
        get => !_coarse;
        set { if (value && _coarse) { _coarse = false; Raise(nameof(IsCoarse)); Raise(nameof(IsFine)); } }
    }

    public SideBySideStep Step => _coarse ? SideBySideStep.Coarse : SideBySideStep.Fine;

    public string TemporalNoteText
    {
        get => _temporalNote;
        set { if (Set(ref _temporalNote, value)) Raise(nameof(ShowTemporalNote)); }
    }

    /// <summary>
    /// An empty note hides its box; the same rule holds for the uneven and direction notes.
    /// </summary>
    public bool ShowTemporalNote => _temporalNote.Length > 0;

    public string UnevenNoteText
    {
        get => _unevenNote;
        set { if (Set(ref _unevenNote, value)) Raise(nameof(ShowUnevenNote)); }
    }

    public bool ShowUnevenNote => _unevenNote.Length > 0;

    public string DirectionNoteText
    {
        get => _directionNote;
        set { if (Set(ref _directionNote, value)) Raise(nameof(ShowDirectionNote)); }
    }

    public bool ShowDirectionNote => _directionNote.Length > 0;

    public bool IsHoldLast
    {
        get => _holdLast;
        // True-only pattern again; End maps the choice to HoldLast or StopAtShorter.
        set { if (value && !_holdLast) { _holdLast = true; Raise(nameof(IsHoldLast)); Raise(nameof(IsStopShorter)); } }
    }

    public bool IsStopShorter
    {
        get => !_holdLast;
        set { if (value && _holdLast) { _holdLast = false; Raise(nameof(IsHoldLast)); Raise(nameof(IsStopShorter)); } }
    }

    public SideBySideEnd End => _holdLast ? SideBySideEnd.HoldLast : SideBySideEnd.StopAtShorter;

    public string SizeText { get => _sizeText; set => Set(ref _sizeText, value); }

    /// <summary>
    /// HasProblem is raised only when the text really changes; an empty text means no problem is
    /// shown.
    /// </summary>
    public string ProblemText { get => _problemText; set { if (Set(ref _problemText, value)) Raise(nameof(HasProblem)); } }

    public bool HasProblem => _problemText.Length > 0;
}
