/*
 * Gives the shared default still-image encoder and repacks BGRA frames into 8-bit gray or padded
 * 24-bit BGR for saving. IsGray decides whether the gray form fits.
 */
namespace Cine.Core.Imaging;

/// <summary>静止画の保存係の既定と、保存前の画素の詰め替え。</summary>
public static class StillImageEncoders
{
    /// <summary>既定の保存係（Windows の WIC）。</summary>
    public static IStillImageEncoder Default { get; } = new WicStillImageEncoder();

    /// <summary>すべての画素で B = G = R なら白黒とみなす（α は見ない）。</summary>
    public static bool IsGray(PixelFrame frame)
    {
        var buf = frame.Bgra;
        var length = frame.Width * frame.Height * 4;
        for (var p = 0; p < length; p += 4)
        {
            // Returns at the first pixel whose channels differ, so color images are usually
            // rejected early.
            if (buf[p] != buf[p + 1] || buf[p] != buf[p + 2]) return false;
        }
        return true;
    }

    /// <summary>1 画素 1 バイトの濃淡（行の幅 = 幅）。白黒のフレームの B を取る。</summary>
    public static byte[] ToGray8(PixelFrame frame)
    {
        var gray = new byte[frame.Width * frame.Height];
        var buf = frame.Bgra;
        for (var i = 0; i < gray.Length; i++)
        {
            gray[i] = buf[i * 4];
        }
        return gray;
    }

    /// <summary>1 画素 3 バイトの B, G, R。行の幅は 4 バイトの倍数に揃える。</summary>
    public static byte[] ToBgr24(PixelFrame frame, out int stride)
    {
        // Rounds up to a multiple of 4. For example, width 5 gives 15 bytes, padded to 16, and the
        // padding bytes stay 0.
        stride = (frame.Width * 3 + 3) & ~3;
        var bgr = new byte[stride * frame.Height];
        var buf = frame.Bgra;
        for (var y = 0; y < frame.Height; y++)
        {
            for (var x = 0; x < frame.Width; x++)
            {
                // The source row offset uses frame.Stride, and the destination uses the padded
                // stride.
                var s = y * frame.Stride + x * 4;
                var d = y * stride + x * 3;
                bgr[d] = buf[s];
                bgr[d + 1] = buf[s + 1];
                bgr[d + 2] = buf[s + 2];
            }
        }
        return bgr;
    }
}
