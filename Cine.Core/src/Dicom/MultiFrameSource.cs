/*
 * Gives out the frames of one opened DICOM image file and keeps the most recently decoded frame so
 * that a repeated request for the same index skips decoding. One lock guards the cache, the frame
 * index and the window change. Changing the window clears the cache, so the next request decodes
 * again with the new window.
 */
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.Core.Dicom;

/// <summary>
/// 1 つの DICOM ファイル（マルチフレームまたは 1 枚）のコマを順に出す源。
/// 最後に復号したコマを 1 枚持っておき、同じコマをもう一度求められたら復号しなおさない
/// （書き出しは先頭のコマを 2 回読み、左右並べは最後のコマをくり返す）。
/// </summary>
public sealed class MultiFrameSource : IFrameSource, IGrayscaleSamples
{
    private readonly DicomImageFile _file;
    private readonly bool _copyValues;
    /// <summary>
    /// Guards _last and _lastIndex together, and also the file's window while it changes.
    /// </summary>
    private readonly object _gate = new();
    private PixelFrame? _last;
    private int _lastIndex = -1;

    /// <param name="copyValues">
    /// true なら <see cref="GetFrame"/> は毎回持っているコマの写しを返す（呼び出し側が書き換えてよい）。
    /// false なら持っているコマそのものを返すので、呼び出し側は書き換えない。
    /// </param>
    public MultiFrameSource(DicomImageFile file, bool copyValues)
    {
        _file = file;
        _copyValues = copyValues;
    }

    public int FrameCount => _file.FrameCount;
    public FrameRate Rate => _file.Rate;
    public DataStructureSnapshot Snapshot => _file.Snapshot;
    public PixelDescription? Pixels => _file.Pixels;

    /// <summary>変えると、持っているコマは古い窓で描いたものなので捨てる。</summary>
    public GrayscaleWindow? WindowOverride
    {
        get => _file.WindowOverride;
        set
        {
            lock (_gate)
            {
                _file.WindowOverride = value;
                // _lastIndex is left as it is, but a null _last still forces a decode on the next
                // GetFrame.
                _last = null;
            }
        }
    }

    public PixelFrame GetFrame(int index)
    {
        lock (_gate)
        {
            // For example, GetFrame(3) followed by GetFrame(3) decodes once, while GetFrame(3),
            // GetFrame(4), GetFrame(3) decodes three times.
            if (_last is null || _lastIndex != index)
            {
                _last = _file.GetFrame(index);
                _lastIndex = index;
            }
            // The copy is made inside the lock, so no decode for another index can replace _last
            // while it is being cloned.
            return _copyValues ? new PixelFrame(_last.Width, _last.Height, (byte[])_last.Bgra.Clone()) : _last;
        }
    }

    public double[]? TryGetMonochromeValues(int index) => _file.TryGetMonochromeValues(index);

    public void Dispose() => _file.Dispose();
}
