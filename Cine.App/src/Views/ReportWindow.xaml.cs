/*
 * Problem-report window. ErrorReport builds the report text from the error, data snapshot,
 * operation list and conditions given to the constructor. The constructor keeps those inputs so
 * that Save can build the report again with the user's note added. After a save succeeds, the
 * window clears the warning and shows a saved notice. After a save fails, it shows the exception
 * message as a warning instead.
 */
using System.Text;
using System.Windows;
using Cine.App.ViewModels;
using Cine.Core.Diagnostics;
using Microsoft.Win32;

namespace Cine.App.Views;

/// <summary>
/// 問題報告の画面。
///
/// <para>
/// 報告ファイルの中身（患者情報・パスを除いたもの）をそのまま見せ、補足を書き足して
/// 保存してもらう。送るのは利用者自身（メール）で、アプリからは何も送らない。
/// </para>
/// </summary>
public partial class ReportWindow : Window
{
    /// <summary>
    /// The report inputs are kept unchanged so that every save rebuilds the report from the same
    /// data.
    /// </summary>
    private readonly Exception? _error;
    private readonly DataStructureSnapshot? _data;
    private readonly IReadOnlyList<string> _operations;
    private readonly IReadOnlyList<KeyValuePair<string, string>>? _conditions;

    public ReportWindow(Exception? error, DataStructureSnapshot? data, IReadOnlyList<string> operations,
        IReadOnlyList<KeyValuePair<string, string>>? conditions, bool crash)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        _error = error;
        _data = data;
        _operations = operations;
        _conditions = conditions;

        // The heading and intro text depend on crash; the rest of the model is the same for both
        // cases.
        Model = new ReportViewModel
        {
            IsCrash = crash,
            HeadingText = crash ? "想定していない問題が起きました" : "問題を報告する",
            IntroText = crash
                ? "作業中の内容は保存されていないことがあります。下の報告を保存して送っていただけると、原因を調べられます。"
                : "下の報告を保存して送っていただけると、原因を調べられます。",
            // The note is added only when saving, so the text shown is the report without it.
            ReportText = ErrorReport.Build(error, data, operations, conditions),
            MailText = $"保存したファイルを {ErrorReport.SupportMailAddress} へメールで送ってください。",
        };
        DataContext = Model;

        SaveButton.Click += (_, _) => Save();
        CloseButton.Click += (_, _) => Close();
        // ExitButton and CloseButton do the same thing: both just close the window.
        ExitButton.Click += (_, _) => Close();
    }

    public ReportViewModel Model { get; }

    /// <summary>補足を入れた報告を、利用者が選んだ場所へ保存する。</summary>
    private void Save()
    {
        var dialog = new SaveFileDialog
        {
            FileName = ErrorReport.SuggestFileName(),
            DefaultExt = ".txt",
            Filter = "テキスト (*.txt)|*.txt",
        };
        // Cancelling the dialog returns without touching the model.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // new UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(dialog.FileName,
                ErrorReport.Build(_error, _data, _operations, _conditions, Model.UserNote), new UTF8Encoding(true));
            ShowSaved(Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the window stays open and the user can try another
            // location.
            Model.Warning = "保存できませんでした: " + ex.Message;
        }
    }

    /// <summary>
    /// Clearing Warning first means a success after an earlier failure shows only the notice.
    /// </summary>
    private void ShowSaved(string fileName)
    {
        Model.Warning = "";
        Model.HasSaved = true;
        Model.Notice = $"保存しました: {fileName}";
    }

    /// <summary>E2E/引数用: 保存したあとの表示にする。</summary>
    internal void ShowSavedForShot(string fileName) => ShowSaved(fileName);
}
