using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Diagnostics;

/// <summary>
/// 問題報告ファイル用に UID を記号化する。
///
/// 考え方（UID を含めない前提の条件の中で、突合せの手段を残す）:
/// - 同じ UID は常に同じ記号になる。UID 同士が同じ対象を指すかはこれだけで判る。
/// - 復元できない（SHA-256 の先頭だけを読みやすい文字にしている）。
/// - 画像の内容には一切触れない。
/// - 読み間違いやすい文字（0/O, 1/I 等）は使わない。声に出して伝えられる形にする。
/// - 8桁しか無い点は意図どおり。記号が一致しても別の対象がたまたま
///   同じ値を持っている可能性は消えないことを前提に読む。
/// </summary>
public static class UidHasher
{
    // 混乱しやすい 0/O・1/I/L を除いた英数字。読み上げても聞き違いにくい。
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string Short(string uid)
    {
        // Eight hyphens cannot come from the alphabet, so a blank UID stays distinct from any
        // hashed one.
        if (string.IsNullOrWhiteSpace(uid))
            return "--------";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(uid));
        var sb = new StringBuilder(8);
        for (int i = 0; i < 8; i++)
            sb.Append(Alphabet[digest[i] % Alphabet.Length]);
        return sb.ToString();
    }
}
