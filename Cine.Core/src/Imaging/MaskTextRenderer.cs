namespace Cine.Core.Imaging;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// マスク矩形に添えた文字（最大 2 行）を、塗ったあとの矩形の中央に白で焼き込む。
/// 透かし（<see cref="Watermark"/>）と同じく WPF で輪郭を組み、<see cref="RenderTargetBitmap"/> に描いて重ねる。
/// </summary>
public static class MaskTextRenderer
{
    /// <summary>文字の囲みを、矩形の幅・高さに対してこの比率に収める。</summary>
    private const double FillRatio = 0.9;

    /// <summary>[left, right) × [top, bottom) の中央に <paramref name="text"/> を描く。</summary>
    public static void Draw(PixelFrame frame, int left, int top, int right, int bottom, string text)
    {
        var width = right - left;
        var height = bottom - top;
        if (width <= 0 || height <= 0) return;

        var typeface = new Typeface(
            new FontFamily("Yu Gothic UI, Meiryo, MS Gothic, Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        // As in Watermark, a 100 px probe fixes the scale: the outline grows linearly with the
        // font size, so the smaller of the two ratios fits the text in both directions.
        var probe = Watermark.Compose(typeface, 100, text).BuildGeometry(new Point(0, 0)).Bounds;
        if (probe.IsEmpty || probe.Width <= 0 || probe.Height <= 0) return;
        var scale = Math.Min(width * FillRatio / probe.Width, height * FillRatio / probe.Height);

        var shape = Watermark.Compose(typeface, 100 * scale, text).BuildGeometry(new Point(0, 0));
        var bounds = shape.Bounds;
        shape.Transform = new TranslateTransform(width / 2.0 - (bounds.X + bounds.Width / 2), height / 2.0 - (bounds.Y + bounds.Height / 2));

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawGeometry(Brushes.White, null, shape);
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var overlay = new byte[width * height * 4];
        bitmap.CopyPixels(overlay, width * 4, 0);

        // Premultiplied: the frame is kept by (1 − α) and the text colour is added, as in
        // Watermark.ApplyTo, only inside the rectangle.
        var dest = frame.Bgra;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var o = (y * width + x) * 4;
                var alpha = overlay[o + 3];
                if (alpha == 0) continue;
                var keep = 255 - alpha;
                var d = (top + y) * frame.Stride + (left + x) * 4;
                dest[d] = (byte)(overlay[o] + dest[d] * keep / 255);
                dest[d + 1] = (byte)(overlay[o + 1] + dest[d + 1] * keep / 255);
                dest[d + 2] = (byte)(overlay[o + 2] + dest[d + 2] * keep / 255);
                dest[d + 3] = 255;
            }
        }
    }
}
