using System.Text;
using System.Windows;
using Cine.App.Views;
using Cine.Core.Diagnostics;

namespace Cine.App.Diagnostics;

/// <summary>
/// 問題報告の入口。報告画面を開くか、画面を出せないときは記録の置き場へ報告ファイルを書く。
/// </summary>
public static class ProblemReporter
{
    /// <summary>
    /// 報告画面を（モーダルで）開く。想定外の例外から開いたとき（<paramref name="crash"/>）は
    /// true を返し、呼び出し側はアプリを終える。
    /// </summary>
    public static bool Show(Window? owner, AppServices? services, Exception? error, DataStructureSnapshot? data,
        IReadOnlyList<KeyValuePair<string, string>>? settings, bool crash)
    {
        services?.Operations.Add(crash ? "問題報告の画面を開いた（想定外の例外）" : "問題報告の画面を開いた");
        try
        {
            var window = new ReportWindow(error, data, services?.Operations.Snapshot() ?? Array.Empty<string>(),
                settings, crash);
            // Owner can only be a window that has been shown; a crash may come before that.
            if (owner is { IsVisible: true }) window.Owner = owner;
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // The report window itself failed. The same report still goes next to the logs.
            services?.Log.Error("報告画面を出せませんでした", ex);
            WriteFallbackFile(error, data, services, settings);
        }
        return crash;
    }

    /// <summary>
    /// 報告画面と同じ中身を、記録の置き場へファイルで書く。画面を出せないとき（起動の失敗、
    /// 画面スレッド以外の例外）に使う。例外は外へ出さない。
    /// </summary>
    /// <returns>書いたファイルのパス。書けなければ null。</returns>
    public static string? WriteFallbackFile(Exception? error, DataStructureSnapshot? data, AppServices? services,
        IReadOnlyList<KeyValuePair<string, string>>? settings)
    {
        try
        {
            string dir = AppServices.LogDirectory;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, ErrorReport.SuggestFileName());
            File.WriteAllText(path, ErrorReport.Build(error, data, services?.Operations.Snapshot(), settings),
                new UTF8Encoding(true));
            return path;
        }
        catch
        {
            return null;
        }
    }
}
