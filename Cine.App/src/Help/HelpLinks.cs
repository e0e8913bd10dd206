using System.Diagnostics;
using System.IO;

namespace Cine.App.Help;

public static class HelpLinks
{
    public const string BuyPage = "https://synovel.com/cine/buy/";
    public const string ManualPage = "https://synovel.com/cine/manual/";
    public const string RefPage = "https://synovel.com/cine/ref/";
    /// <summary>
    /// Must match the name of the file placed beside the executable, or OpenManual reports
    /// NotFound.
    /// </summary>
    public const string ManualFileName = "SYNOVEL-cine_取扱説明書.pdf";

    /// <summary>The manual ships next to the executable. Resolved per call, never cached.</summary>
    public static string ManualPath => Path.Combine(AppContext.BaseDirectory, ManualFileName);

    public enum OpenOutcome
    {
        Opened,
        NotFound,
        Failed,
    }

    /// <summary>
    /// Opens the bundled manual in the system's PDF viewer. Returns
    /// <see cref="OpenOutcome.NotFound"/> when the file is absent so the caller can fall back
    /// to the website. Never throws for a missing viewer association or any other launch
    /// failure; the exception's type name is returned in <paramref name="errorType"/> for
    /// the caller's log.
    /// </summary>
    public static OpenOutcome OpenManual(string path, out string? errorType)
    {
        errorType = null;
        // Checked before launching. A file that disappears between here and the launch gives
        // Failed, not NotFound.
        if (!File.Exists(path)) return OpenOutcome.NotFound;
        return ShellOpen(path, out errorType) ? OpenOutcome.Opened : OpenOutcome.Failed;
    }

    /// <summary>
    /// Opens an https URL in the user's default browser. Returns false on a launch failure
    /// and reports the exception's type name instead of surfacing a raw system message.
    /// </summary>
    public static bool OpenUrl(string url, out string? errorType) => ShellOpen(url, out errorType);

    /// <summary>
    /// Localized text for the manual-missing fallback, pointing to the website.
    /// </summary>
    public static string ManualNotFoundText() =>
        Localization.Loc.F("Help_ManualNotFound", ManualPage);

    /// <summary>As <see cref="ManualNotFoundText"/>, for a manual that <i>was</i> there when
    /// the click was decided but could not be launched.</summary>
    public static string ManualOpenFailedText(string path) =>
        Localization.Loc.F("Help_ManualOpenFailed", ManualPage, path);

    public static string BrowserFailedText(string url) =>
        Localization.Loc.F("Help_BrowserFailed", url);

    /// <returns>True when the system accepts the launch; the process handle is released at
    /// once. False when the launch throws, with the exception's type name in
    /// <paramref name="errorType"/>.</returns>
    private static bool ShellOpen(string target, out string? errorType)
    {
        errorType = null;
        try
        {
            // Shell execution is needed for a document or URL to open in its associated
            // application; .NET defaults it to false.
            var psi = new ProcessStartInfo(target) { UseShellExecute = true };
            // Start can return null when no new process is created; either way no handle is kept.
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            errorType = ex.GetType().Name;
            return false;
        }
    }
}
