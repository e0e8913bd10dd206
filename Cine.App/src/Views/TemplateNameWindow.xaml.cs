using System.Windows;
using Cine.App.ViewModels;

namespace Cine.App.Views;

/// <summary>
/// 名前つきテンプレート（画像の大きさごと）を保存するときの名前の入力。
/// </summary>
public partial class TemplateNameWindow : Window
{
    public TemplateNameWindow(TemplateNameViewModel model)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        Model = model;
        DataContext = Model;

        OkButton.Click += (_, _) =>
        {
            // A refused name leaves the window open with the reason shown.
            if (!Model.TryApply(out var name)) return;
            Result = name;
            DialogResult = true;
        };
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    public TemplateNameViewModel Model { get; }

    /// <summary>保存に使う名前。［保存］で決まらなければ null。</summary>
    public string? Result { get; private set; }
}
