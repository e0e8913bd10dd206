/*
 * Issues random license codes for each requested kind, numbers them serially, and writes two files
 * into the output directory: a UTF-8 ledger with one row per code, and the binary registry built
 * by CodeRegistry.Write. Nothing is issued if either file already exists, and both files are
 * opened with CreateNew, so an existing file is never replaced. The result holds the codes in
 * serial order, both paths, and the registry's size on disk.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Licensing;

/// <summary>
/// ライセンスコードを発行して <c>codes.bin</c>（照合用の一覧）と
/// <c>codes.csv</c>（販売管理の台帳）を書き出す。既存のファイルは上書きしない。
/// </summary>
public static class CodeIssuer
{
    /// <summary>
    /// <c>codes.csv</c> の見出し行。Excel で開けるよう UTF-8 BOM 付きで書く。
    /// </summary>
    public const string LedgerHeader =
        "通し番号,券種,販売用,コード,発行日,移した回,販売先・渡した相手,販売日,備考";

    /// <summary>
    /// Each row writes one comma after each of the first four fields plus four more for the blank
    /// columns, eight in all, which gives nine fields to match LedgerHeader.
    /// </summary>
    public const int LedgerColumns = 9;

    public static IssueResult Issue(
        string outputDirectory, IReadOnlyDictionary<LicenseKind, int> counts)
    {
        // 既存の台帳を上書きすると、印刷済みのコードと機械の姿が噛み合わなくなる。
        string binPath = Path.Combine(outputDirectory, "codes.bin");
        string csvPath = Path.Combine(outputDirectory, "codes.csv");
        if (File.Exists(csvPath) || File.Exists(binPath))
        {
            throw new IOException("出力先に codes.csv または codes.bin が既にあります。上書きしません: "
                                  + outputDirectory);
        }

        Directory.CreateDirectory(outputDirectory);

        var issued = new List<IssuedCode>();
        // Holds every code drawn in this run, compared ordinally. Add returns false on a repeat,
        // and that drives the redraw loop below.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int serial = 1;
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            // 券種ごとの塊で通し番号を振る。列挙順に依存しないよう、kindの値で並べてから振る。
            foreach ((LicenseKind kind, int number) in counts.OrderBy(p => p.Key))
            {
                // A count of zero or less issues nothing for that kind. If every count is zero,
                // the ledger holds only the header and the registry holds zero records.
                for (int i = 0; i < number; i++)
                {
                    // 既に出した値と重なったら引き直す（2^80 通りあるので実際にはまず起きない）。
                    string code;
                    do
                    {
                        code = LicenseCode.Generate(rng);
                    }
                    while (!seen.Add(code));

                    // Serials continue across kinds: if the first kind in order asks for 3 and the
                    // next for 2, they get 1–3 and 4–5.
                    issued.Add(new IssuedCode(serial++, code, kind));
                }
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine(LedgerHeader);
        // The date is taken once, so every row from one run shows the same issue date.
        string issuedAt = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (IssuedCode c in issued)
        {
            sb.Append(c.Serial).Append(',')
                .Append(c.Kind.DisplayName()).Append(',')
                .Append(c.Kind.IsForSale() ? "販売" : "非売").Append(',')
                .Append(c.Display)
                .Append(',').Append(issuedAt)
                .Append(",,,,") // 移した回・販売先/渡した相手・販売日・備考（後から記録する欄）
                .AppendLine();
        }
        using (var fs = new FileStream(csvPath, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(fs, new UTF8Encoding(true)))
        {
            writer.Write(sb.ToString());
        }

        using (var fs = new FileStream(binPath, FileMode.CreateNew, FileAccess.Write))
        {
            // The registry gets the normalized code rather than the hyphenated display form, and
            // it sorts by hash, so its order differs from the ledger's.
            CodeRegistry.Write(fs, issued.Select(c => (c.Code, c.Kind)));
        }

        // Read after the file is closed. For n codes this is 16 + 9n bytes, the same as
        // EstimateRegistryBytes(n).
        long registryBytes = new FileInfo(binPath).Length;

        return new IssueResult(issued, binPath, csvPath, registryBytes);
    }

    /// <summary>件数から<c>codes.bin</c>の大きさを予告する。</summary>
    public static long EstimateRegistryBytes(int totalCodes) =>
        CodeRegistry.HeaderSize + totalCodes * (long)CodeRegistry.RecordBytes;

    /// <summary>発行した1件。<c>Code</c>は正規化した値で、<c>Display</c>は
    /// <see cref="LicenseCode.Format"/>を通した表示形（4文字ごとにハイフン）。</summary>
    public sealed record IssuedCode(int Serial, string Code, LicenseKind Kind)
    {
        public string Display => LicenseCode.Format(Code);
    }

    /// <summary>発行の結果。発行したコードの一覧と、書き出した2つのファイルの場所。</summary>
    public sealed record IssueResult(
        IReadOnlyList<IssuedCode> Codes, string RegistryPath, string LedgerPath,
        long RegistryBytes);
}
