/*
 * Builds an identifier for this PC from the SHA-256 of a fixed prefix plus MachineGuid, or the
 * computer name if that cannot be read. The hash is worked out once, and it feeds both the hex
 * value that is stored and the short readable code. Matching is an exact, case-sensitive
 * comparison with the stored hex.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Cine.Core.Licensing;

/// <summary>
/// この PC の識別値。Windows ではレジストリの MachineGuid から、読めなければコンピューター名から作る。
/// 元の値はそのまま保存せず、SHA-256 の姿だけを使う。
/// </summary>
public static class MachineId
{
    /// <summary>表示用の文字数（区切りを除く）。</summary>
    private const int DisplayLength = 12;

    /// <summary>
    /// Lazy reads the source and hashes it only once per process, so a later registry change is not
    /// seen until restart.
    /// </summary>
    private static readonly Lazy<byte[]> Hash = new(() =>
        SHA256.HashData(Encoding.UTF8.GetBytes("cine|" + ReadSource())));

    /// <summary><c>license.machine_id</c> に保存する値（小文字の 16 進）。</summary>
    public static string GetStorageValue() => Convert.ToHexString(Hash.Value).ToLowerInvariant();

    /// <summary>問い合わせのときに読み上げてもらう姿。<c>XXXX-XXXX-XXXX</c>。</summary>
    public static string GetDisplayCode()
    {
        // Capacity is the 12 characters plus two hyphens.
        var sb = new StringBuilder(DisplayLength + 2);
        for (int i = 0; i < DisplayLength; i++)
        {
            // With a group size of 4, hyphens go before positions 4 and 8, which gives 14
            // characters.
            if (i > 0 && i % LicenseCode.GroupSize == 0)
            {
                sb.Append('-');
            }
            // The low 5 bits of each of the first 12 hash bytes pick an alphabet index from 0 to
            // 31.
            sb.Append(LicenseCode.Alphabet[Hash.Value[i] & 0b1_1111]);
        }
        return sb.ToString();
    }

    /// <summary>保存された値がこの PC のものか。</summary>
    public static bool Matches(string? storedValue) =>
        string.Equals(storedValue, GetStorageValue(), StringComparison.Ordinal);

    private static string ReadSource()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // 32 ビットの処理からでも 64 ビット側の値を読む（WOW6432Node には無い）。
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing or empty value falls through to the computer name, as does any
                // exception while reading the registry.
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                {
                    return guid;
                }
            }
            catch
            {
                // 読めなければコンピューター名に頼る
            }
        }
        // Non-Windows systems always use the computer name.
        return Environment.MachineName;
    }
}
