/*
 * Locates the video frames of an AVI file by reading only its RIFF structure. Read walks the
 * top-level chunks of the first RIFF 'AVI ' block, keeping the first hdrl list, every movi list
 * and the idx1 position, then scans any following RIFF 'AVIX' blocks for more movi lists. From
 * hdrl it picks the first stream whose strh type is vids and takes its codec FourCC, its two-digit
 * stream number and a frame duration. FindVideoChunks is called afterwards on the same stream and
 * returns each video chunk's data position and size, taken from idx1 when that index checks out
 * and otherwise found by walking the movi lists.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Cine.Core.Dicom;

namespace Cine.Core.Generic;

/// <summary>AVI のヘッダーとムービーチャンクを直接読む。動画を展開しない。</summary>
internal sealed class AviLayout
{
    /// <summary>
    /// FourCC taken from the strh handler field, replaced by the strf compression field when that
    /// is non-empty printable ASCII.
    /// </summary>
    public required string Codec { get; init; }
    public required double FrameMs { get; init; }
    /// <summary>
    /// Two-digit number of the chosen stream among all strl lists, e.g. the second stream gives
    /// "01", so its chunks are "01dc" or "01db".
    /// </summary>
    public required string StreamPrefix { get; init; }
    /// <summary>
    /// Each Start is the position of the four-byte "movi" type field, so the first chunk lies at
    /// Start + 4; each End is clamped to the file length.
    /// </summary>
    public List<(long Start, long End)> Movis { get; } = [];
    /// <summary>
    /// Position of the idx1 body just after its 8-byte header, or -1 when the file has no idx1
    /// chunk.
    /// </summary>
    public long Idx1Pos { get; set; } = -1;
    public long Idx1Size { get; set; }
    public bool HasAvix { get; set; }

    public static AviLayout? Read(FileStream s)
    {
        var head = new byte[12];
        s.Seek(0, SeekOrigin.Begin);
        if (!ReadExactly(s, head))
        {
            return null;
        }
        if (Encoding.ASCII.GetString(head, 0, 4) != "RIFF" || Encoding.ASCII.GetString(head, 8, 4) != "AVI ")
        {
            return null;
        }
        var fileLen = s.Length;
        // Chunks are scanned only up to the declared RIFF size plus its 8-byte header, clamped to
        // the file; a size field of 1000 gives end 1008.
        var end = Math.Min(fileLen, 8 + BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4, 4)));
        byte[]? hdrl = null;
        var movis = new List<(long Start, long End)>();
        long idx1Pos = -1;
        long idx1Size = 0;
        var hasAvix = false;
        long p = 12;
        var ch = new byte[12];
        // Each top-level chunk needs an 8-byte header (ID and little-endian size) inside the main
        // RIFF block.
        while (p + 8 <= end)
        {
            s.Seek(p, SeekOrigin.Begin);
            if (!ReadExactly(s, ch.AsSpan(0, 8)))
            {
                break;
            }
            var fid = Encoding.ASCII.GetString(ch, 0, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(ch.AsSpan(4, 4));
            if (fid == "LIST")
            {
                if (!ReadExactly(s, ch.AsSpan(8, 4)))
                {
                    break;
                }
                var type = Encoding.ASCII.GetString(ch, 8, 4);
                if (type == "hdrl" && hdrl == null)
                {
                    // The size includes the 4-byte list type that has already been read, so the
                    // body is size - 4 bytes; a body over 16 MiB or a size under 4 rejects the
                    // file.
                    if (size - 4 > 16 * 1024 * 1024 || size < 4)
                    {
                        return null;
                    }
                    hdrl = new byte[size - 4];
                    if (!ReadExactly(s, hdrl))
                    {
                        return null;
                    }
                }
                else if (type == "movi")
                {
                    // The stored Start is p + 8, the position of the "movi" type, and not the
                    // first chunk.
                    movis.Add((p + 8, Math.Min(fileLen, p + 8 + size)));
                }
            }
            else if (fid == "idx1")
            {
                idx1Pos = p + 8;
                idx1Size = size;
            }
            // RIFF pads odd-sized chunks to an even length, so a chunk of size 5 advances p by 14.
            p += 8 + size + (size & 1);
        }
        // Any extension RIFF blocks start right after the main block, rounded up to an even
        // offset; the scan stops at the first chunk there that is not RIFF.
        p = end + (end & 1);
        while (p + 12 <= fileLen)
        {
            s.Seek(p, SeekOrigin.Begin);
            if (!ReadExactly(s, ch) || Encoding.ASCII.GetString(ch, 0, 4) != "RIFF")
            {
                break;
            }
            long size = BinaryPrimitives.ReadUInt32LittleEndian(ch.AsSpan(4, 4));
            if (Encoding.ASCII.GetString(ch, 8, 4) == "AVIX")
            {
                hasAvix = true;
                var q = p + 12;
                var ex = Math.Min(fileLen, p + 8 + size);
                // Twelve bytes are needed so the LIST type can be compared with "movi".
                while (q + 12 <= ex)
                {
                    s.Seek(q, SeekOrigin.Begin);
                    if (!ReadExactly(s, ch))
                    {
                        break;
                    }
                    long cs = BinaryPrimitives.ReadUInt32LittleEndian(ch.AsSpan(4, 4));
                    if (Encoding.ASCII.GetString(ch, 0, 4) == "LIST" && Encoding.ASCII.GetString(ch, 8, 4) == "movi")
                    {
                        movis.Add((q + 8, Math.Min(fileLen, q + 8 + cs)));
                    }
                    q += 8 + cs + (cs & 1);
                }
            }
            p += 8 + size + (size & 1);
        }
        // Without both the header list and at least one movi list no frames can be located.
        if (hdrl == null || movis.Count == 0)
        {
            return null;
        }
        uint microSecPerFrame = 0;
        var found = -1;
        var n = 0;
        uint scale = 0, rate = 0;
        var fourcc = "";
        foreach (var (id, bs, be) in RiffChildren(hdrl, 0, hdrl.Length))
        {
            if (id == "avih" && be - bs >= 4)
            {
                microSecPerFrame = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(bs, 4));
            }
            else if (id == "LIST:strl")
            {
                // Every strl list is numbered, video or not, so the number matches the stream
                // prefix used in chunk IDs.
                var idx = n++;
                if (found >= 0)
                {
                    continue;
                }
                var video = false;
                foreach (var (childId, childStart, childEnd) in RiffChildren(hdrl, bs, be))
                {
                    // In strh the stream type is at offset 0, the handler at 4, scale at 20 and
                    // rate at 24, so at least 28 bytes are needed.
                    if (childId == "strh" && childEnd - childStart >= 28)
                    {
                        video = Encoding.ASCII.GetString(hdrl, childStart, 4) == "vids";
                        if (!video)
                        {
                            break;
                        }
                        fourcc = Encoding.ASCII.GetString(hdrl, childStart + 4, 4).TrimEnd('\0', ' ');
                        scale = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart + 20, 4));
                        rate = BinaryPrimitives.ReadUInt32LittleEndian(hdrl.AsSpan(childStart + 24, 4));
                    }
                    else if (childId == "strf" && video && childEnd - childStart >= 20)
                    {
                        // The compression field of the strf bitmap header sits at offset 16; a
                        // zero value trims to an empty string, so the strh handler is kept.
                        var comp = Encoding.ASCII.GetString(hdrl, childStart + 16, 4).TrimEnd('\0', ' ');
                        if (comp.Length > 0 && comp.All(ch => ch is >= ' ' and <= '~'))
                        {
                            fourcc = comp;
                        }
                    }
                }
                if (video)
                {
                    found = idx;
                }
            }
        }
        if (found < 0)
        {
            return null;
        }
        // Frame duration prefers scale/rate (scale 1, rate 30 gives 33.33 ms), then the avih
        // microseconds per frame (40000 gives 40 ms), then the default frame rate.
        var frameMs = scale > 0 && rate > 0 ? scale * 1000.0 / rate
            : microSecPerFrame > 0 ? microSecPerFrame / 1000.0 : 1000.0 / FrameRate.Default;
        var lay = new AviLayout
        {
            Codec = fourcc,
            FrameMs = frameMs,
            StreamPrefix = found.ToString("D2"),
            Idx1Pos = idx1Pos,
            Idx1Size = idx1Size,
            HasAvix = hasAvix,
        };
        lay.Movis.AddRange(movis);
        return lay;
    }

    /// <summary>
    /// True for four-character IDs with the chosen stream prefix that end in "dc" or "db", e.g.
    /// "00dc" when StreamPrefix is "00".
    /// </summary>
    private bool IsVideoChunk(string id) =>
        id.Length == 4 && id.StartsWith(StreamPrefix, StringComparison.Ordinal)
        && (id.EndsWith("dc", StringComparison.Ordinal) || id.EndsWith("db", StringComparison.Ordinal));

    /// <summary>
    /// idx1 is used only when there are no AVIX blocks and it holds at least one 16-byte entry; an
    /// idx1 that yields no entries falls back to walking the movi lists, and Source tells which
    /// path produced the list.
    /// </summary>
    public (List<(long Pos, int Size)> Entries, string Source) FindVideoChunks(FileStream s)
    {
        if (!HasAvix && Idx1Pos >= 0 && Idx1Size >= 16)
        {
            var viaIdx1 = FromIdx1(s);
            if (viaIdx1 is { Count: > 0 })
            {
                return (viaIdx1, "idx1");
            }
        }
        return (Walk(s), "chunks");
    }

    private List<(long Pos, int Size)>? FromIdx1(FileStream s)
    {
        // An index over 512 MiB is not loaded and the chunk walk is used instead.
        if (Idx1Size > 512L * 1024 * 1024)
        {
            return null;
        }
        var raw = new byte[Idx1Size];
        s.Seek(Idx1Pos, SeekOrigin.Begin);
        if (!ReadExactly(s, raw))
        {
            return null;
        }
        var video = new List<(string Id, long Offset, int Size)>();
        // Each idx1 entry is 16 bytes: chunk ID, flags, offset and size; only entries for the
        // chosen video stream are kept.
        for (var i = 0; i + 16 <= raw.Length; i += 16)
        {
            var id = Encoding.ASCII.GetString(raw, i, 4);
            if (IsVideoChunk(id))
            {
                var off = (long)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(i + 8, 4));
                // A size above int.MaxValue turns negative here and is rejected by the check
                // further down.
                var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(i + 12, 4));
                video.Add((id, off, len));
            }
        }
        if (video.Count == 0)
        {
            return null;
        }
        // オフセットが movi 始点基準とは限らない（1 基準・ファイル先頭基準の実例がある）ので、
        // 先頭と末尾のチャンク ID の一致で整合を確かめる
        var first = Movis[0].Start;
        long? baseOff = null;
        // The first candidate base that puts the expected chunk IDs at both the first and the last
        // offset is used; if neither fits, null sends the caller to the chunk walk.
        foreach (var b in new[] { first, 0L })
        {
            if (ChunkIdAt(s, b + video[0].Offset) == video[0].Id
                && ChunkIdAt(s, b + video[^1].Offset) == video[^1].Id)
            {
                baseOff = b;
                break;
            }
        }
        if (baseOff == null)
        {
            return null;
        }
        var flen = s.Length;
        var list = new List<(long Pos, int Size)>(video.Count);
        foreach (var (_, rel, size) in video)
        {
            // The stored position skips the chunk's 8-byte header, so it points at the frame data.
            var pos = baseOff.Value + rel + 8;
            // One entry that is negative or runs past the end of the file discards the whole
            // index.
            if (size < 0 || pos + size > flen)
            {
                return null;
            }
            list.Add((pos, size));
        }
        return list;
    }

    private List<(long Pos, int Size)> Walk(FileStream s)
    {
        var list = new List<(long Pos, int Size)>();
        var hdr = new byte[12];
        var flen = s.Length;
        foreach (var (start, end) in Movis)
        {
            // Chunks begin after the 4-byte "movi" type that Start points to.
            long r = start + 4;
            while (r + 8 <= end)
            {
                s.Seek(r, SeekOrigin.Begin);
                if (!ReadExactly(s, hdr.AsSpan(0, 8)))
                {
                    break;
                }
                var id = Encoding.ASCII.GetString(hdr, 0, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4, 4));
                // A LIST inside movi is entered rather than skipped: only its 12-byte header is
                // passed, so its child chunks are visited.
                if (id == "LIST")
                {
                    r += 12;
                    continue;
                }
                if (IsVideoChunk(id))
                {
                    // A truncated video chunk ends the scan of this movi list, but later movi
                    // lists are still walked.
                    if (r + 8 + size > flen)
                    {
                        break;
                    }
                    list.Add((r + 8, (int)size));
                }
                r += 8 + size + (size & 1);
            }
        }
        return list;
    }

    /// <summary>
    /// Reads the four-character ID at a position; an out-of-range position or a short read gives an
    /// empty string, so the caller's comparison fails.
    /// </summary>
    private static string ChunkIdAt(FileStream s, long position)
    {
        if (position < 0 || position + 4 > s.Length)
        {
            return "";
        }
        var id = new byte[4];
        s.Seek(position, SeekOrigin.Begin);
        return ReadExactly(s, id) ? Encoding.ASCII.GetString(id) : "";
    }

    /// <summary>
    /// LIST は「種別付き」の RIFF として扱い、ID を "LIST:種別" にして返す。
    /// </summary>
    private static IEnumerable<(string Id, int Start, int End)> RiffChildren(byte[] data, int start, int end)
    {
        // Yields each child chunk between start and end as (ID, body start, body end); a child of
        // size 10 at p is followed by the next one at p + 18.
        var p = start;
        while (p + 8 <= end)
        {
            var id = Encoding.ASCII.GetString(data, p, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 4, 4));
            var bodyStart = p + 8;
            // The body end is clamped to the parent end. A LIST whose type would lie past the
            // parent end is returned as a plain "LIST" chunk.
            var bodyEnd = (int)Math.Min(end, bodyStart + size);
            if (id == "LIST" && size >= 4 && bodyStart + 4 <= end)
            {
                yield return ("LIST:" + Encoding.ASCII.GetString(data, bodyStart, 4),
                    bodyStart + 4, bodyEnd);
            }
            else
            {
                yield return (id, bodyStart, bodyEnd);
            }
            // Iteration stops when the next chunk would begin beyond the parent end.
            var next = bodyStart + size + (size & 1);
            if (next > end)
            {
                yield break;
            }
            p = (int)next;
        }
    }

    /// <summary>
    /// Repeats Read until the buffer is full and returns false if the stream ends first, leaving
    /// the buffer partly filled.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = stream.Read(buffer[total..]);
            if (n <= 0)
            {
                return false;
            }
            total += n;
        }
        return true;
    }
}
