/*
 * Looks up shell strings from the assembly's Strings resources in Culture, formats them with
 * arguments, and lets XAML call the same lookup through TExtension.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows.Markup;

namespace Cine.App.Localization;

/// <summary>
/// シェル独自の文字列の表示。見つからないキーは <c>[key]</c> として出す。
/// </summary>
public static class Loc
{
    private static readonly ResourceManager Manager =
        new("Cine.App.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// Read on every lookup, so a change affects only strings looked up after it.
    /// </summary>
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

    public static string S(string key)
    {
        try { return Manager.GetString(key, Culture) ?? $"[{key}]"; }
        catch { return $"[{key}]"; }
    }

    /// <summary>値を差し込む文。書式が合わないときは差し込まずに返す。</summary>
    public static string F(string key, params object[] args)
    {
        // A format error, e.g. the text uses {1} but only one argument is given, returns the text
        // without values; S itself does not throw.
        try { return string.Format(Culture, S(key), args); }
        catch { return S(key); }
    }
}

/// <summary>XAML から文字列を引くための拡張。</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>
    /// Returns a plain string once when the XAML loads, so the text does not follow a later change
    /// of Culture.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.S(Key);
}
