/*
 * Converts between WPF bitmaps and the program's BGRA PixelFrame: it decodes a JPEG, converts any
 * BitmapSource, shrinks images for previews, trims them to even dimensions and saves them as PNG.
 * Each path uses Bgra32 with the frame's own stride, so the byte layout is the same throughout.
 */
namespace Cine.Core.Imaging;

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// WIC（Windows Imaging Component）による JPEG のデコードとビットマップ変換。
/// </summary>
/// <remarks>
/// 静止画書き出し・小窓のプレビューは Windows の WIC に任せる。
/// 失敗は呼び出し側で捕まえる。
///
/// <para>変換先のピクセル形式は BGRA（バイト順 B,G,R,A）の 4 バイト列。</para>
/// </remarks>
public static class WicImaging
{
    /// <summary>
    /// JPEG を <see cref="PixelFrame"/> にデコードする。
    /// </summary>
    public static PixelFrame DecodeJpeg(byte[] jpegBytes, bool invertForMonochrome1)
    {
        using var stream = new MemoryStream(jpegBytes, writable: false);
        // OnLoad forces full decoding here, before the MemoryStream is closed when the method
        // exits.
        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException("JPEG: フレームが含まれていません。");
        }

        return ToPixelFrame(decoder.Frames[0], invertForMonochrome1);
    }

    /// <summary>
    /// WPF の <see cref="BitmapSource"/> を BGRA の <see cref="PixelFrame"/> に変換する。
    /// <paramref name="invert"/> のときは R/G/B を反転する（α はそのまま）。
    /// </summary>
    public static PixelFrame ToPixelFrame(BitmapSource source, bool invert = false)
    {
        // Sources already in Bgra32 are copied directly; any other format is converted first, so
        // the copied bytes always match the frame's layout.
        var converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var frame = new PixelFrame(width, height);
        converted.CopyPixels(frame.Bgra, frame.Stride, 0);

        if (invert)
        {
            var dst = frame.Bgra;
            // Only B, G and R are flipped, e.g. 30 becomes 225; the fourth byte of each pixel
            // keeps its alpha.
            for (var i = 0; i < dst.Length; i += 4)
            {
                dst[i] = (byte)(255 - dst[i]);
                dst[i + 1] = (byte)(255 - dst[i + 1]);
                dst[i + 2] = (byte)(255 - dst[i + 2]);
            }
        }

        return frame;
    }

    /// <summary>
    /// 縦横比を保って <paramref name="targetWidth"/> 幅に縮小する（プレビュー用）。
    /// 拡大はしない（<paramref name="targetWidth"/> が元の幅以上なら元のまま返す）。
    /// </summary>
    public static PixelFrame Resize(PixelFrame frame, int targetWidth)
    {
        // Non-positive targets and targets not smaller than the current width return the same
        // instance, not a new frame.
        if (targetWidth <= 0 || targetWidth >= frame.Width)
        {
            return frame;
        }

        var scale = (double)targetWidth / frame.Width;
        // Height keeps the aspect ratio and is at least 1 px: 1920x1080 scaled to 640 gives scale
        // 1/3 and height 360. The vertical factor is then taken from the rounded height so the
        // output lands on that height.
        var targetHeight = Math.Max(1, (int)Math.Round(frame.Height * scale));

        var source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Bgra, frame.Stride);
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, (double)targetHeight / frame.Height));

        var result = new PixelFrame(scaled.PixelWidth, scaled.PixelHeight);
        scaled.CopyPixels(result.Bgra, result.Stride, 0);
        return result;
    }

    /// <summary>
    /// 奇数の幅／高さを偶数に切り落とす。
    /// 何も切れなければ元の面をそのまま返す。
    /// </summary>
    public static PixelFrame CropToEven(PixelFrame frame)
    {
        // Clearing the low bit drops one column or row from odd sizes: 1921x1081 becomes
        // 1920x1080, while a side of 1 becomes 0 and fails below.
        var width = frame.Width & ~1;
        var height = frame.Height & ~1;
        if (width == frame.Width && height == frame.Height)
        {
            return frame;
        }

        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException($"画像が小さすぎます（{frame.Width}x{frame.Height}）。");
        }

        var result = new PixelFrame(width, height);
        var copyBytes = result.Stride;
        for (var y = 0; y < height; y++)
        {
            // Each row copies result.Stride bytes from the start of a source row, so the dropped
            // right-hand column is simply skipped.
            Buffer.BlockCopy(frame.Bgra, y * frame.Stride, result.Bgra, y * result.Stride, copyBytes);
        }

        return result;
    }

    /// <summary>
    /// <see cref="PixelFrame"/> を PNG ファイルに書き出す。
    /// </summary>
    public static void SavePng(PixelFrame frame, string path)
    {
        var source = BitmapSource.Create(
            frame.Width,
            frame.Height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            frame.Bgra,
            frame.Stride);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        // Missing parent folders are created; a bare file name gives an empty directory, and
        // nothing is created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create replaces any existing file at the path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        encoder.Save(stream);
    }
}
