/*
 * Defines the 16-character code over a 32-character alphabet. Generate draws new codes,
 * TryNormalize turns typed or pasted input into the canonical form, and Format adds hyphens for
 * display. Hashing and lookup of the canonical form are done in CodeRegistry.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Licensing;

/// <summary>
/// ライセンスコードの姿と、表記ゆれの受容・正規化（機械での判定は <see cref="CodeRegistry"/>）。
/// </summary>
public static class LicenseCode
{
    /// <summary>コード本体の文字数（区切りを除く）。</summary>
    public const int Length = 16;

    /// <summary>区切りを入れる間隔。</summary>
    public const int GroupSize = 4;

    /// <summary>使う文字の並び（32種・添字は 5bit）。I L O U は字形の読み違えを避けて落としてある。</summary>
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>画面に出す姿。<c>XXXX-XXXX-XXXX-XXXX</c>。正規化済みの値を渡す。</summary>
    public static string Format(string normalized)
    {
        if (normalized.Length != Length)
        {
            return normalized;
        }
        // Capacity 19: sixteen characters plus three hyphens.
        var sb = new StringBuilder(Length + Length / GroupSize - 1);
        for (int i = 0; i < Length; i += GroupSize)
        {
            if (i > 0)
            {
                sb.Append('-');
            }
            sb.Append(normalized, i, GroupSize);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 入力を受け入れて正規化する。大文字小文字・区切り文字の有無・見分けにくい文字（I L O U）を
    /// 受け入れ、不正なら false。
    /// </summary>
    public static bool TryNormalize(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        var sb = new StringBuilder(Length);
        foreach (char raw in input)
        {
            char c = char.ToUpperInvariant(raw);
            // Spaces, tabs, line breaks, hyphens, underscores and full-width spaces are dropped,
            // so " o0ab-cdef-ghjk-mnpq " normalizes to "00ABCDEFGHJKMNPQ".
            if (c is ' ' or '-' or '_' or '\t' or '\r' or '\n' or '　')
            {
                continue; // 貼り付けたものの間隔だけを落とす
            }
            // I L は 1、O は 0、U は V に寄せる。これらはコードの字に出ない並びなので、
            // 受け入れた表記が別の姿を指すことは無い。
            c = c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                'U' => 'V',
                _ => c,
            };
            if (Alphabet.IndexOf(c) < 0)
            {
                return false;
            }
            sb.Append(c);
            // Rejects as soon as a seventeenth valid character arrives, without reading the rest
            // of the input.
            if (sb.Length > Length)
            {
                return false;
            }
        }
        if (sb.Length != Length)
        {
            return false;
        }
        normalized = sb.ToString();
        return true;
    }

    public static string Generate(RandomNumberGenerator rng)
    {
        Span<byte> bytes = stackalloc byte[Length];
        var sb = new StringBuilder(Length);
        rng.GetBytes(bytes);
        // Each random byte keeps its low 5 bits as an index: byte 199 gives 7, character '7', and
        // byte 63 gives 31, 'Z'. Sixteen characters of 5 bits each make the 80 bits the issuer's
        // duplicate note relies on.
        for (int i = 0; i < Length; i++)
        {
            // 並びの長さを 2 の冪（32）にしてあるので、下位 5bit を使っても偏らない。
            sb.Append(Alphabet[bytes[i] & 0b1_1111]);
        }
        return sb.ToString();
    }
}
