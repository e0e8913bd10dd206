/*
 * Reads video frames from an AVI whose codec name is in the MJPEG list. It seeks to each frame's
 * chunk using the index that AviLayout finds, then decodes the chunk's bytes as a JPEG with WPF's
 * decoder. TryOpen reads the layout, rejects other codecs and empty indexes, then decodes frame 0
 * to learn the size; a null result leaves the file to the Source Reader path. GetFrame and Dispose
 * share one FileStream and a one-frame cache, and both lock _gate, so reads never overlap. A frame
 * that fails to decode is tried once more with a fixed Huffman table spliced in before its SOS
 * marker.
 */
namespace Cine.Core.Generic;

using System.IO;
using System.Windows.Media.Imaging;
using Cine.Core.Dicom;
using Cine.Core.Imaging;

/// <summary>
/// AVI（MJPEG）を、索引で 1 コマずつ読んで
/// <see cref="PixelFrame"/> にほどくコマ列。
/// </summary>
/// <remarks>
/// <para>
/// 各コマは WIC で JPEG としてデコードする。フレーム時間はヘッダー（strh）から取る。
/// 圧縮が MJPEG でないとき、または最初のコマを解けないときは開かず、
/// 呼び出し側が Source Reader で読む。
/// </para>
/// <para>
/// ハフマン表を省略した MJPEG のコマは、SOS の直前に標準のハフマン表を足して解き直す。
/// </para>
/// </remarks>
public sealed class AviMjpegFrameSource : GenericFrameSourceBase
{
    /// <summary>
    /// The header codec name is upper-cased before the lookup, so lower-case codes in the file
    /// still match these entries.
    /// </summary>
    private static readonly string[] MjpegCodes = { "MJPG", "AVRN", "DMB1", "MJPA", "JPEG", "AVDJ" };

    /// <summary>
    /// MJPEG で省略される標準ハフマン表（DHT 4 本）。
    /// 省略があるコマだけに足す。
    /// </summary>
    private const string StandardHuffmanHex =
        "ffc4001f0000010501010101010100000000000000000102030405060708090a0b" +
        "ffc400b5100002010303020403050504040000017d01020300041105122131410613516107227114" +
        "328191a1082342b1c11552d1f02433627282090a161718191a25262728292a3435363738393a4344" +
        "45464748494a535455565758595a636465666768696a737475767778797a83848586878889" +
        "8a92939495969798999aa2a3a4a5a6a7a8a9aab2b3b4b5b6b7b8b9bac2c3c4c5c6c7c8c9cad2d3d4d5d6d7d8d9dae1e2e3e4e5e6e7e8e9eaf1f2f3f4f5f6f7f8f9fa" +
        "ffc4001f0100030101010101010101010000000000000102030405060708090a0b" +
        "ffc400b51100020102040403040705040400010277000102031104052131061241510761711322328108144291a1b1c109233352f0156272d10a162434e125f11718191a262728292a35363738393a434445464748494a53" +
        "5455565758595a636465666768696a737475767778797a82838485868788898a92939495969798999aa2a3a4a5a6a7a8a9aab2b3b4b5b6b7b8b9bac2c3c4c5c6c7c8c9cad2d3d4d5d6d7d8d9dae2e3e4e5e6e7e8e9eaf2f3f4f5f6f7f8f9fa";

    private readonly string _path;
    private readonly FileStream _stream;
    /// <summary>
    /// File offset and byte length of each video chunk, in frame order; a size of 0 marks an empty
    /// frame that GetFrame replaces with an earlier one.
    /// </summary>
    private readonly List<(long Offset, int Size)> _chunks;
    private readonly double _frameMs;
    private readonly string _codec;
    private readonly string _indexSource;
    private readonly long _fileSize;
    private readonly object _gate = new();

    /// <summary>
    /// _last holds the last decoded frame and _lastIndex the index it was requested under, which
    /// differs from the chunk actually read when that chunk was empty.
    /// </summary>
    private PixelFrame? _last;
    private int _lastIndex = -1;
    private int _width;
    private int _height;
    private bool _disposed;

    private AviMjpegFrameSource(
        string path,
        FileStream stream,
        List<(long Offset, int Size)> chunks,
        double frameMs,
        string codec,
        string indexSource)
    {
        _path = path;
        _stream = stream;
        _chunks = chunks;
        _frameMs = frameMs;
        _codec = codec;
        _indexSource = indexSource;
        _fileSize = stream.Length;
    }

    public static AviMjpegFrameSource? TryOpen(string path)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(
              path,
              FileMode.Open,
              FileAccess.Read,
              FileShare.ReadWrite);
            var layout = AviLayout.Read(stream);
            if (layout is null)
            {
                stream.Dispose();
                return null;
            }

            if (!MjpegCodes.Contains(layout.Codec.ToUpperInvariant()))
            {
                GenericLog.Write($"AVI の圧縮が MJPEG ではない（{layout.Codec}）→ Source Reader で読む");
                stream.Dispose();
                return null;
            }

            var (chunks, indexSource) = layout.FindVideoChunks(stream);
            if (chunks.Count == 0)
            {
                stream.Dispose();
                return null;
            }

            var source = new AviMjpegFrameSource(path, stream, chunks, layout.FrameMs, layout.Codec, indexSource);
            // Ownership of the stream passes to source here; clearing the local keeps the outer
            // catch from disposing a stream that source will close itself.
            stream = null;

            // 最初のコマを読んで解像度を得る。読めないなら公開しない（Source Reader へ落ちる）。
            try
            {
                var first = source.GetFrame(0);
                source._width = first.Width;
                source._height = first.Height;
            }
            catch
            {
                // Disposing source also closes the stream it was handed.
                source.Dispose();
                GenericLog.Write("AVI の最初のコマを WIC で解けない → Source Reader で読む");
                return null;
            }

            GenericLog.Write($"AVI を開いた：{source._width}x{source._height}・{chunks.Count} コマ・索引 {indexSource}・{layout.FrameMs:0.###} ms/コマ");
            return source;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Only the listed exception types become a null result; others propagate. stream is
            // still non-null here only if the failure came before source took it over.
            stream?.Dispose();
            return null;
        }
    }

    public override int FrameCount => _chunks.Count;

    public override FrameRate Rate => new(1000.0 / _frameMs, "AVI のヘッダー（strh）");

    public override string Description => $"動画（AVI） {_chunks.Count} コマ";

    public override string Kind => "video";

    /// <summary>
    /// Every chunk, empty or not, counts as one frame time: 300 chunks at 33.3 ms give about 10,000
    /// ms.
    /// </summary>
    public override double DurationMs => _chunks.Count * _frameMs;

    public override string IndexSource => _indexSource;

    public override Diagnostics.DataStructureSnapshot Snapshot => new()
    {
        GenericContainer = "AVI",
        GenericCodec = _codec,
        GenericIndexSource = _indexSource,
        GenericShortFrames = 0,
        GenericDurationMs = Math.Round(DurationMs, 1),
        Columns = _width,
        Rows = _height,
        NumberOfFrames = _chunks.Count,
        FrameTimeMs = Math.Round(_frameMs, 3),
        FileSizeBytes = _fileSize,
    };

    /// <summary>
    /// Index times frame time, e.g. index 45 at 40 ms is 1800 ms; empty chunks keep their own slot
    /// on the timeline.
    /// </summary>
    public override double? ElapsedMs(int index) => index * _frameMs;

    /// <summary>
    /// 先頭から 1 秒ごとのコマを、最大 8 つまで表紙の候補にする。
    /// </summary>
    public override IReadOnlyList<int> RepresentativeCandidates()
    {
        // 1 秒ごと。最大 8 候補。
        var step = Math.Max(1, (int)Math.Round(1000.0 / _frameMs));
        // At about 33.3 ms per frame the step is 30, giving 0, 30, … 210 for a long clip, while a
        // 100-frame clip stops at 0, 30, 60, 90. Frame times above 2000 ms round the step to 0,
        // which Math.Max lifts to 1.
        var candidates = new List<int>();
        for (var k = 0; k < 8 && k * step < _chunks.Count; k++)
        {
            candidates.Add(k * step);
        }

        return candidates;
    }

    public override PixelFrame GetFrame(int index)
    {
        // 対象のコマが空なら、手前の空でないコマを使う（空のコマで黒くしない）。
        CheckIndex(index);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A repeat request for the same index skips the disk read and the decode; the caller
            // gets Copy of the cached frame, not the cached object.
            if (index == _lastIndex && _last is not null)
            {
                return Copy(_last);
            }

            var read = index;
            // Walks back to the nearest non-empty chunk: if chunks 5 and 4 are empty and 3 is not,
            // index 5 shows frame 3. The walk stops at 0, so an empty first chunk is an error.
            while (read > 0 && _chunks[read].Size == 0)
            {
                read--;
            }

            if (_chunks[read].Size == 0)
            {
                throw new InvalidDataException("AVI の最初のコマが空です。");
            }

            var (offset, size) = _chunks[read];
            var jpeg = new byte[size];
            _stream.Seek(offset, SeekOrigin.Begin);
            var bytesRead = 0;
            // Read may return fewer bytes than asked, so it loops until size bytes are in; a zero
            // return means the file ended inside the chunk.
            while (bytesRead < size)
            {
                var n = _stream.Read(jpeg, bytesRead, size - bytesRead);
                if (n <= 0)
                {
                    throw new InvalidDataException($"AVI の {index} コマ目が途中で切れています。");
                }

                bytesRead += n;
            }

            var frame = Decode(jpeg);
            // The cache is keyed by the requested index, not by read, so a later call for the same
            // empty slot is served from the cache.
            _last = frame;
            _lastIndex = index;
            return Copy(frame);
        }
    }

    /// <summary>
    /// コマ（JPEG）を WIC で解く。解けなければ標準ハフマン表を足して解き直す。
    /// 表を足せないコマ（SOS がない・すでに表がある）はデータのエラーとして返す。
    /// </summary>
    internal static PixelFrame Decode(byte[] jpeg)
    {
        // The stored bytes are decoded first; the retry runs only if that throws, and anything the
        // second decode throws propagates unchanged. OutOfMemoryException is never retried.
        try
        {
            return DecodeWic(jpeg);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var fixedJpeg = WithStandardHuffman(jpeg);
            if (fixedJpeg is null)
            {
                throw new InvalidDataException("AVI のコマ（JPEG）を解けませんでした。", ex);
            }

            return DecodeWic(fixedJpeg);
        }
    }

    private static PixelFrame DecodeWic(byte[] jpeg)
    {
        using var stream = new MemoryStream(jpeg, writable: false);
        // OnLoad makes the decoder read all the pixels now, before the MemoryStream is disposed at
        // the end of this method.
        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException("JPEG: フレームがありません。");
        }

        return WicImaging.ToPixelFrame(decoder.Frames[0]);
    }

    internal static byte[]? WithStandardHuffman(byte[] f)
    {
        // SOS の直前に表を入れる。すでにハフマン表があるなら触らない。
        var sos = FindMarker(f, 0xDA);
        // FindMarker starts at byte 2, past the two-byte start marker, and returns the first 0xFF
        // 0xDA pair, so the table goes in before the first scan.
        if (sos < 0)
        {
            return null;
        }

        // Any 0xFF 0xC4 pair before the scan means the frame already has a table, so no splice is
        // made and Decode reports the frame as bad.
        for (var i = 2; i + 1 < sos; i++)
        {
            if (f[i] == 0xFF && f[i + 1] == 0xC4)
            {
                return null;
            }
        }

        var table = Convert.FromHexString(StandardHuffmanHex);
        // The output is the input with the table inserted at sos: for a 1000-byte frame with SOS
        // at 600, bytes 0–599 stay put, the table follows, and the old bytes 600–999 move up by
        // the table length.
        var fixedJpeg = new byte[f.Length + table.Length];
        Buffer.BlockCopy(f, 0, fixedJpeg, 0, sos);
        Buffer.BlockCopy(table, 0, fixedJpeg, sos, table.Length);
        Buffer.BlockCopy(f, sos, fixedJpeg, sos + table.Length, f.Length - sos);
        return fixedJpeg;
    }

    private static int FindMarker(byte[] f, byte marker)
    {
        // Scans byte pairs; the i + 1 < length bound keeps f[i + 1] in range, and a buffer shorter
        // than 4 bytes returns -1.
        for (var i = 2; i + 1 < f.Length; i++)
        {
            if (f[i] == 0xFF && f[i + 1] == marker)
            {
                return i;
            }
        }

        return -1;
    }
    public override void Dispose()
    {
        // Repeat calls return early. Taking _gate lets a GetFrame already reading finish before
        // the stream closes, and later GetFrame calls throw ObjectDisposedException.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _stream.Dispose();
            _last = null;
        }
    }
}
