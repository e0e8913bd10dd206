/*
 * Reads an ordered list of still images as frames, one file per frame, and decodes each one with
 * WIC. The last decoded frame is cached under a lock, and callers always get a copy. Timing
 * members report no times, with duration 0, and the rate falls back to the sequence default. After
 * Dispose the cache is dropped and further decodes throw.
 */
namespace Cine.Core.Generic;

using System.IO;
using System.Windows.Media.Imaging;
using Cine.Core.Dicom;
using Cine.Core.Imaging;

/// <summary>
/// 静止画（JPEG / PNG / BMP）の並びを、1 ファイル 1 コマのコマ列として読む。
/// 各コマは WIC で解く。時刻の記録が無いので、速さは連番画像の既定値にする。
/// </summary>
public sealed class ImageFileFrameSource : GenericFrameSourceBase
{
    private readonly IReadOnlyList<string> _files;
    private readonly object _gate = new();

    private PixelFrame? _last;
    private int _lastIndex = -1;
    private bool _disposed;

    public ImageFileFrameSource(IReadOnlyList<string> orderedFiles)
    {
        _files = orderedFiles;
    }

    /// <summary>
    /// ヘッダーから読んだ画像の大きさが何通りあるか。<paramref name="stopAt"/> 通り見つけたら
    /// そこで止める。大きさの読めないファイルは数えない。
    /// </summary>
    public static int CountSizes(IReadOnlyList<string> files, int stopAt)
    {
        // The set holds distinct width and height pairs, so two files of the same size count once.
        var sizes = new HashSet<(int, int)>();
        foreach (var file in files)
        {
            // Add returns false for a size already seen, so the stop test runs only when a new
            // size is added. With stopAt 2, the first file of a second size ends the loop.
            if (MediaHeaderProbe.ProbeImage(file) is { } info && sizes.Add((info.Width, info.Height)) && sizes.Count >= stopAt)
            {
                break;
            }
        }

        return sizes.Count;
    }

    public override int FrameCount => _files.Count;

    /// <summary>
    /// A new FrameRate is built on every read.
    /// </summary>
    public override FrameRate Rate => new(FrameRate.SequenceDefault, "既定値（連番画像は元データに速度情報がないため）");

    public override string Description => $"画像 {_files.Count} 枚";

    public override string Kind => "image";

    /// <summary>
    /// Stills carry no times, so the duration is 0 and ElapsedMs is null.
    /// </summary>
    public override double DurationMs => 0;

    public override string IndexSource => "ファイルの並び";

    public override Diagnostics.DataStructureSnapshot Snapshot
    {
        get
        {
            // The first file's header is probed again on every read of Snapshot, and every file's
            // size is summed again as well.
            var info = MediaHeaderProbe.Probe(_files[0]);
            return new()
            {
                GenericContainer = Path.GetExtension(_files[0]).TrimStart('.').ToUpperInvariant(),
                GenericCodec = info?.Codec,
                GenericIndexSource = IndexSource,
                Columns = info?.Width,
                Rows = info?.Height,
                NumberOfFrames = _files.Count,
                FileSizeBytes = _files.Sum(FileSize),
            };
        }
    }

    public override double? ElapsedMs(int index) => null;

    /// <summary>
    /// 先頭から 8 枚までを表紙の候補にする。
    /// </summary>
    public override IReadOnlyList<int> RepresentativeCandidates() => Enumerable.Range(0, Math.Min(8, _files.Count)).ToList();

    public override PixelFrame GetFrame(int index)
    {
        // The index is checked before the lock is taken, so a bad index fails even after Dispose.
        CheckIndex(index);
        lock (_gate)
        {
            // Disposal is checked under the same lock that Dispose uses, so a decode cannot start
            // after Dispose has finished.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Every return is a copy, so callers cannot alter the cached frame.
            if (index == _lastIndex && _last is not null)
            {
                return Copy(_last);
            }

            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            using var stream = new FileStream(_files[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The decoder picks the format from the file's signature, not from its extension.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // A file with no frames throws with only its file name in the message, and the cache
            // is left unchanged.
            if (decoder.Frames.Count == 0)
            {
                throw new InvalidDataException($"画像にフレームがありません（{Path.GetFileName(_files[index])}）。");
            }

            var frame = WicImaging.ToPixelFrame(decoder.Frames[0]);
            // The cache keeps the uncopied frame. Only copies of it leave this method.
            _last = frame;
            _lastIndex = index;
            return Copy(frame);
        }
    }

    public override void Dispose()
    {
        lock (_gate)
        {
            // Clearing _last frees the cached pixels at once, and _disposed makes later GetFrame
            // calls throw.
            _disposed = true;
            _last = null;
        }
    }
}
