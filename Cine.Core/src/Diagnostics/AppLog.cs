/*
 * Writes timestamped log lines to one file per local day under a given folder and deletes files
 * older than the retention window, never letting an I/O error escape. Info, Warn and Error all go
 * through Write, which, under one lock, opens or reuses today's writer through EnsureWriter,
 * formats the line and appends any exception details. EnsureWriter writes an optional session
 * header and runs DeleteExpired each time it opens a file, and CleanUpNow runs the same cleanup on
 * demand. The writer, its date, the failure count and the given-up and disposed flags are shared
 * state guarded by _gate. After five consecutive failures, or after Dispose, every Write returns
 * immediately.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Cine.Core.Diagnostics;

/// <summary>
/// アプリのログです。
/// </summary>
/// <remarks>
/// <para>
/// 指定したフォルダの下に、1日1ファイルで記録します。
/// </para>
/// <para>
/// <b>上限は世代数では決めず、日数で決める（既定 30 日）</b>
/// <br/>保持日数を過ぎたファイルは、その日のファイルを開いたときと
/// <see cref="CleanUpNow"/> を呼んだときに消します。
/// </para>
/// <para>
/// <b>書けないことで動作を止めない</b>
/// <br/>記録できなくても例外は外へ出しません。続けて失敗したら、
/// それ以降は記録を諦めます。
/// </para>
/// </remarks>
public sealed class AppLog : IDisposable
{
    /// <summary>既定の保持日数。</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>
    /// With the eight date digits in between, these make every log name exactly 17 characters long,
    /// which TryParseFileDate checks before parsing.
    /// </summary>
    public const string FilePrefix = "cine-";
    public const string FileExtension = ".log";

    /// <summary>これだけ続けて書けなかったら、それ以降は諦めます。</summary>
    private const int GiveUpAfterFailures = 5;

    private readonly string _directory;
    private readonly int _retentionDays;
    /// <summary>
    /// Source of the current time, DateTime.Now by default, so file names and day boundaries follow
    /// local time.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private readonly string? _sessionHeader;
    /// <summary>
    /// Guards the mutable fields below; Write, CleanUpNow and Dispose all take it.
    /// </summary>
    private readonly object _gate = new();

    private StreamWriter? _writer;
    /// <summary>
    /// MinValue means no file is open; EnsureWriter compares this with the day of each write to
    /// decide whether to switch files.
    /// </summary>
    private DateTime _openDate = DateTime.MinValue;
    /// <summary>
    /// Counts consecutive failed writes only; a successful write resets it to zero.
    /// </summary>
    private int _failures;
    private bool _givenUp;
    private bool _disposed;

    public AppLog(
        string directory,
        int retentionDays = DefaultRetentionDays,
        string? sessionHeader = null,
        Func<DateTime>? clock = null)
    {
        _directory = directory;
        // Values below 1 are raised to 1, so today's file is always kept; with 1, every file dated
        // before today is deleted.
        _retentionDays = retentionDays < 1 ? 1 : retentionDays;
        _sessionHeader = sessionHeader;
        _clock = clock ?? (() => DateTime.Now);
    }

    /// <summary>いま書いているファイルの場所（名前だけ）。</summary>
    public string CurrentFileName => FileNameFor(_clock().Date);

    /// <summary>この日付のファイル名。</summary>
    public static string FileNameFor(DateTime date) =>
        FilePrefix + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + FileExtension;

    /// <summary>
    /// ファイル名から日付を読み取ります。読めなければ false
    /// （この接頭辞と拡張子の付いたもの以外は、手を触れません）。
    /// </summary>
    public static bool TryParseFileDate(string fileName, out DateTime date)
    {
        date = default;
        const int dateLength = 8;
        // Rejects any name that is not exactly prefix, eight characters and extension, so names
        // with extra characters are never parsed or deleted.
        if (fileName.Length != FilePrefix.Length + dateLength + FileExtension.Length)
            return false;
        if (!fileName.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            return false;
        // TryParseExact also rejects non-digit text and impossible dates such as month 13, so such
        // files are ignored as well.
        return DateTime.TryParseExact(
            fileName.Substring(FilePrefix.Length, dateLength),
            "yyyyMMdd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
    }

    public void Info(string message) => Write(LogLevel.Info, message);

    public void Warn(string message, Exception? error = null) =>
        Write(LogLevel.Warn, message, error);

    public void Error(string message, Exception? error = null) =>
        Write(LogLevel.Error, message, error);

    /// <summary>
    /// 1行を書きます。例外があればその内容も続けて書きます。
    /// 失敗してもアプリを止めません。
    /// </summary>
    public void Write(LogLevel level, string message, Exception? error = null)
    {
        // This check runs without the lock so that a given-up or disposed log costs almost
        // nothing; it is repeated inside the lock because another thread may set a flag in
        // between.
        if (_givenUp || _disposed)
            return;

        // The time is taken before waiting on the lock, so under contention a line can land after
        // one with a later timestamp; this one value both picks the file and stamps the line.
        var now = _clock();
        lock (_gate)
        {
            if (_givenUp || _disposed)
                return;
            try
            {
                var writer = EnsureWriter(now);
                writer.WriteLine(FormatLine(now, level, message));
                if (error != null)
                {
                    // DescribeException is a lazy iterator, so its work runs inside this try and
                    // anything it throws counts as a write failure.
                    foreach (var line in DescribeException(error))
                        writer.WriteLine(line);
                }
                // Only failures in a row lead to giving up; any success starts the count again.
                _failures = 0;
            }
            catch
            {
                // 記録できないことでアプリを止めない（上記）。
                // 書き込みのストリームが開いたまま壊れていることがあるので、
                // 閉じて次回から開き直します。
                CloseWriter();
                // On the fifth failure in a row the log stops for good; nothing clears _givenUp
                // afterwards.
                if (++_failures >= GiveUpAfterFailures)
                    _givenUp = true;
            }
        }
    }

    // ------------------------------------------------------------------
    // 書式（外から見える境界）
    // ------------------------------------------------------------------

    /// <summary>
    /// 1行の形式。日時（`yyyy-MM-dd HH:mm:ss.fff`）、レベル、本文の順です。
    /// </summary>
    private static string FormatLine(DateTime now, LogLevel level, string message) =>
        now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
        + " ["
        + Tag(level)
        + "] "
        + ErrorReport.Sanitize(OneLine(message));

    /// <summary>
    /// Each tag is five characters wide, with INFO and WARN padded by a space, so messages start in
    /// the same column, e.g. "[WARN ] text". Any other level prints as INFO.
    /// </summary>
    public static string Tag(LogLevel level) => level switch
    {
        LogLevel.Warn => "WARN ",
        LogLevel.Error => "ERROR",
        _ => "INFO ",
    };

    /// <summary>
    /// 例外を、InnerException をたどって（最大 5 段）行にします。
    /// 段ごとに型・メッセージ・スタックトレースを、字下げして書きます。
    /// </summary>
    private static IEnumerable<string> DescribeException(Exception error)
    {
        int depth = 0;
        // Follows InnerException for at most five levels (depth 0 to 4); deeper causes are
        // dropped.
        for (var e = error; e != null && depth < 5; e = e.InnerException)
        {
            // The indent grows by two spaces per level: 4 for the outer exception, 6 for its first
            // inner one, 8 for the next.
            var indent = new string(' ', 4 + depth * 2);
            yield return indent + (depth == 0 ? "type    : " : "inner   : ") + e.GetType().FullName;
            yield return indent + "message : " + ErrorReport.Sanitize(OneLine(e.Message));
            if (!string.IsNullOrEmpty(e.StackTrace))
            {
                // Splitting on LF and trimming CR handles both CRLF and LF traces; blank lines are
                // skipped, and each frame line is indented two spaces more than its header.
                foreach (var sourceLine in e.StackTrace.Split('\n'))
                {
                    var line = sourceLine.TrimEnd('\r', ' ', '\t');
                    if (line.Length > 0)
                        yield return indent + "  " + ErrorReport.Sanitize(line.TrimStart());
                }
            }
            depth++;
        }
    }

    /// <summary>改行を含む文を1行にまとめます（折り返しではありません）。</summary>
    private static string OneLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        // CRLF is replaced first so that it becomes one separator instead of two spaces; e.g.
        // "a\r\nb\nc" becomes "a / b c". Trailing spaces are then trimmed.
        return text.Replace("\r\n", " / ").Replace('\r', ' ').Replace('\n', ' ').TrimEnd();
    }

    // ------------------------------------------------------------------
    // ファイルの管理
    // ------------------------------------------------------------------

    /// <summary>今日のファイルを開いて返し、開いた日は古いものを消します。</summary>
    private StreamWriter EnsureWriter(DateTime now)
    {
        var date = now.Date;
        // The open writer is reused only while writes fall on the same day; the first write after
        // midnight, or after CloseWriter has reset _openDate, opens a new file.
        if (_writer != null && _openDate == date)
            return _writer;

        CloseWriter();
        // The folder is created on every open, so it comes back if it was removed while the app
        // runs.
        Directory.CreateDirectory(_directory);
        // FileShare.Read: 開いている日の記録を、アプリを止めずに
        // 外から読めるようにする。
        var stream = new FileStream(
            Path.Combine(_directory, FileNameFor(date)),
            FileMode.Append,
            FileAccess.Write,
            // FileShare.Delete を入れているのは、開いている最中でも
            // ファイルを消せるようにするため。
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // Read before the header is written, so that a header appended to a file that already has
        // content is preceded by a blank line.
        var wroteBefore = stream.Length > 0;
        // UTF-8（BOM 付き）。
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true))
        {
            AutoFlush = true,
        };
        _openDate = date;
        // The header is written on every open: the first write of the day, each new day, and each
        // reopen after a failure.
        if (!string.IsNullOrEmpty(_sessionHeader))
        {
            if (wroteBefore)
                _writer.WriteLine();
            _writer.WriteLine("---- " + ErrorReport.Sanitize(OneLine(_sessionHeader)) + " ----");
        }
        // Cleanup uses the day of the file just opened; the cutoff is never later than that day,
        // so the current file is never deleted.
        DeleteExpired(date);
        return _writer;
    }

    /// <summary>保持日数を過ぎたファイルを消す。名前以外は読みません。</summary>
    private void DeleteExpired(DateTime today)
    {
        try
        {
            // With 30 retention days, keepFrom is 29 days before today, so today's file and the 29
            // before it are kept and any earlier file is deleted.
            var keepFrom = today.AddDays(-(_retentionDays - 1));
            foreach (var path in Directory.EnumerateFiles(_directory, FilePrefix + "*" + FileExtension))
            {
                // The wildcard pattern alone also matches other names with the same prefix and
                // extension, so only names that parse to a date are considered.
                if (!TryParseFileDate(Path.GetFileName(path), out var date))
                    continue;
                if (date >= keepFrom)
                    continue;
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // 開いたままなど、消せないものは次回に回す。
                }
            }
        }
        catch
        {
            // フォルダが読めなくても記録の続行を止めない。
        }
    }

    private void CloseWriter()
    {
        try
        {
            _writer?.Dispose();
        }
        catch
        {
            // 閉じられなくても続行します。
        }
        // The fields are reset even if Dispose threw, so the next EnsureWriter always opens a
        // fresh file.
        _writer = null;
        _openDate = DateTime.MinValue;
    }

    /// <summary>起動時に一度だけ呼ぶ。その日に何も書かないこともあるから。</summary>
    public void CleanUpNow()
    {
        // Takes the same lock as Write, so cleanup never overlaps a write that is opening or
        // switching files.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                DeleteExpired(_clock().Date);
            }
            catch
            {
                // ログを片付けられなくても、アプリの起動は止めない。
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing; once _disposed is set, Write returns before touching any
            // file.
            if (_disposed)
                return;
            _disposed = true;
            CloseWriter();
        }
    }
}
