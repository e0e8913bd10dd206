/*
 * Assembles a plain-text problem report from an exception chain, a DataStructureSnapshot, recent
 * operation lines and conversion settings, and provides the scrubbing used on free-text parts.
 * Build writes fixed sections in order (application, environment, error, data, settings,
 * operations, optional user note) into one StringBuilder and returns the text; saving or sending
 * is left to the caller. Exception messages, stack frames, setting values and operation lines pass
 * through Sanitize, which shortens source locations, replaces drive and UNC paths, and turns
 * UID-like dotted numbers into short UidHasher codes. SelfCheck rescans finished text with the
 * same patterns and lists what remains instead of changing it.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Cine.Core.Diagnostics;

/// <summary>
/// 問題報告ファイルを組み立てる。
///
/// 患者・機器・施設を識別できる情報を含めず、利用者の目で消してある内容を
/// テキストで返すだけの責務。画面・配布・メールの送信は置き換え側（Shell）で行う。
/// </summary>
public static class ErrorReport
{
    /// <summary>サポート宛の送信先。</summary>
    public const string SupportMailAddress = "cine@synovel.example";

    /// <summary>
    /// 問題報告ファイルの本文を組み立てて返す。
    /// </summary>
    /// <param name="error">発生した例外。無い場合（利用者からの報告）は null。</param>
    /// <param name="data">処理していたデータの構造要点。</param>
    /// <param name="operations">直前の操作の記録（新しいものほど後ろ）。</param>
    /// <param name="settings">選択していた変換設定。</param>
    /// <param name="userNote">利用者が書き足した補足。</param>
    public static string Build(
        Exception? error,
        DataStructureSnapshot? data = null,
        IReadOnlyList<string>? operations = null,
        IReadOnlyList<KeyValuePair<string, string>>? settings = null,
        string? userNote = null)
    {
        var sb = new StringBuilder();

        sb.AppendLine("================================================================");
        sb.AppendLine(" SYNOVEL cine  問題報告ファイル");
        sb.AppendLine("================================================================");
        sb.AppendLine();
        sb.AppendLine("このファイルには、患者情報・画像データ・ファイルパスは含まれていません。");
        sb.AppendLine("内容をご確認のうえ、保存してサポート宛にメールで送ってください。");
        sb.AppendLine($"送り先: {SupportMailAddress}");
        sb.AppendLine();
        // Uses local time formatted with the invariant culture, so digits and separators do not
        // vary with the user's locale.
        sb.AppendLine($"作成日時 : {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        sb.AppendLine();

        // ---- 製品 -----------------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【アプリケーション】");
        sb.AppendLine("----------------------------------------------------------------");
        // GetEntryAssembly can return null in some hosts, so the executing assembly is the
        // fallback. The build line prints "-" when the informational-version attribute is absent.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        sb.AppendLine(" 製品        : SYNOVEL cine");
        sb.AppendLine($" バージョン  : {asm.GetName().Version}");
        sb.AppendLine($" ビルド      : {asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "-"}");
        sb.AppendLine();

        // ---- 実行環境 --------------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【動作環境】");
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine($" OS          : {Environment.OSVersion.VersionString}");
        sb.AppendLine($" 64bit OS    : {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($" 64bit プロセス : {Environment.Is64BitProcess}");
        sb.AppendLine($" .NET        : {Environment.Version}");
        sb.AppendLine($" 論理CPU数   : {Environment.ProcessorCount}");
        // WorkingSet is in bytes, and the integer division truncates: 157,810,688 bytes gives 150
        // MB.
        sb.AppendLine($" 作業セット  : {Environment.WorkingSet / (1024 * 1024)} MB");
        // 回線・プロセスの属性であって、利用者や検査の識別子ではない。
        // 利用者名・コンピュータ名・利用可能なメモリは記号化しても識別に
        // 繋がり得るため、アプリが自分で持っている数だけを書く。
        sb.AppendLine($" 表示言語    : {CultureInfo.CurrentUICulture.Name}");
        sb.AppendLine();

        // ---- 例外 -----------------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【発生した問題】");
        sb.AppendLine("----------------------------------------------------------------");
        if (error is null)
        {
            sb.AppendLine(" （例外は発生していません。利用者からの報告です）");
        }
        else
        {
            // Follows the inner-exception chain for at most five levels; anything deeper is left
            // out without a marker. Level 0 is indented by one space, and level n by 2n spaces
            // plus an inner marker, so level 2 gets four spaces.
            const int MaxDepth = 5;
            var ex = error;
            for (int i = 0; ex is not null && i < MaxDepth; i++)
            {
                var indent = i == 0 ? " " : new string(' ', i * 2) + "→ 内部 ";
                sb.AppendLine($"{indent}種類      : {ex.GetType().FullName}");
                sb.AppendLine($"{indent}メッセージ: {Sanitize(ex.Message)}");
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    sb.AppendLine($"{indent}発生場所  :");
                    // The trace is split on "\n" and each frame is TrimEnd-ed so a trailing "\r"
                    // from CRLF text is removed. Each frame is sanitized on its own, so a path is
                    // cut off at that frame's end.
                    foreach (var frame in ex.StackTrace.Split('\n'))
                        sb.AppendLine("   " + Sanitize(frame.TrimEnd()));
                }
                ex = ex.InnerException;
            }
        }
        sb.AppendLine();

        // ---- データの構造 ----------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【処理していたデータの構造】");
        sb.AppendLine("----------------------------------------------------------------");
        // ToReportText and the placeholder both end with a newline, so exactly one blank line
        // follows this section.
        sb.Append(data is null ? " （データを処理していない状態で発生しました）\n" : data.ToReportText());
        sb.AppendLine();

        // ---- 変換設定 --------------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【選択していた変換設定】");
        sb.AppendLine("----------------------------------------------------------------");
        // Keys are written as given and padded to 28 characters like the snapshot labels; only the
        // values go through Sanitize.
        if (settings is null || settings.Count == 0)
        {
            sb.AppendLine(" （設定なし）");
        }
        else
        {
            foreach (var kv in settings)
                sb.AppendLine($" {kv.Key.PadRight(28, '.')} : {Sanitize(kv.Value)}");
        }
        sb.AppendLine();

        // ---- 操作の記録 ------------------------------------------------------
        sb.AppendLine("----------------------------------------------------------------");
        sb.AppendLine("【直前の操作】");
        sb.AppendLine("----------------------------------------------------------------");
        if (operations is null || operations.Count == 0)
        {
            sb.AppendLine(" （記録なし）");
        }
        else
        {
            // Lines are written in the order received. OperationLog.Snapshot returns them oldest
            // first, so the most recent operation ends up last.
            foreach (var line in operations)
                sb.AppendLine(" " + Sanitize(line));
        }
        sb.AppendLine();

        // This section appears only for text that is not whitespace. The note is trimmed but not
        // passed through Sanitize.
        if (!string.IsNullOrWhiteSpace(userNote))
        {
            sb.AppendLine("----------------------------------------------------------------");
            sb.AppendLine("【利用者からの補足】");
            sb.AppendLine("----------------------------------------------------------------");
            sb.AppendLine(userNote.Trim());
            sb.AppendLine();
        }

        sb.AppendLine("================================================================");
        sb.AppendLine(" 以上");
        sb.AppendLine("================================================================");

        return sb.ToString();
    }

    /// <summary>
    /// 保存・共有で使う既定のファイル名。
    /// 患者名や施設名を含めないよう、日時だけで組み立てる。
    /// </summary>
    public static string SuggestFileName() =>
        $"cine_問題報告_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

    /// <summary>
    /// 文字列からファイルパスを取り除き、UID らしき並びを記号に置き換える。
    /// スタックトレースのソース位置はファイル名と行番号だけを残す。
    /// </summary>
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var result = SourceLocationWithDrive.Replace(text, "$1$2$3");
        result = SourceLocationAny.Replace(result, "$1$2$3");
        // Any remaining drive path is replaced from the drive letter up to the next quote, angle
        // bracket, pipe or line end, so text after a path on the same line is removed along with
        // it.
        result = WindowsPath.Replace(result, "<パスは除去>");
        result = UncPath.Replace(result, "<パスは除去>");
        // Each dotted run of five or more numeric parts, such as 1.2.3.4.5, becomes "UID:" plus an
        // 8-character UidHasher code. Identical UIDs give identical codes, so repeated occurrences
        // can still be matched within the report.
        result = UidLike.Replace(result, m => "UID:" + UidHasher.Short(m.Value));
        return result;
    }

    /// <summary>
    /// 書き出した文言を読み直し、識別子が残っていないかを機械的に確認する。
    ///
    /// 残っていた場合に黙って直すのではなく、残っていた事実を返す。
    /// 常用では呼ばない。テスト・デバッグ用。
    /// </summary>
    public static IReadOnlyList<string> SelfCheck(string reportText)
    {
        // Path patterns are checked over the whole text at once, while UID patterns are checked
        // line by line so an allowed line can be exempted.
        var issues = new List<string>();

        if (WindowsPath.IsMatch(reportText))
            issues.Add("Windowsのファイルパスらしき文字列が残っている");
        if (UncPath.IsMatch(reportText))
            issues.Add("UNCパスらしき文字列が残っている");

        // 記号化した UID は英数字 8 桁になる。それ以外の数字の並びは、
        // 本来 UID として記録している行（Transfer Syntax / SOP Class UID）の
        // ものでない限り残っている事実として返す。
        foreach (var raw in reportText.Split('\n'))
        {
            var line = raw.Trim();
            // Lines are trimmed first because report entries start with a space. Only lines that
            // contain a UID-like run go on to the label check.
            if (line.Length == 0 || !UidLike.IsMatch(line)) continue;

            bool allowed = false;
            // A line is exempt when its trimmed text starts with an allowed label, compared
            // ordinally and case-sensitively. Because StartsWith is used, the "Transfer Syntax"
            // label also covers the name line that begins the same way. Coded UIDs contain no
            // dots, so they never match UidLike.
            foreach (var label in AllowedUidLabels)
            {
                if (line.StartsWith(label, StringComparison.Ordinal))
                {
                    allowed = true;
                    break;
                }
            }
            if (!allowed)
                issues.Add("UIDらしき数字の並びが残っている: " + line);
        }

        return issues;
    }

    /// <summary>
    /// Folder and file names may hold spaces, so a path runs to a quote or the end of the line.
    /// </summary>
    private static readonly Regex WindowsPath =
        new(@"[A-Za-z]:\\[^\r\n""'<>|]*", RegexOptions.Compiled);

    /// <summary>
    /// Starts at a double backslash and, like WindowsPath, runs to a quote, angle bracket, pipe or
    /// line end, spaces included.
    /// </summary>
    private static readonly Regex UncPath =
        new(@"\\\\[^\r\n""'<>|]+", RegexOptions.Compiled);

    private static readonly Regex UidLike =
        new(@"\b\d+(?:\.\d+){4,}\b", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 keeps " in ", group 2 keeps the last segment ending in .cs, .xaml or .vb, and group
    /// 3 keeps ":line N". The lazy skip drops only the directories in between.
    /// </summary>
    private static readonly Regex SourceLocationWithDrive =
        new(@"(\sin\s)[A-Za-z]:\\[^\r\n]*?([^\\/:\r\n]+\.(?:cs|xaml|vb))(:line\s\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Fallback for locations without a drive letter. The optional directory prefix may use "/" or
    /// "\" but cannot contain whitespace.
    /// </summary>
    private static readonly Regex SourceLocationAny =
        new(@"(\sin\s)(?:[^\s]*[\\/])?([^\s\\/]+\.(?:cs|xaml|vb))(:line\s\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Label prefixes whose lines may keep raw UIDs. They match the labels that
    /// DataStructureSnapshot.ToReportText writes for TransferSyntaxUid and SopClassUid.
    /// </summary>
    private static readonly string[] AllowedUidLabels = { "Transfer Syntax", "SOP Class UID" };
}
