/*
 * Writes a PixelFrame to a PNG or JPEG file with WPF's encoders. Frames that StillImageEncoders
 * classifies as gray are written as one-byte Gray8, all others as three-byte Bgr24, so alpha is
 * dropped either way. If the write fails, the file at the target path is removed.
 */
namespace Cine.Core.Imaging;

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// WIC（Windows Imaging Component）による静止画の書き出し。
/// Windows 標準の PNG と JPEG はここに任せる。
/// </summary>
/// <remarks>
/// <para>静止画書き出しは PNG と JPEG だけ。</para>
/// <para>白黒反転はしない。</para>
/// </remarks>
public sealed class WicStillImageEncoder : IStillImageEncoder
{
    public string Name => "WIC";

    public void Save(PixelFrame frame, string path, StillImageFormat format, int jpegQuality)
    {
        BitmapSource source;
        BitmapEncoder encoder;
        if (StillImageEncoders.IsGray(frame))
        {
            var gray = StillImageEncoders.ToGray8(frame);
            // Gray8 has one byte per pixel, so the stride equals the width.
            source = BitmapSource.Create(
                frame.Width, frame.Height, 96, 96,
                PixelFormats.Gray8, null, gray, frame.Width);
        }
        else
        {
            var bgr = StillImageEncoders.ToBgr24(frame, out var bgrStride);
            source = BitmapSource.Create(
                frame.Width, frame.Height, 96, 96,
                PixelFormats.Bgr24, null, bgr, bgrStride);
        }

        // 面を Freeze して、別スレッドからも読めるようにする。
        source.Freeze();

        switch (format)
        {
            case StillImageFormat.Png:
                encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
                break;
            case StillImageFormat.Jpeg:
                // Quality is clamped to the 1–100 range, so 0 is written at 1 and 150 at 100.
                encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) };
                break;
            default:
                throw new NotSupportedException($"未対応の静止画の形式です（{format}）。");
        }

        encoder.Frames.Add(BitmapFrame.Create(source));

        try
        {
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }
        catch
        {
            // FileMode.Create has already emptied any existing file, so after a failure the old
            // contents are gone either way; deleting the file leaves no partial output.
            TryDelete(path);
            throw;
        }
    }

    /// <summary>作りかけの最終ファイルを残さない。</summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 後始末の失敗は本筋の例外を隠さない。
        }
    }
}
