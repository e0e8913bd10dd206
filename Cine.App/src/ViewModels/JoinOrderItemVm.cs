/*
 * Holds one row of a join-order list: a fixed source index and label, plus a position and
 * move-button flags that raise change notifications through Notifier. When UseSides is on, the
 * position text becomes a localized left or right label and the move buttons are hidden.
 */
using Cine.App.Localization;

namespace Cine.App.ViewModels;

/// <summary>結合時の並び替えで扱う1行です。</summary>
public sealed class JoinOrderItemVm : Notifier
{
    private int _position;
    private bool _canUp;
    private bool _canDown;
    private bool _useSides;

    public JoinOrderItemVm(int sourceIndex, string label)
    {
        SourceIndex = sourceIndex;
        Label = label;
    }

    public int SourceIndex { get; }
    public string Label { get; }
    public int Position
    {
        get => _position;
        set { if (Set(ref _position, value)) Raise(nameof(PositionText)); }
    }

    /// <summary>2コマの結合では左右だけを選ぶので、↑↓ではなく該当側を出します。</summary>
    public bool UseSides
    {
        get => _useSides;
        set
        {
            if (!Set(ref _useSides, value)) return;
            Raise(nameof(PositionText));
            Raise(nameof(ShowMoveButtons));
        }
    }

    public bool ShowMoveButtons => !_useSides;
    public string PositionText
    {
        get
        {
            if (!_useSides) return $"{_position}.";
            // Position 1 maps to the left label; any other value, including 0 or 3, maps to the
            // right label.
            return Loc.S(_position == 1 ? "Convert_SideLeft" : "Convert_SideRight");
        }
    }
    public bool CanUp { get => _canUp; set => Set(ref _canUp, value); }
    public bool CanDown { get => _canDown; set => Set(ref _canDown, value); }
}
