/*
 * Rebuilds the library tree from the store while keeping checks and the selected series, both
 * matched by series UID. Tree selection opens or closes the preview. ShowSeriesInfo fills the info
 * panel and shows a dash for missing values.
 */
using System.Windows;
using System.Windows.Controls;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;

namespace Cine.App.Views;

public partial class MainWindow
{
    /// <summary>一覧を読み直す。チェックと選んでいたシリーズは、読み直した一覧へ戻す。</summary>
    public void ReloadLibrary()
    {
        if (_services is null) return;
        // Checks and the selection are read before Fill runs.
        var checkedUids = Model.Studies.SelectMany(s => s.Series)
            .Where(x => x.IsChecked)
            .Select(x => x.SeriesUid)
            .ToHashSet(StringComparer.Ordinal);
        var selectedUid = Model.SelectedSeries?.SeriesUid;
        var studies = _services.Library.GetStudies(Model.SelectedSort?.Value ?? default(LibraryStore.StudyListSort));
        LibraryPresenter.Fill(Model, studies);
        foreach (var series in Model.Studies.SelectMany(s => s.Series))
        {
            // A series is re-checked only if it can still be converted.
            if (series.CanConvert && checkedUids.Contains(series.SeriesUid))
                series.IsChecked = true;
        }
        if (selectedUid is not null)
        {
            var reselected = Model.Studies.SelectMany(s => s.Series)
                .FirstOrDefault(x => x.SeriesUid == selectedUid);
            // A series that is found again is reselected without reopening the player. One that
            // has vanished closes the preview.
            if (reselected is not null)
            {
                Model.SelectedSeries = reselected;
                ShowSeriesInfo(reselected);
                return;
            }
            CloseSeries();   // 選んでいたシリーズが一覧から無くなった
        }
    }

    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is StudyItemVm)
        {
            // 検査の行を選んだら、開いていたプレビューを閉じる。
            if (Model.SelectedSeries is not null)
            {
                CloseSeries();
                Log("検査の行を選んだのでプレビューを閉じた");
            }
            return;
        }
        // Selecting a series sets it, shows its info and opens it for preview, in that order.
        if (e.NewValue is not SeriesItemVm series) return;
        Model.SelectedSeries = series;
        ShowSeriesInfo(series);
        OpenSeries(series);
    }

    /// <summary>選んだシリーズの情報欄（大きさ・色の表し方・転送構文・装置）を出す。</summary>
    public void ShowSeriesInfo(SeriesItemVm? series)
    {
        InfoSize.Text = series?.SizeText is { Length: > 0 } size ? size : "—";
        InfoPhotometric.Text = series?.Photometric ?? "—";
        InfoTransfer.Text = series?.TransferSyntaxText is { Length: > 0 } syntax ? syntax : "—";
        // Tooltips are null rather than empty when there is nothing to show.
        InfoTransfer.ToolTip = series?.TransferSyntaxDetail is { Length: > 0 } syntaxDetail ? syntaxDetail : null;   // 正式名称（読めるときだけ）
        InfoDevice.Text = series?.DeviceName ?? "—";
        InfoDevice.ToolTip = series?.DeviceName is { Length: > 0 } device ? device : null;
    }
}
