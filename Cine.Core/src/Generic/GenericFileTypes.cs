/*
 * Sorts file paths by extension into supported video, supported image, and known but unsupported
 * media formats. Matching uses Path.GetExtension with its leading dot and ignores case, so "A.JPG"
 * counts as an image and a name with no extension matches no set.
 */
using System.IO;

namespace Cine.Core.Generic;

/// <summary>受け付ける拡張子の範囲。</summary>
public static class GenericFileTypes
{
    public static readonly IReadOnlyCollection<string> VideoExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".avi" };
    public static readonly IReadOnlyCollection<string> ImageExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp" };
    public static readonly IReadOnlyCollection<string> KnownUnsupported =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mov", ".wmv", ".mkv", ".m4v", ".mpg", ".mpeg", ".ts", ".mts", ".m2ts",
            ".webm", ".flv", ".3gp", ".vob", ".asf", ".tif", ".tiff", ".heic", ".heif",
            ".gif", ".webp", ".jp2", ".j2k",
        };

    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));
    public static bool IsSupported(string path) => IsVideo(path) || IsImage(path);
    public static bool IsKnownUnsupported(string path) => KnownUnsupported.Contains(Path.GetExtension(path));

    /// <summary>対応範囲の内外を問わず、媒体らしい名前か。範囲外として数える側で使う。</summary>
    public static bool IsMediaLike(string path) => IsSupported(path) || IsKnownUnsupported(path);

    /// <summary>
    /// Lower-cased extension with its dot, e.g. ".mp4", used as a label for grouping.
    /// </summary>
    public static string ExtensionLabel(string path) => Path.GetExtension(path).ToLowerInvariant();
}
