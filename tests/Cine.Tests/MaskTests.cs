/*
 * Tests mask painting and cropping on synthetic BGRA frames. MaskApplier fills rectangles given as
 * fractions of the frame. FrameCropper cuts a frame down to a rectangle and predicts the resulting
 * size, and both rely on MaskRect.ToPixels to turn fractions into pixel edges.
 */
using Cine.Core.Imaging;

namespace Cine.Tests;

public class MaskTests
{
    /// <summary>A frame whose every pixel differs, so a wrongly placed fill or copy shows.</summary>
    private static PixelFrame Gradient(int width, int height)
    {
        // Blue cycles every 251 pixels, green rises every seven pixels, and red is three times the
        // index cut to a byte. Alpha is always 255.
        var frame = new PixelFrame(width, height);
        for (var i = 0; i < width * height; i++)
        {
            frame.Bgra[i * 4] = (byte)(i % 251);
            frame.Bgra[i * 4 + 1] = (byte)(i / 7);
            frame.Bgra[i * 4 + 2] = (byte)(3 * i);
            frame.Bgra[i * 4 + 3] = 255;
        }
        return frame;
    }

    [Theory]
    [InlineData(MaskFillMode.Black)]
    [InlineData(MaskFillMode.Mosaic)]
    public void PaintsOnlyTheRectanglesToPixelsNames(MaskFillMode mode)
    {
        var frame = Gradient(40, 30);
        var before = (byte[])frame.Bgra.Clone();
        // 0.11×40 = 4.4 → 4 and 0.26×40 = 10.4 → 11; 0.1×30 = 3 and (0.1+0.2)×30 = 9.000…02 → 10:
        // a 7×7 area, under one mosaic block, so the mosaic is a single average colour.
        var rect = new MaskRect(0.11, 0.1, 0.15, 0.2);
        // The second rectangle starts beyond the frame's right edge, so it must leave every pixel
        // alone.
        MaskApplier.Apply(frame, new MaskSet { FillMode = mode, Rects = { rect, new MaskRect(1.2, 0, 0.3, 1) } });

        var (left, top, right, bottom) = rect.ToPixels(40, 30);
        Assert.Equal((4, 3, 11, 10), (left, top, right, bottom));
        var expected = new int[3];
        for (var c = 0; c < 3 && mode == MaskFillMode.Mosaic; c++)
        {
            var sum = 0;
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++) sum += before[(y * 40 + x) * 4 + c];
            // This is the integer average of each colour channel over the area. For Black the
            // expected values stay at zero.
            expected[c] = sum / ((right - left) * (bottom - top));
        }

        for (var y = 0; y < 30; y++)
        {
            for (var x = 0; x < 40; x++)
            {
                var p = (y * 40 + x) * 4;
                var inside = x >= left && x < right && y >= top && y < bottom;
                for (var c = 0; c < 4; c++)
                    Assert.Equal(inside ? (c == 3 ? 255 : expected[c]) : before[p + c], frame.Bgra[p + c]);
            }
        }
    }

    [Theory]
    [InlineData(0.25, 0.1, 0.5, 0.55, 30, 33)]   // 15..45 × 6..39
    [InlineData(0.5, 0.5, 0.9, 0.9, 30, 30)]     // clamped at the right and bottom
    [InlineData(1.5, 0, 0.2, 1, 60, 60)]         // outside: the whole frame
    public void CropGivesTheSizeSizeAfterPredicts(double x, double y, double w, double h, int width, int height)
    {
        var frame = Gradient(60, 60);
        var rect = new MaskRect(x, y, w, h);
        var cropped = FrameCropper.Crop(frame, rect);

        Assert.Equal((width, height), FrameCropper.SizeAfter(60, 60, rect));
        Assert.Equal((width, height), (cropped.Width, cropped.Height));
        // The top-left pixel comes from where ToPixels puts the crop's corner.
        var (left, top, _, _) = rect.ToPixels(60, 60);
        // A full-frame crop starts at pixel 0. Otherwise the corner sits at row top and column
        // left, four bytes per pixel.
        var source = width == 60 ? 0 : (top * 60 + left) * 4;
        Assert.Equal(frame.Bgra.AsSpan(source, 4).ToArray(), cropped.Bgra.AsSpan(0, 4).ToArray());
    }

    [Theory]
    [InlineData(0.25, 0.25, true)]     // 32×32 of 128
    [InlineData(0.25, 0.24, false)]    // 32×31
    public void CropMustKeep32Pixels(double w, double h, bool enough) =>
        Assert.Equal(enough, FrameCropper.IsLargeEnough(128, 128, new MaskRect(0, 0, w, h)));
}
