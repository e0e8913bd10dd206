/*
 * Base class for generic frame sources. Subclasses supply frame count, timing, description and
 * frame decoding, while the base returns null for pixel description and monochrome values and
 * treats every frame as a key frame by default. It also provides index checking, frame copying and
 * a file-size helper.
 */
using Cine.Core.Diagnostics;
using Cine.Core.Dicom;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.Core.Generic;

public abstract class GenericFrameSourceBase : IGenericFrameSource, IGrayscaleSamples
{
    public abstract int FrameCount { get; }
    public abstract FrameRate Rate { get; }
    public abstract string Description { get; }
    public abstract string Kind { get; }
    public abstract double DurationMs { get; }
    public abstract string IndexSource { get; }
    public abstract DataStructureSnapshot Snapshot { get; }
    public abstract double? ElapsedMs(int index);
    public abstract IReadOnlyList<int> RepresentativeCandidates();
    public abstract PixelFrame GetFrame(int index);
    public abstract void Dispose();

    public virtual int ShortFrames => 0;
    public GrayscaleWindow? WindowOverride { get; set; }
    public PixelDescription? Pixels => null;
    public double[]? TryGetMonochromeValues(int index) => null;

    /// <summary>指定したコマ以前で、最も近いキーフレームの番号。</summary>
    public virtual int KeyFrameAtOrBefore(int index) => Math.Clamp(index, 0, Math.Max(FrameCount - 1, 0));

    protected void CheckIndex(int index)
    {
        if (index < 0 || index >= FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"コマの番号が範囲の外です（{index}／{FrameCount}）。");
        }
    }

    /// <summary>
    /// Copies a frame's BGRA bytes into a new frame with the same width and height, so the copy
    /// shares no buffer with the source.
    /// </summary>
    protected static PixelFrame Copy(PixelFrame frame)
    {
        var result = new PixelFrame(frame.Width, frame.Height);
        Buffer.BlockCopy(frame.Bgra, 0, result.Bgra, 0, result.Bgra.Length);
        return result;
    }

    /// <summary>ファイルの大きさ。読めなければ 0。</summary>
    protected static long FileSize(string path)
    {
        // Any exception while reading the size, such as a missing file, gives 0.
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }
}
