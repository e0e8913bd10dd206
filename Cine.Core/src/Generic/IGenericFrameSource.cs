/*
 * Joins frame access, disposal and grayscale samples for generic videos and images. It adds
 * per-frame elapsed time, total duration, key-frame lookup and representative-frame candidates.
 */
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.Core.Generic;

/// <summary>汎用の動画・画像をコマ単位で読むための入口。</summary>
public interface IGenericFrameSource : IFrameSource, IDisposable, IGrayscaleSamples
{
    string Kind { get; }

    double? ElapsedMs(int index);

    double DurationMs { get; }

    string IndexSource { get; }

    int ShortFrames { get; }

    IReadOnlyList<int> RepresentativeCandidates();

    int KeyFrameAtOrBefore(int index);
}
