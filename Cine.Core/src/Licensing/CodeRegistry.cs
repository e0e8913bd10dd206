/*
 * Stores the set of issued codes as a sorted table of fixed-size records. Each record is the first
 * eight bytes of a salted SHA-256 of the normalized code followed by one kind byte, so the code
 * text is never stored. Write normalizes and hashes every entry, sorts the records by hash bytes,
 * and writes them after a 16-byte header. Load, LoadFile and LoadEmbedded read that layout back.
 * Lookup hashes a candidate the same way and binary-searches the table, which works only because
 * Write and Compare order bytes identically.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Licensing;

/// <summary>
/// 発行済みコードの集合を SHA-256 の先頭 8 バイトで持ったものの一覧（<c>codes.bin</c>）。
/// コード文字列そのものは持たず、姿だけを刻む。
/// </summary>
public sealed class CodeRegistry
{
    /// <summary>記録 1 件のハッシュ幅（バイト）。<see cref="Salt"/> と併せて <c>codes.bin</c>
    /// の書式で、変えると発行済みのコードと機械の姿が噛み合わなくなる。</summary>
    public const int HashBytes = 8;

    /// <summary>記録 1 件の大きさ（バイト）。<c>kind</c> の 1 バイトを含む。</summary>
    public const int RecordBytes = HashBytes + 1;

    /// <summary>
    /// Header layout: 8 magic bytes, 1 version byte, 3 reserved bytes and a 4-byte record count, 16
    /// bytes before the first record.
    /// </summary>
    private const int HeaderBytes = 16;

    private const byte BinaryVersion = 1;

    private const string RegistryResourceName = "codes.bin";

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CINECODE");

    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_SALT");

    public static int HeaderSize => HeaderBytes;

    /// <summary>
    /// Count is zero, so Lookup returns null for every code without reading any records.
    /// </summary>
    public static CodeRegistry Empty { get; } = new(Array.Empty<byte>(), 0);

    private readonly byte[] _records;

    private CodeRegistry(byte[] records, int count)
    {
        _records = records;
        Count = count;
    }

    public int Count { get; }

    /// <summary>
    /// Hashes the salt bytes followed by the code's ASCII bytes. The buffer has room for exactly
    /// Length characters, so only a normalized 16-character code fits.
    /// </summary>
    public static byte[] HashOf(string normalizedCode)
    {
        // スタック上で一度に済ませ、結果は 8 バイトで呼出側へ返す。
        Span<byte> buffer = stackalloc byte[Salt.Length + LicenseCode.Length];
        Salt.CopyTo(buffer);
        Encoding.ASCII.GetBytes(normalizedCode.AsSpan(), buffer[Salt.Length..]);
        Span<byte> hashed = stackalloc byte[32];
        SHA256.HashData(buffer, hashed);
        return hashed[..HashBytes].ToArray();
    }

    public LicenseKind? Lookup(string normalizedCode)
    {
        if (Count == 0)
        {
            return null;
        }

        byte[] target = HashOf(normalizedCode);
        int low = 0;
        int high = Count - 1;
        while (low <= high)
        {
            // Records are RecordBytes apart: mid 5 starts at offset 45, and its kind byte is at
            // offset 53.
            int mid = (low + high) / 2;
            int offset = mid * RecordBytes;
            int cmp = Compare(_records, offset, target);
            if (cmp == 0)
            {
                byte raw = _records[offset + HashBytes];
                // A kind byte that the enum does not define gives null, the same answer as a code
                // that is not listed.
                return Enum.IsDefined(typeof(LicenseKind), (LicenseKind)raw)
                    ? (LicenseKind)raw
                    : null;
            }
            if (cmp < 0)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return null;
    }

    /// <summary>
    /// Compares the eight hash bytes as unsigned values from the first byte onward. A negative
    /// result means the record sorts before the target, so the search moves right.
    /// </summary>
    private static int Compare(byte[] records, int offset, byte[] target)
    {
        for (int i = 0; i < HashBytes; i++)
        {
            int d = records[offset + i] - target[i];
            if (d != 0)
            {
                return d;
            }
        }
        return 0;
    }

    public static CodeRegistry Load(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        byte[] magic = reader.ReadBytes(Magic.Length);
        if (!magic.AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("ライセンスコード一覧の形式が違います。");
        }
        byte version = reader.ReadByte();
        if (version != BinaryVersion)
        {
            throw new InvalidDataException($"ライセンスコード一覧の版に対応していません（{version}）。");
        }
        reader.ReadBytes(3); // 予約
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("ライセンスコード一覧の件数が不正です。");
        }
        byte[] records = reader.ReadBytes(count * RecordBytes);
        // ReadBytes returns fewer bytes when the stream ends early, which is how a truncated file
        // is detected.
        if (records.Length != count * RecordBytes)
        {
            throw new InvalidDataException("ライセンスコード一覧が途中で切れています。");
        }
        return new CodeRegistry(records, count);
    }

    public static CodeRegistry LoadFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    /// <summary>リソースに埋め込んだ一覧を読む。無ければ空の一覧（＝正式検証なし）を返す。</summary>
    public static CodeRegistry LoadEmbedded()
    {
        Assembly asm = typeof(CodeRegistry).Assembly;
        // Takes the first resource whose name ends with codes.bin in any letter case, so the
        // namespace prefix on the resource name does not matter.
        string? name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(RegistryResourceName, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return Empty;
        }
        using Stream? stream = asm.GetManifestResourceStream(name);
        return stream is null ? Empty : Load(stream);
    }

    /// <summary>券種付きの一覧を入れ物にする形へ畳む。</summary>
    public static void Write(Stream stream, IEnumerable<(string Code, LicenseKind Kind)> entries)
    {
        // 二分探索で引けるよう、ハッシュ順に整列して書く。
        var records = new List<byte[]>();
        foreach ((string code, LicenseKind kind) in entries)
        {
            // Entries may contain hyphens or look-alike letters. Each one is normalized first so
            // it hashes to the same bytes that Lookup will compute.
            if (!LicenseCode.TryNormalize(code, out string normalized))
            {
                throw new ArgumentException("コードの形式が不正です: " + code);
            }
            var record = new byte[RecordBytes];
            HashOf(normalized).CopyTo(record, 0);
            record[HashBytes] = (byte)kind;
            records.Add(record);
        }
        // Uses the same byte order as Compare. Any other order here would make the binary search
        // miss codes that are present.
        records.Sort((a, b) =>
        {
            for (int i = 0; i < HashBytes; i++)
            {
                int d = a[i] - b[i];
                if (d != 0)
                {
                    return d;
                }
            }
            return 0;
        });

        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(BinaryVersion);
        writer.Write(new byte[3]);
        writer.Write(records.Count);
        foreach (byte[] record in records)
        {
            writer.Write(record);
        }
        writer.Flush();
    }
}
