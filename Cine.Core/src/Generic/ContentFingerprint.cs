/*
 * Produces content-based fingerprints. Compute hashes a file's length together with either its
 * whole content (4 MiB or less) or three 1 MiB samples taken from the start, middle and end.
 * SeriesKey then combines the media kind, the normalized source path and the size and fingerprint
 * of each file into one SHA-256 key, given as uppercase hex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cine.Core.Generic;

/// <summary>
/// 版付け用フィンガープリント。ファイルの「更新日時」ではなく内容から作る。
/// 大きいファイルは先頭・中央・末尾だけを読む。
/// </summary>
public static class ContentFingerprint
{
    public const int WholeLimit = 4 * 1024 * 1024;
    public const int RegionSize = 1024 * 1024;

    /// <summary>
    /// (文字列のフィンガープリント, ファイルの大きさ)。ファイルが小さいときは全体を、
    /// 大きいときは先頭・中央・末尾を読む。大きさも指紋に含める。
    /// </summary>
    public static (string Fingerprint, long Length) Compute(string path, CancellationToken cancellationToken = default)
    {
        // FileShare.ReadWrite lets the file be opened while another handle may still be writing to
        // it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
        var length = stream.Length;
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashing the length first means two files with identical sampled regions but different
        // sizes get different fingerprints.
        digest.AppendData(BitConverter.GetBytes(length));
        var buffer = new byte[RegionSize];
        if (length <= WholeLimit)
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                digest.AppendData(buffer, 0, read);
            }
            return (Convert.ToHexString(digest.GetHashAndReset()), length);
        }
        // Sample starts for a 10 MiB file are 0, 4.5 MiB and 9 MiB; a region that ends early is
        // hashed with the bytes actually read.
        foreach (var position in new[] { 0L, length / 2 - RegionSize / 2, Math.Max(0, length - RegionSize) })
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.Seek(position, SeekOrigin.Begin);
            var total = 0;
            while (total < RegionSize)
            {
                var n = stream.Read(buffer, total, RegionSize - total);
                if (n <= 0)
                {
                    break;
                }
                total += n;
            }
            digest.AppendData(buffer, 0, total);
        }
        return (Convert.ToHexString(digest.GetHashAndReset()), length);
    }

    /// <summary>
    /// 系列の恒久キー。置き場所の大文字小文字の違いでキーを変えないよう、置き場所は
    /// フルパスを大文字に正規化する。
    /// </summary>
    public static string SeriesKey(GenericKind kind, string sourcePath, IEnumerable<(long Size, string Fingerprint)> files)
    {
        var builder = new StringBuilder();
        builder.Append(kind == GenericKind.Video ? "video" : "image").Append('|');
        builder.Append(Path.GetFullPath(sourcePath).TrimEnd('\\', '/').ToUpperInvariant()).Append('|');
        // Files are appended in the order given, so the same files in a different order give a
        // different key.
        foreach (var (size, fingerprint) in files)
        {
            builder.Append(size).Append(':').Append(fingerprint).Append(';');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
}
