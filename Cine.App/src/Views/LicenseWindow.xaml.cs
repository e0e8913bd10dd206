/*
 * Drives the license dialog: it shows status through a LicenseViewModel set as DataContext,
 * activates codes typed by the user, copies the machine code, and opens the purchase and referral
 * pages. Without a LicenseManager, as in the parameterless constructor, status is never loaded and
 * activation only reports success. Each action reports through ShowResult, and Changed tells the
 * caller that at least one code was accepted.
 */
using System.Windows;
using Cine.App.Help;
using Cine.App.Localization;
using Cine.App.ViewModels;
using Cine.Core.Diagnostics;
using Cine.Core.Licensing;

namespace Cine.App.Views;

/// <summary>
/// ライセンス / 購入確認ウィンドウ。
///
/// <para>
/// 状態表示・アクティベーションのUIを提供する。
/// 機械コードの表示とコピー、コードの入力とアクティベート、
/// 購入ページと紹介コードのページへの導線。
/// </para>
/// </summary>
public partial class LicenseWindow : Window
{
    /// <summary>
    /// Null means a preview with no license state to read or change.
    /// </summary>
    private readonly LicenseManager? _manager;

    public LicenseWindow() : this(null)
    {
    }

    public LicenseWindow(LicenseManager? manager)
    {
        InitializeComponent();
        WindowFit.Attach(this);
        _manager = manager;

        Model = new LicenseViewModel();
        DataContext = Model;

        ActivateButton.Click += (_, _) => ActivateCodes();
        CopyButton.Click += (_, _) => CopyMachineCode();
        BuyButton.Click += (_, _) => OpenBuyPage();
        RefButton.Click += (_, _) => OpenRefPage();
        CloseButton.Click += (_, _) => Close();

        if (_manager is not null)
        {
            Model.ApplyStatus(_manager.GetStatus());
        }
    }

    /// <summary>表示する状態とフラグ。</summary>
    public LicenseViewModel Model { get; }

    /// <summary>操作の記録。渡さない（単独テスト）ときは書かない。</summary>
    public OperationLog? Operations { get; init; }

    /// <summary>コードが受け付けられて、状態が変わったか。</summary>
    public bool Changed { get; private set; }

    /// <summary>欄のコードをすべてアクティベートする。</summary>
    private void ActivateCodes()
    {
        // One input may yield several codes; each is activated on its own, so a pasted batch can
        // partly succeed.
        var codes = LicenseViewModel.SplitCodes(Model.CodeInput);
        if (codes.Count == 0)
        {
            ShowResult(Loc.S("License_Result_Empty"), error: true);
            return;
        }

        if (_manager is null)
        {
            // 状態を持たないプレビューでは受け付けたことにだけする。
            ShowResult(Loc.F("License_Result_Ok", codes.Count), error: false);
            return;
        }

        // Rejected codes are collected rather than stopping the loop, so later valid codes are
        // still tried.
        var accepted = 0;
        var bad = new List<string>();
        foreach (var code in codes)
        {
            var result = _manager.Activate(code);
            if (result.Success)
            {
                accepted++;
            }
            else
            {
                bad.Add(code);
            }
        }

        // Status is reloaded after all attempts, even when none succeeded.
        Model.ApplyStatus(_manager.GetStatus());
        if (accepted > 0)
        {
            Changed = true;
            // The input is cleared only when something was accepted, so a fully rejected entry
            // stays in the field for correction; after a partial success the rejected codes leave
            // the field but are named in the message.
            Model.CodeInput = "";
        }

        // Three outcomes: all accepted; some accepted, shown as an error with the count and the
        // rejected codes joined by a slash; none accepted.
        if (accepted > 0 && bad.Count == 0)
        {
            ShowResult(Loc.F("License_Result_Ok", accepted), error: false);
        }
        else if (accepted > 0)
        {
            ShowResult(
                Loc.F("License_Result_Partial", accepted)
                    + "\n" + Loc.F("License_Result_Bad", string.Join(" / ", bad)),
                error: true);
        }
        else
        {
            ShowResult(Loc.F("License_Result_Bad", string.Join(" / ", bad)), error: true);
        }
    }

    /// <summary>購入ページを開く。</summary>
    private void OpenBuyPage()
    {
        const string buyUrl = HelpLinks.BuyPage;
        if (HelpLinks.OpenUrl(buyUrl, out var error))
        {
            Operations?.Add("購入ページを開いた（ブラウザ）");
        }
        else
        {
            // A null error is logged as unknown, and a message built from the URL is shown.
            Operations?.Add($"ブラウザを開けなかった（購入ページ・{error ?? "不明"}）");
            ShowResult(HelpLinks.BrowserFailedText(buyUrl), error: true);
        }
    }

    /// <summary>紹介コードのページを開く。</summary>
    private void OpenRefPage()
    {
        const string refUrl = HelpLinks.RefPage;
        if (HelpLinks.OpenUrl(refUrl, out var error))
        {
            Operations?.Add("紹介コードのページを開いた（ブラウザ）");
        }
        else
        {
            Operations?.Add($"ブラウザを開けなかった（紹介コードのページ・{error ?? "不明"}）");
            ShowResult(HelpLinks.BrowserFailedText(refUrl), error: true);
        }
    }

    /// <summary>機械コードをクリップボードにコピーする。</summary>
    private void CopyMachineCode()
    {
        try
        {
            Clipboard.SetText(Model.MachineCode);
            ShowResult(Loc.S("License_Copied"), error: false);
        }
        catch
        {
            // クリップボードが使えない環境では黙る（コピーはできないが、機械コードは画面に出ている）。
        }
    }

    private void ShowResult(string message, bool error)
    {
        Model.ResultText = message;
        Model.ResultIsError = error;
        // Both colors follow the error flag: fixed colors for the box, and the DangerBrush or
        // TextBrush resource for the text; FindResource throws if the resource is missing.
        ResultBox.Background = error
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x4A, 0x2B, 0x26))
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x25, 0x3B, 0x2E));
        ResultText.Foreground = error
            ? (System.Windows.Media.Brush)FindResource("DangerBrush")
            : (System.Windows.Media.Brush)FindResource("TextBrush");
    }

    /// <summary>E2E/引数用: 任意の結果文言を表示する。</summary>
    internal void ShowResultForShot(string message, bool error) => ShowResult(message, error);
}
