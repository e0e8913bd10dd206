/*
 * Reads width, height, frame count, duration and codec from the headers of MP4/MOV, AVI, PNG, BMP
 * and JPEG files without decoding any samples. Probe chooses a parser by extension: `.avi` goes to
 * ProbeAvi, other video extensions go to ProbeMp4, and images go to ProbeImage, which checks the
 * leading signature and hands JPEG to a marker scan. The MP4 path walks top-level boxes on disk,
 * buffers only the moov box, then walks it in memory through Children and Find. The AVI path
 * likewise buffers only the hdrl list and walks it through RiffChildren. The parsers return null
 * for formats they do not recognise.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Cine.Core.Generic;

/// <summary>
/// 非 DICOM のメディアからヘッダー値だけを読むメタデータ取得部品。
///
/// 方針: 主要形式は境界検査付きの純マネージド解析器で読み、色形式の合成・分岐・圧縮形式は
/// 出荷済み Media Foundation の SourceReader に委ねる。どちら経由でも
/// <see cref="MediaInfo"/> は形式に依らず同一表現。返す値はすべて非 DICOM 由来であり、呼び出し側
/// (DICOM 配線) は DICOM 属性に入れてはならない。
/// </summary>
public static class MediaHeaderProbe
{
    // fMP4 の moov がこの上限を超える場合は診断のため読まない (家庭用ビデオは小さい)。
    private const long MaxMoovBytes = 64L * 1024 * 1024;

    /// <summary>拡張子でヘッダー位置を決め打ちして解析する。判定不能・非対応なら <c>null</c>。</summary>
    public static MediaInfo? Probe(string path)
    {
        // Opening the file or reading a field past the end of a buffer can throw. The filter lets
        // cancellation propagate, and every other exception falls through to the null below.
        try
        {
            if (GenericFileTypes.IsVideo(path))
            {
                // Only the `.avi` extension selects the RIFF parser. Every other video extension
                // goes to the box parser, which returns null when it finds neither a leading ftyp
                // nor a moov box.
                return Path.GetExtension(path).Equals(".avi", StringComparison.OrdinalIgnoreCase)
                    ? ProbeAvi(path)
                    : ProbeMp4(path);
            }
            if (GenericFileTypes.IsImage(path))
            {
                return ProbeImage(path);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // どの経路も持たない: 判定不能は null に正規化する (解析失敗は詳細値なしの取得成功に倒す)
        }

        // Reached for paths GenericFileTypes classes as neither video nor image, and for any
        // exception swallowed above.
        return null;
    }

    /// <summary>
    /// MP4 / MOV / ISO-BMFF (fMP4 を含む) の映像トラックを読む。moov の mvhd / mdhd / stbl を解析し、
    /// fragmented (mvex あり または moov に moof が先出し) では時間尺・サンプル数が信頼できないので
    /// 詳細項目を確定させない。どの ftyp / moov も見つからなければ null (解析不能)。
    /// </summary>
    public static MediaInfo? ProbeMp4(string path)
    {
        // FileShare.ReadWrite lets the probe open a file that another process still holds open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long length = stream.Length;
        bool foundBox = false;
        bool fragmented = false;
        byte[]? moov = null;

        long pos = 0;
        // 16 bytes hold the 8-byte box header plus the optional 64-bit largesize that follows it.
        var header = new byte[16];
        while (pos + 8 <= length)
        {
            stream.Seek(pos, SeekOrigin.Begin);
            if (!ReadExactly(stream, header, 8))
            {
                break;
            }

            // An ISO-BMFF box starts with a big-endian 32-bit size, which counts the header
            // itself, and a four-character type.
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            string type = Encoding.ASCII.GetString(header, 4, 4);
            int boxHeader = 8;
            // Size 1 means a 64-bit size follows, making the header 16 bytes. Size 0 means the box
            // runs to end of file: in a 1000-byte file, a box at offset 600 gets size 400.
            if (size == 1)
            {
                if (!ReadExactly(stream, header.AsSpan(8, 8)))
                {
                    break;
                }

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                boxHeader = 16;
            }
            else if (size == 0)
            {
                size = length - pos;
            }

            // A size smaller than its own header would leave pos stuck or move it backwards, so
            // the scan stops here.
            if (size < boxHeader)
            {
                break;
            }

            // ftyp counts as evidence of the format only when it is the very first box.
            if (pos == 0 && type == "ftyp")
            {
                foundBox = true;
            }

            // Any top-level moof, before or after moov, marks the file fragmented, because the
            // scan keeps going past moov.
            if (type == "moof")
            {
                fragmented = true;
            }

            if (type == "moov")
            {
                // After the header read the stream already sits at the box content, so moov is
                // read from there without a seek.
                long content = size - boxHeader;
                if (content > MaxMoovBytes)
                {
                    return null;
                }

                moov = new byte[content];
                if (!ReadExactly(stream, moov))
                {
                    return null;
                }
            }

            // A huge largesize moves pos past the file length, which ends the loop.
            pos += size;
        }

        // With neither a leading ftyp nor a moov box, the file is not treated as ISO-BMFF.
        if (!foundBox && moov is null)
        {
            return null;
        }

        if (moov is null)
        {
            // An ftyp without a moov box is reported as video with no details: zero size and
            // counts, and no codec.
            return new MediaInfo(GenericKind.Video, 0, 0, 0, 0, null);
        }

        // mvex also marks the file fragmented. This pass must finish before the track loop,
        // because ReadVideoTrak takes the flag as an argument.
        foreach (var (type, _, _) in Children(moov, 0, moov.Length))
        {
            if (type == "mvex")
            {
                fragmented = true;
            }
        }

        // Tracks are tried in file order, and the first one that yields a result wins. Non-video
        // tracks return null and are skipped.
        foreach (var (type, start, end) in Children(moov, 0, moov.Length))
        {
            if (type != "trak")
            {
                continue;
            }

            var info = ReadVideoTrak(moov, start, end, fragmented);
            if (info is not null)
            {
                return info;
            }
        }

        return null;
    }

    /// <summary>
    /// Descends trak, then mdia, reading the handler and media header, then minf, then stbl. Any
    /// missing mdia or a non-"vide" handler gives null. Missing deeper boxes leave zeros or a null
    /// codec.
    /// </summary>
    private static MediaInfo? ReadVideoTrak(byte[] data, int start, int end, bool fragmented)
    {
        var mdia = Find(data, start, end, "mdia");
        if (mdia is null)
        {
            return null;
        }

        var hdlr = Find(data, mdia.Value.Start, mdia.Value.End, "hdlr");
        // hdlr is a full box: 4 bytes of version/flags, 4 pre-defined bytes, then handler_type at
        // offset 8, so 12 bytes are required.
        if (hdlr is null || hdlr.Value.End - hdlr.Value.Start < 12)
        {
            return null;
        }
        if (Encoding.ASCII.GetString(data, hdlr.Value.Start + 8, 4) != "vide")
        {
            return null;
        }

        long timescale = 0;
        var mdhd = Find(data, mdia.Value.Start, mdia.Value.End, "mdhd");
        if (mdhd is not null)
        {
            int p = mdhd.Value.Start;
            // A version 1 mdhd has 64-bit creation and modification times, which moves timescale
            // from offset 12 (4+4+4) to offset 20 (4+8+8).
            timescale = data[p] == 1
                ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 20, 4))
                : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 12, 4));
        }

        int width = 0;
        int height = 0;
        string? codec = null;
        long frameCount = 0;
        long totalDelta = 0;

        var minf = Find(data, mdia.Value.Start, mdia.Value.End, "minf");
        var stbl = minf is null
            ? null
            : Find(data, minf.Value.Start, minf.Value.End, "stbl");
        if (stbl is not null)
        {
            var stsd = Find(data, stbl.Value.Start, stbl.Value.End, "stsd");
            // stsd holds 4 bytes of version/flags and 4 bytes of entry count, then the first
            // sample entry. Only that first entry is read. Its height field ends 44 bytes into the
            // box.
            if (stsd is not null && stsd.Value.End - stsd.Value.Start >= 44)
            {
                int entryStart = stsd.Value.Start + 8;
                codec = Encoding.ASCII.GetString(data, entryStart + 4, 4);
                // Skips the 8-byte entry header (size, format code) and 6 reserved bytes plus the
                // 2-byte data reference index. Width and height follow 16 more bytes of
                // visual-entry fields.
                int visual = entryStart + 8 + 8;
                width = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(visual + 16, 2));
                height = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(visual + 18, 2));
            }

            var stts = Find(data, stbl.Value.Start, stbl.Value.End, "stts");
            if (stts is not null)
            {
                // Skips version/flags, reads entry_count, then sums (sample_count, sample_delta)
                // pairs. The box end bounds the loop even if entry_count claims more entries.
                int q = stts.Value.Start + 4;
                uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(q, 4));
                q += 4;
                for (uint e = 0; e < entryCount && q + 8 <= stts.Value.End; e++, q += 8)
                {
                    uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(q, 4));
                    uint delta = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(q + 4, 4));
                    frameCount += count;
                    // Example: entries (100, 512) and (1, 256) give frameCount 101 and totalDelta
                    // 51456.
                    totalDelta += (long)count * delta;
                }
            }

            var stsz = Find(data, stbl.Value.Start, stbl.Value.End, "stsz");
            if (stsz is not null && stsz.Value.End - stsz.Value.Start >= 12)
            {
                // stsz holds 4 bytes of version/flags and 4 bytes of sample_size, then
                // sample_count, which replaces the stts total when it is nonzero.
                long sampleCount = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(stsz.Value.Start + 8, 4));
                // sample_count が 0 のときは stts の累積を残す
                if (sampleCount > 0)
                {
                    frameCount = sampleCount;
                }
            }
        }

        if (fragmented || frameCount <= 0 || timescale <= 0)
        {
            // 時間尺・サンプル数が信頼できない / 不足する場合は詳細項目を確定させない (受信側の安全な解釈)
            return new MediaInfo(GenericKind.Video, width, height, 0, 0, codec);
        }

        // Example: totalDelta 51456 with timescale 12800 gives 51456 × 1000 / 12800 = 4020 ms.
        double durationMs = totalDelta * 1000.0 / timescale;
        return new MediaInfo(GenericKind.Video, width, height, (int)Math.Min(frameCount, int.MaxValue), durationMs, codec);
    }

    /// <summary>
    /// Lazily yields each sibling box in [start, end) as its type plus a content range that
    /// excludes the header. Size 1 and size 0 are handled as in ProbeMp4, except that size 0
    /// extends only to the end of the given range.
    /// </summary>
    private static IEnumerable<(string Type, int Start, int End)> Children(byte[] data, int start, int end)
    {
        int p = start;
        while (p + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p, 4));
            string type = Encoding.ASCII.GetString(data, p + 4, 4);
            int header = 8;
            if (size == 1)
            {
                if (p + 16 > end)
                {
                    yield break;
                }

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(p + 8, 8));
                header = 16;
            }
            else if (size == 0)
            {
                size = end - p;
            }

            // Stops at the first box that overruns the range, so a child slice never reaches
            // beyond its parent.
            if (size < header || p + size > end)
            {
                yield break;
            }

            yield return (type, p + header, (int)(p + size));
            p += (int)size;
        }
    }

    /// <summary>
    /// Matches only direct children, with no recursion. It returns the first box of that type, or
    /// null if there is none.
    /// </summary>
    private static (int Start, int End)? Find(byte[] data, int start, int end, string type)
    {
        foreach (var (childType, childStart, childEnd) in Children(data, start, end))
        {
            if (childType == type)
            {
                return (childStart, childEnd);
            }
        }

        return null;
    }

    /// <summary>
    /// AVI (RIFF) の映像ストリーム (vids) と hdrl LIST の avih / strh / strf / odml を読む。
    /// RIFF/AVI チャンクだけを走査し、境界検査を付ける。
    /// vids ストリームが無ければ null (解析不能)。
    /// </summary>
    public static MediaInfo? ProbeAvi(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[12];
        // A RIFF file starts with "RIFF", a little-endian size and the form type, which must be
        // "AVI ".
        if (!ReadExactly(stream, header)
            || Encoding.ASCII.GetString(header, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(header, 8, 4) != "AVI ")
        {
            return null;
        }

        long length = stream.Length;
        long pos = 12;
        var chunk = new byte[12];
        byte[]? hdrl = null;
        // Walks top-level chunks: a four-character id, then a little-endian 32-bit size that
        // excludes the 8-byte header.
        while (pos + 8 <= length)
        {
            stream.Seek(pos, SeekOrigin.Begin);
            if (!ReadExactly(stream, chunk.AsSpan(0, 8)))
            {
                break;
            }

            string id = Encoding.ASCII.GetString(chunk, 0, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(4, 4));
            // A LIST body begins with its 4-byte list type, which the size includes; hence content
            // is size − 4.
            if (id == "LIST")
            {
                if (!ReadExactly(stream, chunk.AsSpan(8, 4)))
                {
                    break;
                }

                if (Encoding.ASCII.GetString(chunk, 8, 4) == "hdrl")
                {
                    long content = size - 4;
                    if (content > 16L * 1024 * 1024)
                    {
                        return null;
                    }

                    hdrl = new byte[content];
                    if (!ReadExactly(stream, hdrl))
                    {
                        return null;
                    }

                    break; // 映像のストリーム情報は hdrl に閉じる (movi へ降りない)
                }
            }

            // Chunk bodies are padded to even length: a 13-byte chunk advances 8 + 13 + 1 = 22
            // bytes. The seek at the top of the loop discards any extra LIST-type bytes already
            // read.
            pos += 8 + size + (size & 1);
        }

        if (hdrl is null)
        {
            return null;
        }

        int width = 0;
        int height = 0;
        long frameCount = 0;
        long streamFrames = 0;
        long optionalFrames = 0;
        long microsecondsPerFrame = 0;
        long rate = 0;
        long scale = 0;
        string? codec = null;
        bool hasVideo = false;

        // RiffChildren reports nested lists as "LIST:" plus the list type, with a range that
        // starts after that type.
        foreach (var (type, start, end) in RiffChildren(hdrl, 0, hdrl.Length))
        {
            if (type == "avih" && end - start >= 40)
            {
                // avih offsets: microseconds per frame at 0, total frames at 16, width at 32,
                // height at 36.
                microsecondsPerFrame = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(start, 4));
                frameCount = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(start + 16, 4));
                width = (int)BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(start + 32, 4));
                height = (int)BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(start + 36, 4));
            }
            else if (type == "LIST:strl" && !hasVideo)
            {
                bool videoStream = false;
                foreach (var (childType, childStart, childEnd) in RiffChildren(hdrl, start, end))
                {
                    if (childType == "strh" && childEnd - childStart >= 36)
                    {
                        videoStream = Encoding.ASCII.GetString(hdrl, childStart, 4) == "vids";
                        if (!videoStream)
                        {
                            break;
                        }

                        // strh offsets: type at 0, handler code at 4, scale at 20, rate at 24,
                        // length in frames at 32.
                        codec = Encoding.ASCII.GetString(hdrl, childStart + 4, 4).TrimEnd('\0', ' ');
                        scale = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart + 20, 4));
                        rate = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart + 24, 4));
                        streamFrames = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart + 32, 4));
                    }
                    else if (childType == "strf" && videoStream && childEnd - childStart >= 20)
                    {
                        int strfWidth = BinaryPrimitives.ReadInt32LittleEndian(hdrl.AsSpan(childStart + 4, 4));
                        int strfHeight = BinaryPrimitives.ReadInt32LittleEndian(hdrl.AsSpan(childStart + 8, 4));
                        if (strfWidth > 0)
                        {
                            width = strfWidth;
                        }

                        if (strfHeight != 0)
                        {
                            // A negative height marks a top-down bitmap, so only the magnitude is
                            // kept.
                            height = Math.Abs(strfHeight);
                        }

                        string compression = Encoding.ASCII.GetString(hdrl, childStart + 16, 4).TrimEnd('\0', ' ');
                        if (compression.Length > 0)
                        {
                            codec = compression; // 圧縮指定があるときだけ strh より詳細な値で上書きする
                        }
                    }
                }

                if (videoStream)
                {
                    hasVideo = true;
                }
            }
            else if (type == "LIST:odml")
            {
                foreach (var (childType, childStart, childEnd) in RiffChildren(hdrl, start, end))
                {
                    if (childType == "dmlh" && childEnd - childStart >= 4)
                    {
                        // dmlh begins with a total frame count, which takes priority over the
                        // other counts below.
                        optionalFrames = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart, 4));
                    }
                }
            }
        }

        if (!hasVideo)
        {
            return null;
        }

        // Frame count priority: dmlh, then strh length, then avih total frames.
        long frames = optionalFrames > 0 ? optionalFrames : streamFrames > 0 ? streamFrames : frameCount;
        // Example: scale 1001 and rate 30000 give about 33.37 ms per frame. Without them, avih's
        // 40000 µs gives 40 ms.
        double frameMs = rate > 0 && scale > 0
            ? scale * 1000.0 / rate
            : microsecondsPerFrame > 0
                ? microsecondsPerFrame / 1000.0
                : 0.0;
        if (frames <= 0 || frameMs <= 0)
        {
            return new MediaInfo(GenericKind.Video, width, height, 0, 0, codec);
        }

        // Example: 300 frames × 40 ms = 12000 ms.
        return new MediaInfo(GenericKind.Video, width, height, (int)Math.Min(frames, int.MaxValue), frames * frameMs, codec);
    }

    /// <summary>
    /// Yields each chunk's type and body range. A truncated body is clamped to the range end and
    /// still yielded. The next offset includes the pad byte, and iteration ends once that offset
    /// passes the end.
    /// </summary>
    private static IEnumerable<(string Type, int Start, int End)> RiffChildren(byte[] data, int start, int end)
    {
        for (int p = start; p + 8 <= end;)
        {
            string type = Encoding.ASCII.GetString(data, p, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 4, 4));
            int bodyStart = p + 8;
            long next = bodyStart + size;
            if (next > end)
            {
                next = end;
            }

            if (type == "LIST" && size >= 4)
            {
                string listType = Encoding.ASCII.GetString(data, bodyStart, 4);
                yield return ("LIST:" + listType, bodyStart + 4, (int)next);
            }
            else
            {
                yield return (type, bodyStart, (int)next);
            }

            long following = bodyStart + size + (size & 1);
            if (following > end)
            {
                yield break;
            }

            p = (int)following;
        }
    }

    /// <summary>
    /// JPEG / PNG / BMP の寸法を先頭バイトだけから決め打ちで読む。
    /// 先頭署名が無い・切り詰め・境界超えは null。
    /// </summary>
    public static MediaInfo? ProbeImage(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[32];
        // One Read of at most 32 bytes covers every PNG and BMP field used. JPEG re-seeks and
        // reads on its own.
        int read = stream.Read(head, 0, head.Length);
        if (read < 8)
        {
            return null;
        }

        // PNG: 89 50 4E 47 + IHDR (幅4 + 高さ4)
        if (head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
        {
            // After the 8-byte signature and the 4-byte chunk length, the IHDR type sits at 12,
            // width at 16 and height at 20.
            if (read < 24 || Encoding.ASCII.GetString(head, 12, 4) != "IHDR")
            {
                return null;
            }

            uint width = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16, 4));
            int height = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20, 4));
            // A width of 2³¹ or more turns negative in the int cast, and Image then returns null.
            return Image((int)width, height, "PNG");
        }

        // BMP: 42 4D + Windows / OS-2 の情報ヘッダー (高さは負 = 上から下)
        if (head[0] == 0x42 && head[1] == 0x4D)
        {
            if (read < 26)
            {
                return null;
            }

            // The DIB header size sits at offset 14, right after the 14-byte file header. Size 12
            // is the older header with 16-bit dimensions. Larger headers use signed 32-bit
            // dimensions at 18 and 22.
            uint dibSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(14, 4));
            if (dibSize == 12)
            {
                int width = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(18, 2));
                int height = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(20, 2));
                return Image(width, height, "BMP");
            }

            int w = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(18, 4));
            int h = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(22, 4));
            return Image(w, Math.Abs(h), "BMP");
        }

        // JPEG: FF D8 から走査して SOF マーカーの寸法を読む
        if (head[0] == 0xFF && head[1] == 0xD8)
        {
            return ProbeJpeg(stream);
        }

        return null;
    }

    private static MediaInfo? ProbeJpeg(FileStream stream)
    {
        // Restarts just after the SOI marker, so the 32 bytes already read play no part.
        stream.Seek(2, SeekOrigin.Begin);
        var marker = new byte[9];
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                return null;
            }

            // Any byte other than 0xFF between segments is skipped.
            if (b != 0xFF)
            {
                continue;
            }

            int code;
            // Repeated 0xFF bytes are fill before the marker code.
            do
            {
                code = stream.ReadByte();
            }
            while (code == 0xFF);

            if (code < 0)
            {
                return null;
            }

            // TEM and RST0–RST7 carry no length field, so nothing follows them to skip.
            if (code == 0x01 || (code >= 0xD0 && code <= 0xD7))
            {
                continue; // スタンドアロンマーカー
            }

            if (code == 0xD9 || code == 0xDA)
            {
                return null; // 寸法を持つ SOF に達する前に終端
            }

            if (!ReadExactly(stream, marker.AsSpan(0, 2)))
            {
                return null;
            }

            // The segment length counts its own 2 bytes, so a value below 2 cannot be valid, and
            // the skip below is length − 2.
            int segmentLength = BinaryPrimitives.ReadUInt16BigEndian(marker.AsSpan(0, 2));
            if (segmentLength < 2)
            {
                return null;
            }

            // C0–CF are frame headers except C4, C8 and CC. The payload starts with a precision
            // byte, then a 16-bit height and a 16-bit width.
            bool sof = code is >= 0xC0 and <= 0xCF && code is not 0xC4 and not 0xC8 and not 0xCC;
            if (sof)
            {
                if (!ReadExactly(stream, marker.AsSpan(0, 5)))
                {
                    return null;
                }

                int height = BinaryPrimitives.ReadUInt16BigEndian(marker.AsSpan(1, 2));
                int width = BinaryPrimitives.ReadUInt16BigEndian(marker.AsSpan(3, 2));
                return Image(width, height, "JPEG");
            }

            stream.Seek(segmentLength - 2, SeekOrigin.Current);
        }
    }

    private static MediaInfo? Image(int w, int h, string codec)
    {
        // A zero or negative dimension yields null. A valid image always reports one frame, zero
        // duration and the given codec label.
        if (w <= 0 || h <= 0)
        {
            return null;
        }

        return new MediaInfo(GenericKind.Image, w, h, 1, 0, codec);
    }

    /// <summary>
    /// A single Stream.Read may return fewer bytes than asked, so this loops. It returns false if
    /// the stream ends first, leaving a partly filled buffer.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            int read = stream.Read(buffer[filled..]);
            if (read <= 0)
            {
                return false;
            }

            filled += read;
        }

        return true;
    }

    private static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        return ReadExactly(stream, buffer.AsSpan(0, count));
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        return ReadExactly(stream, buffer.AsSpan());
    }
}
