using System.Windows;
using Cine.App.ViewModels;

namespace Cine.App.Views;

/// <summary>
/// 動画の範囲を開始・終了の時刻で指定する小窓。
/// </summary>
public partial class TimeRangeWindow : Window
{
    public TimeRangeWindow(TimeRangeViewModel model)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        Model = model;
        DataContext = Model;

        OkButton.Click += (_, _) => Apply();
        Loaded += (_, _) => { StartBox.Focus(); StartBox.SelectAll(); };
    }

    public TimeRangeViewModel Model { get; }

    /// <summary>［OK］で決まった範囲。決まっていなければ null。</summary>
    public FrameRange? Result { get; private set; }

    /// <summary>入力を範囲へ直す。読めなければ理由を見せて窓は開いたまま。</summary>
    public void Apply()
    {
        if (!Model.TryApply(out var range)) return;
        Result = range;
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, so it is closed instead.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }
}
