/*
 * Immutable value record grouping one export's path, format, dimensions, frame timing, file size,
 * elapsed time and optional warning.
 */
using System;

namespace Cine.Core.Video;

public sealed record ExportResult(
    string Path,
    VideoFormat Format,
    int Width,
    int Height,
    int FrameCount,
    double Fps,
    long FileSizeBytes,
    TimeSpan Elapsed,
    string SpeedDescription,
    int? GifDelayHundredths,
    string? Warning);
