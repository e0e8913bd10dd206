/*
 * Shows the WPF main window only after several setup steps, each of which must be in place before
 * the next uses it. First it checks that no other copy is running. Then it creates the log, sends
 * other components' log output into it, and hooks the exception handlers. Next it opens the shared
 * services over the database, re-checks series support, and builds the window from those services.
 * Unhandled exceptions from the UI thread, from unobserved tasks and from other threads all end up
 * in the same log. On exit the pieces are released roughly in reverse order, and a process that
 * stopped as a second copy skips all of it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Cine.App.Diagnostics;
using Cine.App.Localization;
using Cine.App.Views;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Data;
using Cine.Core.Licensing;

namespace Cine.App;

/// <summary>アプリ骨格。</summary>
public partial class App : Application
{
    /// <summary>
    /// Null until AppServices.Open succeeds, and it stays null if opening the database fails, so
    /// every handler reaches it through a null-conditional access.
    /// </summary>
    private AppServices? _services;
    private AppLog? _log;
    private SingleInstance? _singleInstance;
    /// <summary>
    /// Set only on the second-copy path; OnExit reads it, because Shutdown still raises OnExit in
    /// that process.
    /// </summary>
    private bool _secondInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // This runs before the log or database is touched, so a second process never writes to the
        // log folder or opens the database.
        if (!AcquireSingleInstance())
        {
            // 前面に出した既存の画面を、この後、勝手に捨てないように目印を付ける。
            _secondInstance = true;
            Shutdown();
            return;
        }

        // The log exists before the sinks, handlers and services that write to it.
        _log = new AppLog(AppServices.LogDirectory, retentionDays: AppLog.DefaultRetentionDays, sessionHeader: SessionHeader());

        // シリーズ再生は画面を持たないが、失敗を記録に残せるようにする。
        Cine.App.Playback.SeriesPlayer.LogSink = _log.Info;
        // 一般の部品の失敗もこの記録へ集める。
        GenericLog.Sink = _log.Info;

        // The handlers are installed before the services exist, so they may fire while _services
        // is still null.
        InstallExceptionHandlers();

        MainWindow window;
        try
        {
            // On failure the user gets a message and a fallback report with no services, and the
            // process exits with code 1 without creating a window.
            _services = AppServices.Open(_log);
        }
        catch (Exception ex)
        {
            _log.Error("データベースを開けませんでした。起動を中止します", ex);
            MessageBox.Show(
                Loc.F("App_StartFailed", ex.Message),
                Loc.S("App_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            ProblemReporter.WriteFallbackFile(ex, null, null, null);
            Shutdown(1);
            return;
        }

        _services.Operations.Add("cine を起動");

        // 起動時の判定し直し。未対応だったシリーズが対応になったかをここで調べる。
        try
        {
            // RecheckSupport returns how many series it moved to supported; only a positive count
            // is noted, and a failure here is recorded without stopping startup.
            int recovered = _services.Library.RecheckSupport();
            if (recovered > 0) _services.Operations.Add($"未対応だったシリーズを対応に変更: {recovered} 件（起動時の判定し直し）");
        }
        catch (Exception ex)
        {
            _services.RecordProblem("起動時の判定し直し", ex);
        }

        window = new MainWindow(_services);
        // Assigning MainWindow makes this the owner window that ProblemReporter.Show receives
        // later.
        MainWindow = window;
        window.Show();

        WriteNetworkCheck("起動直後");
    }

    /// <summary>
    /// 単一インスタンスを確保する。既存のものが見つかれば、それを前面に出して
    /// (出せなければ知らせて)このプロセスは何も開かずに終える。
    /// </summary>
    private bool AcquireSingleInstance()
    {
        try
        {
            // A null result means another process holds the instance; an exception lets startup
            // continue with no instance lock held.
            _singleInstance = SingleInstance.TryAcquire(null);
        }
        catch
        {
            // ロックの取得自体に失敗しても、アプリの起動を巻き添えにしない。
            return true;
        }
        if (_singleInstance is not null) return true;

        if (!SingleInstance.BringExistingToFront())
            MessageBox.Show(
                Loc.S("App_AlreadyRunning"),
                Loc.S("App_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Returns false whether or not the existing window came forward; the message appears only
        // when bringing it forward failed.
        return false;
    }

    /// <summary>起動直後の記録の先頭。どこで動いていたかは再現調査の必需品なので手で辿らせない。</summary>
    private static string SessionHeader()
    {
        try
        {
            // GetEntryAssembly can be null in some hosts, so the executing assembly is used
            // instead; any failure while building the header falls back to the fixed name alone.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = asm.GetName().Version;
            return $"SYNOVEL cine {version} / {Environment.OSVersion.VersionString}"
                 + $" / .NET {Environment.Version} / {(Environment.Is64BitProcess ? "x64" : "x86")}";
        }
        catch { return "SYNOVEL cine"; }
    }

    private void InstallExceptionHandlers()
    {
        // 画面スレッドの未捕捉例外。
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // SetObserved marks the task exception as handled, so it is only logged and noted in the
        // operation history.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            _log?.Warn("待機されていない処理で例外", args.Exception);
            _services?.Operations.Add("待機されていない処理で例外: " + args.Exception.GetType().Name);
        };
        // The process is ending on a non-UI thread, so nothing is shown; the fallback file
        // receives the services when they exist.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ここは画面スレッド以外。安全に出せるのは記録と同じ場所へのファイルだけ。
            _log?.Error("画面スレッド以外で想定外の例外。プロセスが終了します", args.ExceptionObject as Exception);
            ProblemReporter.WriteFallbackFile(args.ExceptionObject as Exception, null, _services, null);
        };
    }

    /// <summary>
    /// Handled = true keeps the application running; it shuts down with code 1 only when
    /// ProblemReporter.Show returns true.
    /// </summary>
    private void OnDispatcherUnhandledException(object? sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // 利用者へ原因を隠さずに出し、同時に報告の入口を同じ情報で開く。
        e.Handled = true;
        _log?.Error("想定外の例外。報告画面を出します", e.Exception);
        _services?.Operations.Add("想定外の例外: " + e.Exception.GetType().Name);
        if (ProblemReporter.Show(MainWindow, _services, e.Exception, null, null, true))
        {
            _log?.Info("報告画面を閉じたためアプリを終了します");
            Shutdown(1);
        }
    }

    /// <summary>
    /// 今、このプロセスが待ち受けているソケットを記録に残す。付け足しで書く。
    /// </summary>
    private void WriteNetworkCheck(string when)
    {
        // Diagnostics only, so any failure, including an unwritable folder, is swallowed.
        try
        {
            string dir = AppServices.LogDirectory;
            Directory.CreateDirectory(dir);
            var active = ListeningSockets.ForCurrentProcess();
            var sb = new StringBuilder();
            sb.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {when}  " +
                          $"待ち受けているソケット: {active.Count} 件");
            foreach (var s in active)
                sb.AppendLine($"    - {s}");
            // StreamWriter writes the UTF-8 byte order mark only when the file is empty, so
            // repeated appends do not repeat it.
            File.AppendAllText(Path.Combine(dir, "network-check.txt"), sb.ToString(),
                new UTF8Encoding(true));
            // Zero sockets is logged as info; any count above zero is logged as a warning.
            if (active.Count == 0) _log?.Info($"待ち受けているソケット({when}): 0 件");
            else _log?.Warn($"待ち受けているソケット({when}): {active.Count} 件");
        }
        catch { }
    }

    /// <summary>
    /// The network check runs while the log is still open. The sinks are cleared before the log is
    /// disposed, so late writes from playback or the generic parts do not reach a disposed log. The
    /// instance lock is released last.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // 二重起動で終えたプロセスは何も開いていないので、記録にも触れない。
        if (_secondInstance)
        {
            base.OnExit(e);
            return;
        }
        WriteNetworkCheck("終了時");
        _log?.Info($"cine を終了（終了コード {e.ApplicationExitCode}）");
        // These services were given the log, so their Dispose leaves the log open; it is disposed
        // just below.
        _services?.Dispose();
        _services = null;
        Cine.App.Playback.SeriesPlayer.LogSink = null;
        GenericLog.Sink = null;
        _log?.Dispose();
        _log = null;
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }
}

/// <summary>アプリの骨格が持つ共有の土台。画面はここから作られる。</summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// True only when Open created its own log, in which case Dispose also closes that log.
    /// </summary>
    private readonly bool _ownsLog;

    private AppServices(CineDatabase db, AppLog log, bool ownsLog)
    {
        Database = db;
        Log = log;
        _ownsLog = ownsLog;
        // The callbacks read the Log property on each call, so operation entries go into this
        // instance's log as info or warning.
        Operations = new OperationLog(20, msg => Log.Info(msg), msg => Log.Warn(msg));
        Library = new LibraryStore(db);
        MaskTemplates = new MaskTemplateStore(db);
        License = new LicenseManager(db, null);
    }

    public CineDatabase Database { get; }
    public LibraryStore Library { get; }
    public MaskTemplateStore MaskTemplates { get; }
    public LicenseManager License { get; }
    public AppLog Log { get; }
    /// <summary>利用者の操作と失敗の控え。</summary>
    public OperationLog Operations { get; }

    /// <summary>最後に記録された失敗と、その瞬間の表示データの構造。</summary>
    public CaughtProblem? LastProblem { get; private set; }

    /// <summary>
    /// 利用者の操作の中で失敗したできごとを記録に残し、操作の控えにも加える。
    /// </summary>
    public void RecordProblem(string where, Exception error, DataStructureSnapshot? data = null)
    {
        // Only the most recent problem is kept; each call replaces the previous one.
        LastProblem = new CaughtProblem(where, error, data, DateTime.Now);
        Operations.Add(where + "で失敗: " + error.GetType().Name);
        Log.Warn(where + "で失敗（続行しました）", error);
    }

    /// <summary>作業用の保管庫。</summary>
    public static string WorkDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuadaRo", "cine", "work");

    /// <summary>診断記録の置き場。</summary>
    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuadaRo", "cine", "logs");

    /// <summary>データストアを開く</summary>
    public static AppServices Open(AppLog? log = null, string? databasePath = null)
    {
        // When no log is passed, a new one is created here and owned by the returned services.
        var db = CineDatabase.Open(databasePath);
        return new AppServices(db, log ?? new AppLog(LogDirectory, retentionDays: AppLog.DefaultRetentionDays), ownsLog: log is null);
    }

    /// <summary>データベースと作業用の保管庫が使っている容量(バイト)。</summary>
    public long GetStorageBytes()
    {
        // Unreadable files are skipped; if the enumeration itself fails, the total counted so far
        // is returned.
        long total = Database.GetDatabaseSizeBytes();
        try
        {
            if (Directory.Exists(WorkDirectory))
            {
                foreach (var f in Directory.EnumerateFiles(WorkDirectory, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; }
                    catch { /* 使用中のファイルは飛ばす */ }
                }
            }
        }
        catch { }
        return total;
    }

    /// <summary>表示用のサイズ文字列</summary>
    public static string FormatBytes(long bytes)
    {
        // The thresholds are binary and the output has at most one decimal place, e.g. 1536 gives
        // "1.5 KB", 2048 gives "2 KB", 1572864 gives "1.5 MB" and 1023 gives "1023 B"; the decimal
        // separator follows the current culture.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes} B";
    }

    public void Dispose()
    {
        // The database is closed first; the log is closed only when these services own it.
        Database.Dispose();
        if (_ownsLog) Log.Dispose();
    }

    /// <summary>
    /// 利用者の操作の中で受け止めた失敗。
    /// </summary>
    public sealed record CaughtProblem(
        string Where, Exception Error, DataStructureSnapshot? Data, DateTime When);
}
