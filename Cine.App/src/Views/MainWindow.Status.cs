/*
 * Runs the library tree's context menu and the two deletions, and refreshes the storage and
 * license displays. A right-click records the row under the pointer before the menu opens, so the
 * menu acts on that row and not on an older selection. DeleteFromList removes one study or series,
 * whether from the menu or the Delete key. DeleteCheckedFromList removes every checked series in
 * one store call. Both follow the same order: confirm, close the preview if it shows a removed
 * series, delete from the store, forget review results and ranges, delete copied files, then
 * reload and report.
 */
using System.Windows.Controls;
using Cine.App.ViewModels;
using Cine.Core.Dicom;
using System.Windows;
using System.Windows.Input;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.Core.Data;
using Cine.Core.Diagnostics;

namespace Cine.App.Views;

public partial class MainWindow
{
    private void OnTreeRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Runs on the preview event, so the row is selected before the context menu opens.
        // Clicking empty space stores null.
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        _rightClicked = true;
        _rightClickTarget = item?.DataContext;
        if (item is not null) { item.IsSelected = true; item.Focus(); }
    }

    /// <summary>押された要素から親をたどり、最初に見つかった T を返す。文字の一部など
    /// ContentElement は見た目の木に無いので、論理の木でたどる。</summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Parents of Visual and Visual3D come from the visual tree and all others from the logical
        // tree, because VisualTreeHelper.GetParent accepts only visuals. Returns null when the
        // root is reached without finding a T.
        while (current is not null && current is not T)
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    private void OnTreeContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The flag is used up here. A menu opened from the keyboard falls back to the selected
        // item.
        object? target = _rightClicked ? _rightClickTarget : StudyTree.SelectedItem;
        _rightClicked = false;

        int checkedCount = Model.CheckedSeriesForDelete().Count;
        DeleteCheckedMenu.Visibility = checkedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteCheckedMenuText.Text = Loc.F("Main_DeleteChecked", checkedCount);
        bool hasTreeItem = target is StudyItemVm or SeriesItemVm;
        DeleteFromListMenu.Visibility = hasTreeItem ? Visibility.Visible : Visibility.Collapsed;
        // Handled cancels the menu when there is neither a row nor a checked series to act on.
        if (_services is null || (!hasTreeItem && checkedCount == 0))
        {
            _menuTarget = null;
            e.Handled = true;
            return;
        }
        // Read later by the Delete from list click.
        _menuTarget = hasTreeItem ? target : null;
    }

    /// <summary>Delete キーでも、行を右クリックしたときと同じに［一覧から削除］をする。</summary>

    private void OnTreeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        if (StudyTree.SelectedItem is not (StudyItemVm or SeriesItemVm)) return;
        e.Handled = true;
        DeleteFromList(StudyTree.SelectedItem);
    }

    /// <summary>行を一覧から消す。写したファイルも、作業場所から消す。
    /// もとに戻す手はない。</summary>

    private void DeleteFromList(object? target)
    {
        if (_services is null) return;
        if (target is not (StudyItemVm or SeriesItemVm)) return;
        StopPlayback();
        StudyItemVm? study = target as StudyItemVm;
        SeriesItemVm? oneSeries = target as SeriesItemVm;
        string scope = study is not null
            ? Loc.F("Main_DeleteStudyConfirm", study.Series.Count)
            : Loc.F("Main_DeleteSeriesConfirm", oneSeries!.Title);
        if (study is null && oneSeries!.Parent is { } owner && owner.Series.Count <= 1)
            scope += "\n\n" + Loc.S("Main_DeleteSeriesLastNote");   // その1本だけの削除は検査ごと無くなる（その旨をはじめに見せる）
        var message = scope + "\n\n" + Loc.S("Main_DeleteFilesNote");
        // Cancel is the default button, and only OK continues.
        if (System.Windows.MessageBox.Show(this, message, Loc.S("Main_DeleteFromList"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        // UIDs are taken from the view models before the store changes.
        var removedKeys = study is not null
            ? study.Series.Select(s => s.SeriesUid).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal) { oneSeries!.SeriesUid };
        // When the preview shows a removed series, it is closed, disposing its player, before the
        // store delete.
        if (Model.SelectedSeries is { } selected && removedKeys.Contains(selected.SeriesUid))
            CloseSeries();

        RemovedEntries removed;
        try
        {
            // A store failure records the problem and stops, leaving reviews, ranges and files as
            // they were.
            removed = study is not null
                ? _services.Library.DeleteStudy(study.StudyUid)
                : _services.Library.DeleteSeries(oneSeries!.SeriesUid);
        }
        catch (Exception ex)
        {
            _services.RecordProblem("一覧から削除", ex);
            Model.StatusMessage = Loc.F("Main_DeleteFailed", ex.Message);
            return;
        }
        foreach (var key in removedKeys) _reviewed.Remove(key);
        Model.ForgetRanges(removedKeys);
        // The file paths returned by the store are cleaned up against the work directory. The
        // result counts Deleted and Failed files.
        var fileResult = WorkAreaCleaner.DeleteFilesUnder(removed.FilePaths, AppServices.WorkDirectory);
        ReloadLibrary();
        UpdateStorageText();
        var subject = study is not null ? "検査" : $"シリーズ [{SeriesKey(oneSeries!)}]";
        var detail = $"（シリーズ {removed.Series}・画像 {removed.Instances}"
                     + $"・作業領域のコピー {fileResult.Deleted} 件"
                     + (study is null && removed.Studies > 0 ? "・シリーズが0本になった検査も" : "") + "）";
        if (fileResult.Complete)
        {
            Log($"一覧から削除: {subject}{detail}");
            // A single-series delete that emptied its study (Studies > 0) is reported as a study
            // deletion.
            Model.StatusMessage = study is not null || removed.Studies > 0
                ? Loc.S("Main_DeletedStudy")
                : Loc.S("Main_DeletedSeries");
        }
        else
        {
            // Leftover copies turn the log line into a warning and the status into a short and a
            // long text with the failed count.
            _services.Operations.Warn(
                $"一覧から削除: {subject}{detail} / 作業領域のコピーを消せなかった"
                + $"（{fileResult.Failed} 件・{fileResult.ErrorType ?? "不明"}）");
            Model.SetStatus(Loc.F("Main_DeletePartialShort", fileResult.Failed),
                            Loc.F("Main_DeletePartial", fileResult.Failed));
        }
    }

    private void DeleteCheckedFromList()
    {
        if (_services is null) return;
        var targets = Model.CheckedSeriesForDelete();
        if (targets.Count == 0) return;
        StopPlayback();
        var emptied = Model.StudiesEmptiedBy(targets);   // 削除のあとで数えると 0 と読んでしまう
        var message = MainViewModel.DeleteCheckedConfirmText(targets.Count, emptied);
        if (System.Windows.MessageBox.Show(this, message, Loc.S("Main_DeleteFromList"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        var removedKeys = targets.Select(s => s.SeriesUid).ToHashSet(StringComparer.Ordinal);
        if (Model.SelectedSeries is { } selected && removedKeys.Contains(selected.SeriesUid))
            CloseSeries();

        RemovedEntries removed;
        // One call removes all checked series. Failures are handled the same way as for a single
        // delete.
        try { removed = _services.Library.DeleteSeriesMany(removedKeys); }
        catch (Exception ex)
        {
            _services.RecordProblem("一覧からまとめて削除", ex);
            Model.StatusMessage = Loc.F("Main_DeleteFailed", ex.Message);
            return;
        }
        foreach (var key in removedKeys) _reviewed.Remove(key);
        Model.ForgetRanges(removedKeys);
        var fileResult = WorkAreaCleaner.DeleteFilesUnder(removed.FilePaths, AppServices.WorkDirectory);
        ReloadLibrary();
        UpdateStorageText();
        string detail = $"（シリーズ {removed.Series}・画像 {removed.Instances}"
                        + $"・作業領域のコピー {fileResult.Deleted} 件"
                        + $"・検査も {removed.Studies}）";
        if (fileResult.Complete)
        {
            Log($"一覧からまとめて削除: チェックした {targets.Count} シリーズ{detail}");
            Model.StatusMessage = Loc.F("Main_DeletedChecked", removed.Series);
        }
        else
        {
            _services.Operations.Warn(
                $"一覧からまとめて削除: {detail} / 作業領域のコピーを消せなかった"
                + $"（{fileResult.Failed} 件・{fileResult.ErrorType ?? "不明"}）");
            Model.SetStatus(Loc.F("Main_DeletePartialShort", fileResult.Failed),
                            Loc.F("Main_DeletePartial", fileResult.Failed));
        }
    }

    // ========= 状態表示 =========

    /// <summary>作業領域の使用量を表示する。</summary>
    public void UpdateStorageText()
    {
        if (_services is null) return;
        Model.StorageText = Loc.F("Main_Storage", AppServices.FormatBytes(_services.GetStorageBytes()));
    }

    // ========= 設定・ライセンス =========

    private void RefreshLicense()
    {
        if (_services is null) return;
        var status = _services.License.GetStatus();
        // The status goes into the model before the chip is recoloured, since
        // ApplyLicenseChipColor reads Model.LicenseWarn.
        Model.ApplyLicense(status);
        ApplyLicenseChipColor();
    }
}
