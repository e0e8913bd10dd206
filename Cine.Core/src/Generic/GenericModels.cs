/*
 * Holds scan results: a file path with its media info, an item grouping one or more files of one
 * kind from one source path, and a folder-scan summary that counts items, image files and unusable
 * files by type.
 */
namespace Cine.Core.Generic;

public sealed class GenericFile
{
    public required string Path { get; init; }
    public required MediaInfo Info { get; init; }
}

public sealed class GenericItem
{
    public required GenericKind Kind { get; init; }
    public required string SourcePath { get; init; }
    public required List<GenericFile> Files { get; init; }
    public DateOnly? NameDate { get; init; }

    /// <summary>
    /// Reads the first file, so Files must not be empty.
    /// </summary>
    public MediaInfo Info => Files[0].Info;
}

/// <summary>フォルダ走査の結果。</summary>
public sealed class GenericScanResult
{
    public List<GenericItem> Items { get; } = [];
    public int FilesSeen { get; set; }
    public bool Cancelled { get; set; }
    public int VideoCount => Items.Count(i => i.Kind == GenericKind.Video);
    public int ImageFolderCount => Items.Count(i => i.Kind == GenericKind.Image);
    public int ImageCount => Items.Where(i => i.Kind == GenericKind.Image).Sum(i => i.Files.Count);

    /// <summary>使えなかったものの数（種類ごと）。</summary>
    public Dictionary<string, int> Unusable { get; } = new(StringComparer.Ordinal);
    public int UnusableCount => Unusable.Values.Sum();
    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// Also true when only unusable files were found, unlike HasItems.
    /// </summary>
    public bool HasAnything => Items.Count > 0 || Unusable.Count > 0;
}
