/*
 * Settings window. Refresh reads the storage size, study and series counts, template counts and
 * license status from AppServices into the bound model. Each action asks for confirmation, changes
 * the data, writes to the operation log and then calls Refresh, so the numbers shown always follow
 * the change. With no services, every action except opening the license screen returns at once,
 * and Refresh leaves the model as the caller set it.
 */
using System.Windows;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Data;

namespace Cine.App.Views;

/// <summary>
/// 設定画面。版・保存場所の使用量と件数・テンプレートの数と削除・ライセンスの状態を見せる。
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// When null, the window is a preview: the fields keep what the caller sets.
    /// </summary>
    private readonly AppServices? _services;

    /// <summary>
    /// The parameterless constructor passes null, which gives the preview mode.
    /// </summary>
    public SettingsWindow() : this(null)
    {
    }

    public SettingsWindow(AppServices? services)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        _services = services;

        Model = new SettingsViewModel
        {
            VersionText = "SYNOVEL cine " + typeof(SettingsWindow).Assembly.GetName().Version,
        };
        DataContext = Model;

        ClearLibraryButton.Click += (_, _) => ClearLibrary();
        DeleteTemplatesButton.Click += (_, _) => DeleteTemplates(generic: false);
        DeleteGenericTemplatesButton.Click += (_, _) => DeleteTemplates(generic: true);
        LicenseButton.Click += (_, _) => OpenLicense();
        CloseButton.Click += (_, _) => Close();

        // Refresh runs last, after the model is bound and the buttons are wired, so the first load
        // fills the bound fields.
        Refresh();
    }

    public SettingsViewModel Model { get; }

    /// <summary>一覧を消したか（呼び出し側は確認済みの印と範囲を忘れ、一覧を読み直す）。</summary>
    public bool LibraryCleared { get; private set; }

    /// <summary>件数・使用量・ライセンスを読み直す。</summary>
    private void Refresh()
    {
        // In preview mode the fields keep the values the caller set.
        if (_services is null) return;
        try
        {
            Model.StorageText = Loc.F("Settings_StorageUsed", AppServices.FormatBytes(_services.GetStorageBytes()));
            // The two counts come from a single query.
            var (studies, series) = _services.Library.CountStudiesAndSeries();
            Model.StorageCounts = Loc.F("Settings_Storage_Counts", studies, series);
            Model.TemplateCount = _services.MaskTemplates.CountTemplates();
            Model.GenericTemplateCount = _services.MaskTemplates.CountGenericTemplates();
            var status = _services.License.GetStatus();
            Model.LicenseText = MainViewModel.LicenseTextFor(status);
            var expires = LicenseViewModel.ExpiresDate(status);
            // The label is added only when ExpiresDate returned a date, so an unlimited license or
            // no license leaves the line empty.
            Model.ExpiresText = expires.Length > 0 ? Loc.S("License_Expires") + "  " + expires : "";
            Model.MachineCode = status.MachineCode;
        }
        catch (Exception ex)
        {
            // A failure at any step stops the rest of the refresh; the fields already set keep
            // their new values.
            _services.RecordProblem("設定の読み込み", ex);
            Model.Notice = ex.Message;
        }
    }

    /// <summary>取り込んだ検査をすべて一覧から消し、作業場所の写しも消す。</summary>
    private void ClearLibrary()
    {
        if (_services is null) return;
        // The default button is Cancel, so pressing Enter does not clear the list.
        if (MessageBox.Show(this,
                "取り込んだ検査をすべて一覧から消します。作業場所へ写したファイルも消えます。\n元のフォルダやメディアのファイルは消えません。",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        try
        {
            var removed = _services.Library.Clear();
            int studies = removed.Studies;
            // LibraryCleared is set as soon as the database rows are gone, before the file
            // deletion, so it stays true even if deleting the copies throws.
            LibraryCleared = true;
            // Only copies under the work directory are deleted; source files elsewhere stay.
            var files = WorkAreaCleaner.DeleteFilesUnder(removed.FilePaths, AppServices.WorkDirectory);
            // A partial deletion is logged as a warning with the failed count and the error type,
            // or "不明" when no type is known.
            if (files.Complete)
                _services.Operations.Add($"一覧をすべて消した（検査 {studies}・作業領域のコピー {files.Deleted} 件）");
            else
                _services.Operations.Warn($"一覧をすべて消した（検査 {studies}）/ 作業領域のコピーを消せなかった"
                    + $"（{files.Failed} 件・{files.ErrorType ?? "不明"}）");
        }
        catch (Exception ex)
        {
            _services.RecordProblem("一覧をすべて消す", ex);
            Model.Notice = ex.Message;
        }
        // Refresh runs whether or not the clear succeeded, so the counts show what actually
        // remains.
        Refresh();
    }

    /// <summary>装置ごとの、または名前つきのテンプレートをすべて消す。</summary>
    private void DeleteTemplates(bool generic)
    {
        if (_services is null) return;
        // The confirmation text comes from the model and depends on which set of templates is
        // being deleted.
        var text = generic ? Model.DeleteGenericTemplatesText : Model.DeleteTemplatesText;
        if (MessageBox.Show(this, text + "\nもとに戻す手はありません。", Title,
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        try
        {
            // generic chooses between the named templates and the per-device templates; the
            // returned count goes into the log line.
            int removed = generic
                ? _services.MaskTemplates.DeleteAllGenericTemplates()
                : _services.MaskTemplates.DeleteAllTemplates();
            _services.Operations.Add($"{(generic ? "名前つき" : "装置")}テンプレートをすべて消した（{removed} 件）");
        }
        catch (Exception ex)
        {
            _services.RecordProblem("テンプレートの削除", ex);
            Model.Notice = ex.Message;
        }
        Refresh();
    }

    /// <summary>ライセンス画面を開く。戻ったら状態を読み直す。</summary>
    private void OpenLicense()
    {
        // Without services, the license window gets a null manager and a null operation log.
        var window = new LicenseWindow(_services?.License) { Owner = this, Operations = _services?.Operations };
        window.ShowDialog();
        // Reloads after the dialog closes, because the license may have changed there.
        Refresh();
    }
}
