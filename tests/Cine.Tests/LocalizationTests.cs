/*
 * Checks the resource strings against the App source code. Every .cs file is scanned as text. Each
 * Loc.S and Loc.F call is cut into arguments by SplitArgs and SkipString, and every key found must
 * have text whose placeholders suit that call. The second test works in both directions: each
 * key-like literal in the source must exist as a resource, and each resource key must appear
 * somewhere in the source.
 */
using System.Collections;
using System.Resources;
using System.Text.RegularExpressions;
using Cine.App.Localization;

namespace Cine.Tests;

/// <summary>
/// シェルの文（Resources/Strings.resx）と、それを引く App のコードとの突き合わせ。
/// キーは App のソースから、文は App のアセンブリの埋め込みリソースから読む。
/// </summary>
public class LocalizationTests
{
    private static readonly string AppSource = FindAppSource();

    private static string FindAppSource()
    {
        // Walks up from the test output folder until one contains Cine.App/src, and throws once
        // the root has been passed without finding it.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var src = Path.Combine(dir.FullName, "Cine.App", "src");
            if (Directory.Exists(src)) return src;
        }
        throw new DirectoryNotFoundException("Cine.App/src");
    }

    private static IEnumerable<(string File, string Text)> Sources() =>
        Directory.EnumerateFiles(AppSource, "*.cs", SearchOption.AllDirectories)
            .Select(f => (Path.GetFileName(f), File.ReadAllText(f)));

    /// <summary>埋め込みの名前が Loc の ResourceManager の引く名前と合っていること込みで読む。</summary>
    private static HashSet<string> ResourceKeys()
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("Cine.App.Resources.Strings.resources")
            ?? throw new InvalidOperationException("Cine.App.Resources.Strings.resources is not embedded");
        using var reader = new ResourceReader(stream);
        return reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToHashSet();
    }

    /// <summary>
    /// Matches a quoted literal made of a capitalised prefix, an underscore and the rest, such as
    /// "Menu_Open", with the prefix in group 1.
    /// </summary>
    private static readonly Regex KeyLiteral = new("\"([A-Z][A-Za-z]*)_([A-Za-z0-9_]+)\"");
    private static readonly Regex Placeholder = new(@"\{\d+\}");

    [Fact]
    public void EveryKeyTheCodeUsesHasATextThatFormatsWithTheValuesPassed()
    {
        var problems = new List<string>();
        int calls = 0;
        foreach (var (file, text) in Sources())
        {
            foreach (Match m in Regex.Matches(text, @"\bLoc\.([SF])\("))
            {
                // The regex match ends on the opening parenthesis, so its index is where SplitArgs
                // starts.
                var args = SplitArgs(text, m.Index + m.Length - 1);
                var keys = KeyLiteral.Matches(args[0]).Select(k => k.Value.Trim('"')).ToList();
                // 変数のキー（string key = a ? "X" : "Y";）は同じファイルの代入から拾う。S は下の文字列の検査で足りる。
                if (keys.Count == 0 && m.Groups[1].Value == "F" && Regex.IsMatch(args[0], @"^\s*\w+\s*$")
                    && Regex.Match(text, $@"\b{args[0].Trim()}\s*=\s*([^;]+);") is { Success: true } assigned)
                    keys = KeyLiteral.Matches(assigned.Groups[1].Value).Select(k => k.Value.Trim('"')).ToList();
                foreach (var key in keys)
                {
                    calls++;
                    var where = $"{file}: {key}";
                    var raw = Loc.S(key);
                    // The test treats text equal to the key in square brackets as missing.
                    if (raw == $"[{key}]") { problems.Add(where + " has no text"); continue; }
                    if (m.Groups[1].Value == "S")
                    {
                        if (Placeholder.IsMatch(raw)) problems.Add(where + " is shown unformatted but holds a placeholder");
                        continue;
                    }
                    // One marker value is made for each argument after the key, so Loc.F("A_B", x,
                    // y) gets <v0> and <v1>. The formatted text must show every marker and keep no
                    // brace, which catches both a stray {2} and a missing {1}.
                    var values = Enumerable.Range(0, args.Count - 1).Select(i => (object)$"<v{i}>").ToArray();
                    var shown = Loc.F(key, values);
                    if (shown.Contains('{') || values.Any(v => !shown.Contains((string)v)))
                        problems.Add($"{where} does not format with {values.Length} value(s): {raw}");
                }
            }
            // MaskViewModel は文を {0} で切り分けて数だけ色を変える。
            foreach (Match m in Regex.Matches(text, @"SplitAtPlaceholder\(""(\w+)""\)"))
            {
                calls++;
                if (!Loc.S(m.Groups[1].Value).Contains("{0}")) problems.Add($"{file}: {m.Groups[1].Value} must hold {{0}}");
            }
        }
        // Guards against a scan that finds nothing, which would leave problems empty and pass.
        Assert.True(calls > 300, $"only {calls} uses found");
        Assert.Empty(problems);
    }

    [Fact]
    public void EveryKeyLikeStringInTheCodeHasATextAndEveryTextIsUsed()
    {
        var keys = ResourceKeys();
        // Prefixes are taken from the resource keys themselves, so only literals with a known
        // prefix count as keys.
        var prefixes = keys.Select(k => k[..k.IndexOf('_')]).ToHashSet();
        // 三項演算子・ShortNameKeys・PlaybackTooltip(key) などで間接に引くキーも、文字列としてはソースにある。
        var literals = Sources().SelectMany(s => KeyLiteral.Matches(s.Text)
                .Where(m => prefixes.Contains(m.Groups[1].Value))
                .Select(m => (s.File, Key: m.Value.Trim('"'))))
            .ToList();
        Assert.Empty(literals.Where(l => !keys.Contains(l.Key)).Select(l => $"{l.File}: {l.Key}"));
        // Every resource key must occur as a literal in at least one source file.
        Assert.Empty(keys.Except(literals.Select(l => l.Key)));
    }

    /// <summary>
    /// <paramref name="open"/> の括弧の中を、最上位のカンマで引数に分ける。文字列（$ @ 付きと、
    /// 埋め込み式の中の文字列を含む）と文字リテラルの中のカンマや括弧は数えない。
    /// </summary>
    private static List<string> SplitArgs(string s, int open)
    {
        var args = new List<string>();
        // start marks the first character of the current argument, and depth counts brackets
        // opened inside the call.
        int start = open + 1, i = open + 1, depth = 0;
        for (; ; i++)
        {
            char c = s[i];
            if (c == '"') { i = SkipString(s, i); continue; }
            // A character literal closes two past its quote, or three when it begins with a
            // backslash, as '\n' does. Searching from there also finds the closing quote of '\''.
            if (c == '\'') { i = s.IndexOf('\'', i + (s[i + 1] == '\\' ? 3 : 2)); continue; }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                // A closing bracket at depth 0 belongs to the call itself and ends the last
                // argument.
                if (depth-- == 0) break;
            }
            else if (c == ',' && depth == 0) { args.Add(s[start..i]); start = i + 1; }
        }
        // For F("A_B", g(x, y)) the comma inside g is kept, giving the two arguments "A_B" (with
        // its quotes) and " g(x, y)".
        args.Add(s[start..i]);
        return args;
    }

    /// <summary>開きの引用符の位置から、閉じの引用符の位置を返す。</summary>
    private static int SkipString(string s, int quote)
    {
        // Looks at up to two characters before the quote, fewer when the quote sits near the start
        // of the text.
        var prefix = s.Substring(Math.Max(0, quote - 2), Math.Min(2, quote));
        // @" and $@" are verbatim, while $" and @$" are interpolated; when two prefix characters
        // are present, both flags can hold.
        bool verbatim = prefix.EndsWith('@') || prefix == "@$";
        bool interpolated = prefix.EndsWith('$') || prefix == "$@";
        for (int i = quote + 1; ; i++)
        {
            char c = s[i];
            // Outside verbatim strings a backslash skips the escaped character. Inside them a
            // doubled quote stands for one quote.
            if (c == '\\' && !verbatim) i++;
            else if (c == '"' && verbatim && s[i + 1] == '"') i++;
            else if (c == '"') return i;
            else if (c == '{' && interpolated)
            {
                // A doubled brace is a literal brace, not the start of an embedded expression.
                if (s[i + 1] == '{') { i++; continue; }
                // 埋め込み式は閉じの } まで読む（中の文字列も飛ばす）。
                for (int depth = 0; ; )
                {
                    char h = s[++i];
                    // A string inside an embedded expression is skipped whole, so its braces and
                    // quotes are not counted.
                    if (h == '"') i = SkipString(s, i);
                    else if (h == '{') depth++;
                    else if (h == '}' && depth-- == 0) break;
                }
            }
        }
    }
}
