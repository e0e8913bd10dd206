/*
 * View model for the license screen. ApplyStatus copies one LicenseStatus into the bound text and
 * flag properties. The static helpers are also used by other screens: ExpiresDate formats the
 * expiry, and SplitCodes breaks the pasted input into one code per line. For example, "A\r\n\r\n B
 * " gives ["A", "B"], because empty lines are dropped and each line is trimmed.
 */
using System.Globalization;
using Cine.Core.Licensing;

namespace Cine.App.ViewModels;

/// <summary>ライセンス画面の表示データ。</summary>
public sealed class LicenseViewModel : Notifier
{
    private string _codeInput = "";
    private string _resultText = "";
    private bool _resultIsError;
    private string _machineCode = "";
    private string _statusText = "";
    private string _expiresText = "";
    /// <summary>
    /// Starts true, so a window opened without a manager explains the trial.
    /// </summary>
    private bool _showTrialExplain = true;

    /// <summary>入力欄のコード（複数行可）。</summary>
    public string CodeInput { get => _codeInput; set => Set(ref _codeInput, value ?? ""); }

    /// <summary>アクティベートなどの結果の文。</summary>
    public string ResultText { get => _resultText; set => Set(ref _resultText, value); }

    public bool ResultIsError { get => _resultIsError; set => Set(ref _resultIsError, value); }

    /// <summary>この PC の機械コード（表示とコピー用）。</summary>
    public string MachineCode { get => _machineCode; set => Set(ref _machineCode, value); }

    /// <summary>状態の一行。</summary>
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    /// <summary>期限の日付（yyyy/MM/dd）。期限の無いときは空。</summary>
    public string ExpiresText { get => _expiresText; set => Set(ref _expiresText, value); }

    /// <summary>体験版の説明を出すか（ライセンスが無いとき）。</summary>
    public bool ShowTrialExplain { get => _showTrialExplain; set => Set(ref _showTrialExplain, value); }

    /// <summary>状態を表示に反映する。</summary>
    public void ApplyStatus(LicenseStatus status)
    {
        // The status line uses the same text as the main window, so both screens word a status the
        // same way.
        StatusText = MainViewModel.LicenseTextFor(status);
        // ExpiresDate gives a date only when ExpiresAt has a value and the status is not
        // unlimited. It formats with the invariant culture, so the separators stay slashes on
        // every locale.
        ExpiresText = ExpiresDate(status);
        MachineCode = status.MachineCode;
        // The trial explanation is shown only in the NoLicense state. Every other state hides it,
        // including an expired or unlimited one.
        ShowTrialExplain = status.State == LicenseState.NoLicense;
    }

    /// <summary>期限の日付（yyyy/MM/dd）。期限の無いデモとライセンスの無いときは空。</summary>
    public static string ExpiresDate(LicenseStatus status) =>
        status.ExpiresAt is { } at && !status.IsUnlimited ? at.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// 入力をコードごとに分ける。1 行に 1 つ、空の行は捨てる（行の中の空白はコードの区切りとして
    /// LicenseCode が読み飛ばす）。
    /// </summary>
    public static IReadOnlyList<string> SplitCodes(string input) =>
        (input ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
