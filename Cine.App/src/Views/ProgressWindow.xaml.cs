using System.Windows;
using Cine.App.Import;

namespace Cine.App.Views;

/// <summary>
/// 取り込みの進み具合（モードレス）。
///
/// <para>
/// ［中止］と閉じるボタンは <see cref="Token"/> を取り消すだけで、窓は取り込みが
/// 終わって呼び出し側が <see cref="Finish"/> を呼ぶまで残る。
/// </para>
/// </summary>
public partial class ProgressWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _finished;

    public ProgressWindow()
    {
        InitializeComponent();
        WindowFit.Attach(this);

        CancelButton.Click += (_, _) => RequestCancel();
        Closing += (_, e) =>
        {
            // Closing by the title bar cancels like the button; the window itself stays until
            // Finish, so the work never runs on without its progress.
            if (_finished) return;
            e.Cancel = true;
            RequestCancel();
        };
    }

    /// <summary>［中止］で取り消される。</summary>
    public CancellationToken Token => _cancel.Token;

    /// <summary>場面と数を表示する。Progress&lt;ImportProgress&gt; に渡す。</summary>
    public void Report(ImportProgress progress)
    {
        // Once cancelled, the window keeps saying so until the work stops.
        if (_cancel.IsCancellationRequested) return;
        PhaseText.Text = progress.Phase switch
        {
            // While scanning, Total is the number of files seen so far, not a total to reach.
            ImportPhase.Scanning => $"DICOM を探しています（見つけた {progress.Done} 件 / 見たファイル {progress.Total} 件）",
            ImportPhase.Copying => $"作業場所へ写しています（{progress.Done} / {progress.Total}）",
            ImportPhase.Fingerprinting => $"同じファイルが無いか確かめています（{progress.Done} / {progress.Total}）",
            _ => "一覧に登録しています",
        };
        DetailText.Text = progress.Detail ?? "";
        bool counted = progress.Phase is ImportPhase.Copying or ImportPhase.Fingerprinting && progress.Total > 0;
        Bar.IsIndeterminate = !counted;
        if (counted)
        {
            Bar.Maximum = progress.Total;
            Bar.Value = progress.Done;
        }
    }

    /// <summary>取り込みが終わったので閉じる（取り消しはしない）。</summary>
    public void Finish()
    {
        _finished = true;
        Close();
    }

    /// <summary>E2E/引数用: 任意の場面を表示する。見本には待つ取り込みが無いので、撮ったあと閉じられる。</summary>
    internal void ShowStateForShot(ImportProgress progress)
    {
        _finished = true;
        Report(progress);
    }

    private void RequestCancel()
    {
        if (_cancel.IsCancellationRequested) return;
        _cancel.Cancel();
        CancelButton.IsEnabled = false;
        PhaseText.Text = "中止しています…";
    }
}
