/*
 * Builds a VideoIndex for a non-fragmented MP4/MOV file using only the sample tables inside its
 * moov box. ReadMoov scans the file's top-level boxes, copies the first moov payload into memory
 * and notes any moof. TryRead rejects fragmented files, then tries each trak in turn and returns
 * the first one ReadTrak accepts as video. ReadTrak walks mdia, minf and stbl with Find and
 * Children, which parse box headers inside the buffer, and turns stts, ctts, stss and stsz into
 * presentation times in 100-nanosecond units plus keyframe flags. A malformed layout yields null
 * rather than a partial index.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Cine.Core.Generic;

/// <summary>
/// MP4/MOV の moov box から索引を作る
/// </summary>
public static class Mp4Index
{
    /// <summary>
    /// Upper bound on the moov payload copied into memory; a larger moov makes ReadMoov return
    /// null.
    /// </summary>
    private const long MaxMoovBytes = 64L * 1024 * 1024;

    public static VideoIndex? TryRead(string path)
    {
        try
        {
            var moov = ReadMoov(path, out bool fragmented);
            // Null here covers no moov, an oversized or truncated moov, and a moof box found
            // anywhere in the file.
            if (moov == null || fragmented) return null;
            // 対象のtrafは今は持たないので、mvexが見えたら壊れない経路に戻す
            if (Children(moov, 0, moov.Length).Any(a => a.type == "mvex")) return null;
            // Tracks are tried in file order and the first video track that parses wins; non-video
            // or malformed tracks return null and the loop moves on.
            foreach (var (type, start, end) in Children(moov, 0, moov.Length))
            {
                if (type != "trak") continue;
                var index = ReadTrak(moov, start, end);
                if (index != null) return index;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException or OverflowException) { }
        return null;
    }

    private static byte[]? ReadMoov(string path, out bool fragmented)
    {
        fragmented = false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long fileLength = stream.Length;
        long offset = 0;
        var header = new byte[16];
        byte[]? result = null;
        // Each pass seeks to the next box start, so the scan goes on past moov to the end of the
        // file and still detects a moof that follows it.
        while (offset + 8 <= fileLength)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            if (!ReadExactly(stream, header.AsSpan(0, 8))) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            var type = Encoding.ASCII.GetString(header, 4, 4);
            int headerSize = 8;
            // A 32-bit size of 1 means a 64-bit size follows the type, making the header 16 bytes;
            // a size of 0 means the box runs to the end of the file.
            if (size == 1)
            {
                if (!ReadExactly(stream, header.AsSpan(8, 8))) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                headerSize = 16;
            }
            else if (size == 0) size = fileLength - offset;
            // A size smaller than its own header would stop the offset from advancing, so the scan
            // ends there.
            if (size < headerSize) break;
            if (type == "moof") fragmented = true;
            // Only the first moov is kept; the stream already sits just past its header, so the
            // payload read starts at its first child box.
            if (type == "moov" && result == null)
            {
                long payloadSize = size - headerSize;
                // A payload over MaxMoovBytes, or one that claims to run past the end of the file,
                // fails the whole read rather than being truncated.
                if (payloadSize > MaxMoovBytes || offset + size > fileLength) return null;
                result = new byte[payloadSize];
                if (!ReadExactly(stream, result)) return null;
            }
            offset += size;
        }
        return result;
    }

    private static VideoIndex? ReadTrak(byte[] d, int start, int end)
    {
        var mdia = Find(d, start, end, "mdia");
        if (mdia == null) return null;
        var handler = Find(d, mdia.Value.start, mdia.Value.end, "hdlr");
        // The hdlr payload holds version/flags (4 bytes), pre_defined (4 bytes), then the
        // four-character handler type, so 12 bytes are needed to read the type at offset 8.
        if (handler == null || handler.Value.end - handler.Value.start < 12) return null;
        if (Encoding.ASCII.GetString(d, handler.Value.start + 8, 4) != "vide") return null;
        var mediaHeader = Find(d, mdia.Value.start, mdia.Value.end, "mdhd");
        if (mediaHeader == null) return null;
        // mdhd version 1 stores 64-bit creation and modification times, which puts the timescale
        // at offset 20 instead of 12 as in version 0.
        uint timescale = d[mediaHeader.Value.start] == 1
            ? BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(mediaHeader.Value.start + 20, 4))
            : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(mediaHeader.Value.start + 12, 4));
        if (timescale <= 0) return null;
        var minf = Find(d, mdia.Value.start, mdia.Value.end, "minf");
        if (minf == null) return null;
        var stbl = Find(d, minf.Value.start, minf.Value.end, "stbl");
        if (stbl == null) return null;
        var stts = Find(d, stbl.Value.start, stbl.Value.end, "stts");
        if (stts == null) return null;
        var ctts = Find(d, stbl.Value.start, stbl.Value.end, "ctts");
        var stss = Find(d, stbl.Value.start, stbl.Value.end, "stss");
        var stsz = Find(d, stbl.Value.start, stbl.Value.end, "stsz");

        var decode = new List<long>();
        long current = 0;
        long deltaSum = 0;
        // Skips the 4-byte version/flags to reach the entry count; each stts entry is a (sample
        // count, delta) pair. For example one entry (3, 512) gives decode times 0, 512 and 1024
        // and a deltaSum of 1536.
        int p = stts.Value.start + 4;
        uint entries = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4)); p += 4;
        for (uint i = 0; i < entries; i++)
        {
            if (p + 8 > stts.Value.end) return null;
            uint count = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
            uint delta = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4, 4));
            if (decode.Count + (long)count > 50_000_000L) return null; // 実用上あり得ない入力の防御
            for (uint j = 0; j < count; j++) { decode.Add(current); current += delta; }
            deltaSum += (long)count * delta;
            p += 8;
        }
        // decode holds one time per sample, so its length is the sample count that sizes every
        // later table.
        int sampleCount = decode.Count;
        if (sampleCount == 0) return null;
        // stszのsample数が食い違うMP4は、読み捨ても作り足しもしない
        if (stsz != null && stsz.Value.end - stsz.Value.start >= 12)
        {
            // The stsz sample_count comes after version/flags and the default sample_size, at
            // offset 8.
            uint declared = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(stsz.Value.start + 8, 4));
            if (declared != (uint)sampleCount) return null;
        }
        // Composition times start as copies of decode times; samples that ctts does not cover, or
        // every sample when there is no ctts, keep their decode time.
        var composition = new long[sampleCount];
        for (int i = 0; i < sampleCount; i++) composition[i] = decode[i];
        if (ctts != null)
        {
            p = ctts.Value.start + 4;
            uint cttsEntries = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4)); p += 4;
            int sample = 0;
            for (uint i = 0; i < cttsEntries && sample < sampleCount; i++)
            {
                if (p + 8 > ctts.Value.end) return null;
                uint count = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
                // Offsets are read as signed 32-bit values and added to each sample in the run;
                // runs reaching past the last sample are cut off by the sample bound.
                int offset = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 4, 4));
                for (uint j = 0; j < count && sample < sampleCount; j++, sample++) composition[sample] += offset;
                p += 8;
            }
        }
        var isKey = new bool[sampleCount];
        // Without stss every sample is a sync sample; otherwise the 1-based sample numbers it
        // lists are marked, and numbers outside 1..sampleCount are ignored.
        if (stss == null) Array.Fill(isKey, true);
        else
        {
            p = stss.Value.start + 4;
            uint stssEntries = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4)); p += 4;
            for (uint i = 0; i < stssEntries; i++)
            {
                if (p + 4 > stss.Value.end) return null;
                uint number = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
                if (number >= 1 && number <= sampleCount) isKey[number - 1] = true;
                p += 4;
            }
        }
        var ptsHns = new long[sampleCount];
        // Converts timescale ticks to 100-nanosecond units through BigInteger so the
        // multiplication by 10,000,000 cannot overflow; for example 3003 ticks at timescale 30000
        // give 1,001,000.
        for (int i = 0; i < sampleCount; i++) ptsHns[i] = (long)((System.Numerics.BigInteger)composition[i] * 10000000 / timescale);
        // The duration is the sum of all stts deltas, i.e. the time from the first decode start to
        // the end of the last sample, in milliseconds.
        double durationMs = deltaSum * 1000.0 / timescale;
        // stts lists samples in decode order, so FromDecodeOrder sorts these times into
        // presentation order.
        return VideoIndex.FromDecodeOrder(ptsHns, isKey, durationMs, "stbl");
    }

    /// <summary>
    /// Yields (type, payload start, payload end) for each box directly inside [start, end), using
    /// the same 64-bit and run-to-end size rules as ReadMoov. It stops silently at the first box
    /// whose header or size does not fit the range, so siblings after it are not seen.
    /// </summary>
    internal static IEnumerable<(string type, int start, int end)> Children(byte[] data, int start, int end)
    {
        int p = start;
        while (p + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p, 4));
            var type = Encoding.ASCII.GetString(data, p + 4, 4);
            int headerSize = 8;
            if (size == 1)
            {
                if (p + 16 > end) yield break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(p + 8, 8));
                headerSize = 16;
            }
            else if (size == 0) size = end - p;
            if (size < headerSize || p + size > end) yield break;
            yield return (type, p + headerSize, (int)(p + size));
            p += (int)size;
        }
    }

    private static (int start, int end)? Find(byte[] data, int start, int end, string type)
    {
        // Returns the first direct child of the given type and does not look inside nested boxes.
        foreach (var child in Children(data, start, end))
            if (child.type == type) return (child.start, child.end);
        return null;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read before the buffer
    /// is full gives false instead of an exception.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer[total..]);
            if (read <= 0) return false;
            total += read;
        }
        return true;
    }
}
