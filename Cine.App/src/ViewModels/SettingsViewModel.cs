/*
 * Holds the texts shown in the settings window as bindable properties that the host fills in.
 * These cover version, storage, template counts, license, expiry, machine code and a notice. Each
 * template count drives a localized delete-button text and a flag telling whether any templates
 * exist. The expiry and notice strings each switch a Has flag as they become empty or non-empty,
 * so their rows can hide.
 */
using Cine.App.Localization;

namespace Cine.App.ViewModels;

/// <summary>设置窗口的数据：版本、存储、模板数、授权状态。</summary>
public sealed class SettingsViewModel : Notifier
{
    public string VersionText { get => _versionText; set => Set(ref _versionText, value); }
    private string _versionText = "";

    public string StorageText { get => _storageText; set => Set(ref _storageText, value); }
    private string _storageText = "";

    public string StorageCounts { get => _storageCounts; set => Set(ref _storageCounts, value); }
    private string _storageCounts = "";

    // 已保存的遮盖模板数，决定「删除模板」按钮的文字和可见性。
    public int TemplateCount
    {
        get => _templateCount;
        set
        {
            // Set returns false when the count is unchanged, so dependents are raised only on a
            // real change.
            if (!Set(ref _templateCount, value)) return;
            Raise(nameof(DeleteTemplatesText));
            Raise(nameof(HasTemplates));
        }
    }
    private int _templateCount;
    /// <summary>
    /// The count is inserted into the localized button text; HasTemplates is false at 0.
    /// </summary>
    public string DeleteTemplatesText => Loc.F("Settings_DeleteTemplates", _templateCount);
    public bool HasTemplates => _templateCount > 0;

    public int GenericTemplateCount
    {
        get => _genericTemplateCount;
        set
        {
            // Same pattern as TemplateCount, but for generic templates.
            if (!Set(ref _genericTemplateCount, value)) return;
            Raise(nameof(DeleteGenericTemplatesText));
            Raise(nameof(HasGenericTemplates));
        }
    }
    private int _genericTemplateCount;
    public string DeleteGenericTemplatesText => Loc.F("Settings_DeleteGenericTemplates", _genericTemplateCount);
    public bool HasGenericTemplates => _genericTemplateCount > 0;

    public string LicenseText { get => _licenseText; set => Set(ref _licenseText, value); }
    private string _licenseText = "";

    /// <summary>到期时间；为空时那行整个隐藏</summary>
    public string ExpiresText { get => _expiresText; set { if (Set(ref _expiresText, value)) Raise(nameof(HasExpires)); } }
    private string _expiresText = "";
    public bool HasExpires => !string.IsNullOrEmpty(_expiresText);

    /// <summary>本机机器码。</summary>
    public string MachineCode { get => _machineCode; set => Set(ref _machineCode, value); }
    private string _machineCode = "";

    /// <summary>
    /// Read from localization on every access.
    /// </summary>
    public string CompanyText => Loc.S("Settings_Company");

    /// <summary>
    /// A fixed value, not taken from localization.
    /// </summary>
    public string SupportMail => "support@vendor.example";

    /// <summary>面板上的提示，如存盘失败。空 = 没话说</summary>
    public string Notice { get => _notice; set { if (Set(ref _notice, value)) Raise(nameof(HasNotice)); } }
    private string _notice = "";
    public bool HasNotice => !string.IsNullOrEmpty(_notice);
}
