/*
 * Maps a transfer syntax UID to a record of display name, pixel encoding and whether pixel data
 * comes as encapsulated fragments, where IsSupported is true for every encoding other than
 * Unsupported. Resolve looks the UID up in a static table keyed with ordinal comparison. The table
 * marks three native little-endian syntaxes, RLE Lossless and three JPEG syntaxes as playable, and
 * lists big endian, JPEG Extended, JPEG-LS, JPEG 2000 and MPEG as unsupported. ToDictionary throws
 * if two entries share a UID, which would fail the type's static initialization.
 */
namespace Cine.Core.Dicom;

/// <summary>
/// 転送構文（データの符号化の種類）への対応状況です。
/// </summary>
/// <param name="Uid">転送構文の UID。</param>
/// <param name="DisplayName">人が読むための名前。</param>
/// <param name="Encoding">ピクセルデータの符号化の種類。</param>
/// <param name="IsEncapsulated">カプセル化（断片に分かれた圧縮）形式か。</param>
public sealed record TransferSyntaxInfo(
    string Uid,
    string DisplayName,
    PixelEncoding Encoding,
    bool IsEncapsulated)
{
    /// <summary>
    /// 再生できる形式か。
    /// </summary>
    public bool IsSupported => Encoding != PixelEncoding.Unsupported;
}

/// <summary>
/// 転送構文の対応状況を調べます。
///
/// 符号化の種類は、UID の完全一致だけで決めます。
/// 未知の UID は未対応の形式として扱います。
/// </summary>
public static class TransferSyntaxSupport
{
    /// <summary>
    /// UID から、転送構文の情報を引きます。
    /// </summary>
    /// <remarks>
    /// fo-dicom の <c>DicomTransferSyntax</c> は使わず、UID の値だけで
    /// 引きます。
    /// </remarks>
    public static TransferSyntaxInfo Resolve(string? uid)
    {
        // Null and empty UIDs skip the lookup, and the ordinal key matches only the exact
        // characters, so a UID differing in any character or extra whitespace is treated as
        // unknown.
        if (!string.IsNullOrEmpty(uid) && Table.TryGetValue(uid, out var info))
            return info;

        // Unknown UIDs get a fresh record marked Unsupported and encapsulated, and a null UID
        // shows the placeholder text in place of a UID.
        return new TransferSyntaxInfo(
            uid ?? "(不明)",
            "未知の形式",
            PixelEncoding.Unsupported,
            IsEncapsulated: true);
    }

    // UID をキーにした対応表。前半が再生できる構文、後半が未対応の構文。
    private static readonly Dictionary<string, TransferSyntaxInfo> Table =
        new[]
        {
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2",
                "Implicit VR Little Endian（非圧縮）",
                PixelEncoding.Native, IsEncapsulated: false),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.1",
                "Explicit VR Little Endian（非圧縮）",
                PixelEncoding.Native, IsEncapsulated: false),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.1.99",
                "Deflated Explicit VR Little Endian",
                PixelEncoding.Native, IsEncapsulated: false),

            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.5",
                "RLE Lossless",
                PixelEncoding.RleLossless, IsEncapsulated: true),

            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.50",
                "JPEG Baseline (Process 1)",
                PixelEncoding.JpegBaseline, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.57",
                "JPEG Lossless (Process 14)",
                PixelEncoding.JpegLossless, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.70",
                "JPEG Lossless (SV1)",
                PixelEncoding.JpegLossless, IsEncapsulated: true),

            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.2",
                "Explicit VR Big Endian（廃止）",
                PixelEncoding.Unsupported, IsEncapsulated: false),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.51",
                "JPEG Extended (Process 2 & 4)",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.80",
                "JPEG-LS Lossless",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.81",
                "JPEG-LS Near-Lossless",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.90",
                "JPEG 2000 Lossless",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.91",
                "JPEG 2000",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.100",
                "MPEG-2",
                PixelEncoding.Unsupported, IsEncapsulated: true),
            new TransferSyntaxInfo(
                "1.2.840.10008.1.2.4.102",
                "MPEG-4 AVC/H.264",
                PixelEncoding.Unsupported, IsEncapsulated: true),
        }.ToDictionary(t => t.Uid, StringComparer.Ordinal);
}
