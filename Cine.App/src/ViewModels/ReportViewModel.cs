/*
 * View model for the report screen, opened either from a crash or by hand. Each setter raises a
 * change through Set. Notice, Warning and IsCrash also raise the derived property that depends on
 * them (HasNotice, HasWarning, IsManual), and only when Set reports a change. The view uses these
 * to show or hide the notice and warning boxes and to pick the crash or manual layout.
 */
namespace Cine.App.ViewModels;

/// <summary>
/// Report の表示モデル。クラッシュから開いたときと手動で開いたときで、同じ画面を少しだけ変えて使う。
/// </summary>
public sealed class ReportViewModel : Notifier
{
    private bool _isCrash;
    private bool _hasSaved;
    private string _headingText = "";
    private string _introText = "";
    private string _reportText = "";
    private string _userNote = "";
    private string _notice = "";
    private string _warning = "";
    private string _mailText = "";

    /// <summary>見出しの一行。</summary>
    public string HeadingText { get => _headingText; set => Set(ref _headingText, value); }

    /// <summary>冒頭の案内。</summary>
    public string IntroText { get => _introText; set => Set(ref _introText, value); }

    /// <summary>レポート本文。</summary>
    public string ReportText { get => _reportText; set => Set(ref _reportText, value); }

    /// <summary>レポートに書き足すメモ。</summary>
    public string UserNote { get => _userNote; set => Set(ref _userNote, value); }

    /// <summary>案内。</summary>
    public string Notice { get => _notice; set { if (Set(ref _notice, value)) Raise(nameof(HasNotice)); } }

    /// <summary>案内があるか（案内の欄を出すかの制御）。</summary>
    public bool HasNotice => !string.IsNullOrEmpty(_notice);

    /// <summary>警告。空なら警告欄を畳む。</summary>
    public string Warning { get => _warning; set { if (Set(ref _warning, value)) Raise(nameof(HasWarning)); } }

    /// <summary>警告があるか（警告欄を出すかの制御）。</summary>
    public bool HasWarning => !string.IsNullOrEmpty(_warning);

    /// <summary>メールの下書き。</summary>
    public string MailText { get => _mailText; set => Set(ref _mailText, value); }

    /// <summary>クラッシュから開いたか。</summary>
    public bool IsCrash
    {
        get => _isCrash;
        // IsManual has no field of its own, so its change is raised here whenever the crash flag
        // really changes.
        set { if (Set(ref _isCrash, value)) Raise(nameof(IsManual)); }
    }

    /// <summary>手動から開いたか。</summary>
    public bool IsManual => !_isCrash;

    /// <summary>ファイルへの保存ができたか。</summary>
    public bool HasSaved { get => _hasSaved; set => Set(ref _hasSaved, value); }
}
