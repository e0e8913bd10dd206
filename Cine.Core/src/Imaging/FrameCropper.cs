namespace Cine.Core.Imaging;

/// <summary>
/// 切り出し枠（正規化座標）でフレームを切り抜く。
/// 大きさはマスクと同じ <see cref="MaskRect.ToPixels"/> で決めるので、塗る位置と切る位置が揃う。
/// </summary>
public static class FrameCropper
{
    /// <summary>切り抜いたあとの幅・高さの下限（px）。</summary>
    public const int MinimumSize = 32;

    /// <summary>
    /// 枠の範囲を新しいフレームに写して返す。枠が null・空・画像の外なら元のフレームをそのまま返す。
    /// </summary>
    public static PixelFrame Crop(PixelFrame frame, MaskRect? crop)
    {
        if (crop is not { IsEmpty: false } rect) return frame;
        var (left, top, right, bottom) = rect.ToPixels(frame.Width, frame.Height);
        if (right <= left || bottom <= top) return frame;

        var result = new PixelFrame(right - left, bottom - top);
        var rowBytes = result.Stride;
        for (var y = top; y < bottom; y++)
        {
            Buffer.BlockCopy(frame.Bgra, y * frame.Stride + left * 4, result.Bgra, (y - top) * rowBytes, rowBytes);
        }
        return result;
    }

    /// <summary><see cref="Crop"/> が返すフレームの幅・高さ。</summary>
    public static (int Width, int Height) SizeAfter(int width, int height, MaskRect? crop)
    {
        if (crop is not { IsEmpty: false } rect) return (width, height);
        var (left, top, right, bottom) = rect.ToPixels(width, height);
        // The same fallback as Crop: an area with no pixels keeps the whole frame.
        return right <= left || bottom <= top ? (width, height) : (right - left, bottom - top);
    }

    /// <summary>切り抜いたあとの幅と高さが、どちらも <see cref="MinimumSize"/> 以上かどうか。</summary>
    public static bool IsLargeEnough(int width, int height, MaskRect crop)
    {
        var (left, top, right, bottom) = crop.ToPixels(width, height);
        return right - left >= MinimumSize && bottom - top >= MinimumSize;
    }
}
