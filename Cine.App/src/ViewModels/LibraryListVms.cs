/*
 * Backs a two-level library tree of studies and their series, each with a checkbox. A study's
 * checkbox is tri-state: setting it to true or false pushes that value to every convertible series
 * without each series calling back. When a series is checked or unchecked, it asks its Parent to
 * recompute the study state from its children. Parent and Owner must be assigned for these updates
 * to reach the study and the main view model.
 */
using System.Collections.ObjectModel;
using System.Linq;

using Cine.App.Localization;
using Cine.Core.Data;

namespace Cine.App.ViewModels;

public sealed class StudyItemVm : Notifier
{
    public required string StudyUid { get; init; }
    public string PatientName { get; init; } = "";
    public string PatientId   { get; init; } = "";
    public string StudyDate   { get; init; } = "";
    public string Modality    { get; init; } = "";
    public string ImportedAtText { get; init; } = "";

    public string? MergeBadge { get; init; }

    public bool IsGeneric { get; init; }

    public bool GenericNamed { get; init; }

    internal MainViewModel? Owner { get; set; }

    public string SubTitle
    {
        get
        {
            if (!IsGeneric)
                return $"{PatientId}　{FormatDate(StudyDate)}　{Loc.F("Main_SeriesCount", Series.Count)}";

            string key = GenericNamed ? "Generic_StudySubTitleNamed" : "Generic_StudySubTitle";
            return Loc.F(key, FormatDate(StudyDate), Series.Count, ImportedAtText);
        }
    }

    /// <summary>
    /// Null means only some of the convertible series are checked, as computed by
    /// RefreshFromChildren.
    /// </summary>
    private bool? _isChecked = false;

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            if (!Set(ref _isChecked, value)) return;

            // Only a definite true or false spreads to the children; assigning null changes just
            // this study's state.
            if (value is { } all)
            {
                foreach (SeriesItemVm s in Series)
                    if (s.CanConvert) s.SetCheckedSilently(all);

                // The owner is told once, after the whole loop has finished.
                Owner?.NotifySelectionChanged();
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    public ObservableCollection<SeriesItemVm> Series { get; } = new();

    /// <summary>変換できるシリーズのチェック状態から、全部 / 一部 / なし を写し取る。</summary>
    public void RefreshFromChildren()
    {
        // For example, 3 convertible series with 2 checked gives null. A study with no convertible
        // series gives a count of 0, so it shows false.
        var convertible = Series.Where(s => s.CanConvert).ToList();
        int checkedCount = convertible.Count(s => s.IsChecked);
        bool? state = checkedCount == 0 ? false
                    : checkedCount == convertible.Count ? true
                    : null;
        // The field is written directly rather than through IsChecked, because the setter would
        // push the state back onto the children. For that reason the change notification is raised
        // by hand.
        _isChecked = state;
        Raise(nameof(IsChecked));
        Owner?.NotifySelectionChanged();
    }

    private static string FormatDate(string yyyymmdd)
    {
        // Any string that is not exactly eight characters is returned unchanged. An
        // eight-character value is split 4/2/2 with slashes between the parts.
        if (yyyymmdd.Length != 8) return yyyymmdd;
        return $"{yyyymmdd.Substring(0, 4)}/{yyyymmdd.Substring(4, 2)}/{yyyymmdd.Substring(6)}";
    }

    private bool _isExpanded;
}

public sealed class SeriesItemVm : Notifier
{
    public required string SeriesUid  { get; init; }

    public StudyItemVm? Parent { get; set; }
    public string Description { get; init; } = "";
    public int?   SeriesNumber { get; init; }
    public string? Photometric { get; init; }
    public string? TransferSyntax { get; init; }

    public string TransferSyntaxText => LibraryPresenter.TransferSyntaxText(TransferSyntax);

    public string TransferSyntaxDetail => LibraryPresenter.TransferSyntaxDetail(TransferSyntax);

    public string? DeviceName { get; init; }
    public string SizeText    { get; init; } = "";

    public bool     CanConvert { get; init; }
    public string? InputKind { get; init; }

    /// <summary>
    /// Any non-null InputKind marks the series as generic.
    /// </summary>
    public bool IsGeneric => InputKind is not null;

    public string? DisabledReason    { get; init; }
    public string? OriginalNameTip   { get; init; }
    public string? OriginalName      { get; init; }
    public string? KindLine          { get; init; }
    public string? FilePath          { get; init; }

    public string? DeviceKey { get; init; }
    public int     Rows      { get; init; }
    public int     Columns   { get; init; }
    public string  TemplateKey => MaskTemplateKey.For(DeviceKey, Columns, Rows);

    public int    FrameCount { get; init; }
    public string CountText  { get; init; } = "";

    public bool IsMultiFrame { get; init; }

    public bool IsSequence { get; init; }

    public string PatientId { get; init; } = "";
    public string StudyDate { get; init; } = "";

    public string? Title => SeriesNumber is null ? Description : $"#{SeriesNumber}　{Description}";

    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        // The parent is recomputed only when the value actually changes.
        set { if (Set(ref _isChecked, value)) Parent?.RefreshFromChildren(); }
    }

    /// <summary>
    /// Used by the parent for bulk updates: it still notifies the UI but skips the parent refresh.
    /// </summary>
    internal void SetCheckedSilently(bool value)
    {
        if (_isChecked == value) return;
        _isChecked = value;
        Raise(nameof(IsChecked));
    }
}
