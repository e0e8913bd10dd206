/*
 * One item to import, either a video or a run of images, with its files, optional name, folder and
 * date, size and timing values. Each file entry carries a path, a byte size and a fingerprint
 * string.
 */
using Cine.Core.Generic;

namespace Cine.Core.Data;

/// <summary>
/// 取り込む一つの素材（動画、または一連の画像）。
/// </summary>
public sealed class GenericImportItem
{
    public required string ContentKey { get; init; }

    public required GenericKind Kind { get; init; }

    public required List<GenericImportFile> Files { get; init; }

    public string? OriginalFolder { get; init; }

    public string? OriginalName { get; init; }

    public DateOnly? NameDate { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int FrameCount { get; init; }

    public double? DurationMs { get; init; }

    public double? FrameTimeMs { get; init; }
}

public sealed record GenericImportFile(string Path, long Size, string Fingerprint);
