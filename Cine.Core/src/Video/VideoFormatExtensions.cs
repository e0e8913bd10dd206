namespace Cine.Core.Video;

/// <summary>
/// <see cref="VideoFormat"/> を書き出し先の判定に使う道具。
///
///   形式の並び（Mp4・Gif・Png・Jpeg）を壊さないように、
///   「動画か静止画か」はここだけで判定する。
/// </summary>
public static class VideoFormatExtensions
{
    /// <summary>静止画（PNG・JPEG）か。</summary>
    public static bool IsStill(this VideoFormat format) => format is VideoFormat.Png or VideoFormat.Jpeg;

    /// <summary>
    /// 拡張子（ドットなし）。書き出すファイル名に使う。
    /// </summary>
    public static string Extension(this VideoFormat format) => format switch
    {
        VideoFormat.Mp4 => "mp4",
        VideoFormat.Gif => "gif",
        VideoFormat.Png => "png",
        VideoFormat.Jpeg => "jpg",
        _ => "bin",
    };
}
