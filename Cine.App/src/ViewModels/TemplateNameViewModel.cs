/*
 * Checks a template name typed by the user. The summary text is fixed at construction. Editing
 * NameText clears any error and re-raises the overwrite warning, which matches the normalized name
 * against existing names by exact ordinal comparison. TryApply is where errors are set and the
 * name to save is produced.
 */
using Cine.App.Localization;
using Cine.Core.Data;

namespace Cine.App.ViewModels;

/// <summary>
/// テンプレート名の入力欄の確認です。
/// 既存の名前と重なる時は上書きになることを示します。
/// </summary>
public sealed class TemplateNameViewModel : Notifier
{
    private readonly HashSet<string> _existing;
    private string _nameText;
    private string _errorText = "";

    public TemplateNameViewModel(string initialName, string sizeText, int rectCount,
        bool hasCrop, IEnumerable<string> existingNames)
    {
        _nameText = initialName ?? "";
        _existing = new HashSet<string>(existingNames, StringComparer.Ordinal);
        SizeText = sizeText;
        SummaryText = hasCrop
            ? Loc.F("TemplateName_SummaryCrop", sizeText, rectCount)
            : Loc.F("TemplateName_Summary", sizeText, rectCount);
    }

    public string SizeText { get; }
    public string SummaryText { get; }

    public string NameText
    {
        get => _nameText;
        set
        {
            // Unchanged text returns early, so an error stays visible until the user actually
            // edits.
            if (!Set(ref _nameText, value)) return;
            ErrorText = "";
            Raise(nameof(OverwriteText));
            Raise(nameof(WillOverwrite));
        }
    }

    public bool WillOverwrite
    {
        get
        {
            // A name that fails to normalize (null) never counts as overwriting.
            var key = MaskTemplateKey.NormalizeName(_nameText);
            return key is not null && _existing.Contains(key);
        }
    }

    public string OverwriteText
    {
        get
        {
            if (!WillOverwrite) return Loc.S("TemplateName_OverwriteRule");
            return Loc.F("TemplateName_Overwrite", MaskTemplateKey.NormalizeName(_nameText)!);
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (!Set(ref _errorText, value)) return;
            Raise(nameof(HasError));
        }
    }

    public bool HasError => _errorText.Length > 0;

    /// <summary>確認できた時だけ保存に使う名前を返します。空欄や不正があれば false を返します。</summary>
    public bool TryApply(out string name)
    {
        name = "";
        // Checks run in order: empty after trimming, longer than the maximum, then normalization
        // failing. The first failing check sets the error and leaves name empty.
        var trimmed = (_nameText ?? "").Trim();
        if (trimmed.Length == 0) { ErrorText = Loc.S("TemplateName_Empty"); return false; }
        if (trimmed.Length > MaskTemplateKey.MaxNameLength)
        {
            ErrorText = Loc.F("TemplateName_TooLong", MaskTemplateKey.MaxNameLength);
            return false;
        }
        var normalized = MaskTemplateKey.NormalizeName(trimmed);
        if (normalized is null) { ErrorText = Loc.S("TemplateName_BadChar"); return false; }
        name = normalized;
        return true;
    }
}
