/*
 * Builds, once per output size, a premultiplied BGRA overlay of rotated, outlined text sized to
 * 70% of the width, then blends it into frames of that size. Create lays the text out at a 100 px
 * probe size and scales the font so the rotated outline fits the width ratio. It then centres the
 * outline, renders it and multiplies every byte by the opacity. ApplyTo reuses that buffer for
 * each frame, so a Watermark can only be applied to frames of the size it was created for.
 */
namespace Cine.Core.Imaging;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// 体験版の透かし（SYNOVEL cine 体験版）を、画像として焼き込むための準備。
/// </summary>
/// <remarks>
/// <para>
/// 透かしは<b>ソフトの見た目ではなく、書き出したファイルの画素そのもの</b>に入る。
/// </para>
/// <para>
/// 文字の輪郭（ジオメトリ）を組み、対象の幅に収まるように
/// 倍率を決めてから <see cref="RenderTargetBitmap"/> に描く。
/// </para>
/// </remarks>
public sealed class Watermark
{
    /// <summary>面の中央に並べる文字（体験版で書き出した印）。</summary>
    public const string Text = "SYNOVEL cine\n体験版";

    /// <summary>透かしの透明度（不透明度 <c>0.3</c> ＝ 30％）。</summary>
    public const double Opacity = 0.3;

    /// <summary>透かしの文字列の幅を、対象の幅に対してこの比率に収める。</summary>
    private const double WidthRatio = 0.7;

    /// <summary>透かしの傾き（度）。</summary>
    private const double AngleDegrees = -45;

    private readonly byte[] _overlay;
    private readonly int _width;
    private readonly int _height;

    private Watermark(byte[] overlay, int width, int height)
    {
        _overlay = overlay;
        _width = width;
        _height = height;
    }

    /// <summary>透かしを作った面の幅（px）。</summary>
    public int Width => _width;

    /// <summary>透かしを作った面の高さ（px）。</summary>
    public int Height => _height;

    /// <summary>
    /// 指定の面の大きさに合わせた透かしを作る。
    /// </summary>
    /// <remarks>
    /// 同じ大きさのフレームを何枚も書く用途なので、倍率の探索は 1 回だけ行い、
    /// 合成は <see cref="ApplyTo"/> で値の掛け算と足し算だけにする。
    /// </remarks>
    public static Watermark Create(int width, int height)
    {
        // Both sides must be positive; the exception names width even when only height is bad.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"透かしのサイズが不正です（{width}x{height}）。");
        }

        // 標準で入っているフォント。フォントが見つからなくても WPF の代替で描ける
        // （できなければその場で分かる）。
        var typeface = new Typeface(
            new FontFamily("Yu Gothic UI, Meiryo, MS Gothic, Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        // まず 100 px の文字で輪郭の幅を測り、対象の幅に収まる倍率を決める。
        var probe = Compose(typeface, 100);
        var probeShape = probe.BuildGeometry(new Point(0, 0));
        probeShape.Transform = new RotateTransform(AngleDegrees);
        // Bounds are taken after rotation, so the width measured is the horizontal extent of the
        // slanted text, not the length of a line.
        var probeBounds = probeShape.Bounds;
        if (probeBounds.Width <= 0 || probeBounds.Height <= 0)
        {
            throw new InvalidOperationException("透かしの文字を組版できませんでした（フォントが見つからない可能性があります）。");
        }

        // The factor assumes the rotated bounds grow in proportion to font size: a 1000 px frame
        // whose probe bounds are 350 px wide gets scale 2 and font size 200.
        var scale = width * WidthRatio / probeBounds.Width;
        var fontSize = 100 * scale;

        // 決めた大きさで組み直し、同じ角度で傾ける。
        var shape = Compose(typeface, fontSize).BuildGeometry(new Point(0, 0));
        shape.Transform = new RotateTransform(AngleDegrees);

        // 傾けた輪郭の囲みが中心に来るよう動かす（文字は中央にある）。
        var bounds = shape.Bounds;
        // bounds was read with only the rotation set; the group repeats that rotation and adds the
        // shift that moves the bounds' centre to the frame centre. For example, bounds centred at
        // (300, -50) on a 1000x800 frame shift by (200, 450).
        var group = new TransformGroup();
        group.Children.Add(new RotateTransform(AngleDegrees));
        group.Children.Add(new TranslateTransform(width / 2.0 - (bounds.X + bounds.Width / 2), height / 2.0 - (bounds.Y + bounds.Height / 2)));
        shape.Transform = group;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // 白い本文に黒の縁（縁の太さは文字の大きさの 0.055 倍、最低 1 px）。
            var pen = new Pen(Brushes.Black, Math.Max(1.0, fontSize * 0.055))
            {
                LineJoin = PenLineJoin.Round,
            };
            // At font size 200 the pen is 11 px thick, drawn along the outline over the white
            // fill.
            dc.DrawGeometry(Brushes.White, pen, shape);
        }

        // Pbgra32 で描いて画素列を取り出す。
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Four bytes per pixel with no row padding; ApplyTo relies on this when it walks the
        // overlay and the frame with the same index.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        // 前乗算 α に不透明度を重ねる：R/G/B も α も同じ不透明度で割引する。
        // これで「下のフレーム × (1 − α) ＋ 透かし」が不透明度 0.3 の見え方になる。
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Scaling all four channels keeps the data premultiplied: an opaque white pixel of 255
            // becomes 76 in each channel (76.5 truncated), and transparent pixels stay 0.
            pixels[i] = (byte)(pixels[i] * Opacity);
            pixels[i + 1] = (byte)(pixels[i + 1] * Opacity);
            pixels[i + 2] = (byte)(pixels[i + 2] * Opacity);
            pixels[i + 3] = (byte)(pixels[i + 3] * Opacity);
        }

        return new Watermark(pixels, width, height);
    }

    /// <summary>
    /// 輪郭を組版する。いつも同じ組み方で作る（マスクの文字も同じ組み方）。
    /// </summary>
    internal static FormattedText Compose(Typeface typeface, double fontSize, string caption = Text)
    {
        var text = new FormattedText(
            caption,
            CultureInfo.GetCultureInfo("ja-JP"),
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.White,
            1.0);

        // 行は中央揃え、最も長い行の幅で折り返さない。
        text.MaxTextWidth = Math.Ceiling(text.Width) + 2;
        // The width limit is the measured width plus a little slack, so no line wraps, and centre
        // alignment puts the shorter line in the middle of the longer one.
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    /// <summary>
    /// 透かしをフレームに合成する。
    /// </summary>
    /// <remarks>
    /// 透かしの画素は前乗算済みなので、下のフレームを <c>(1 − α)</c> で抑えてから
    /// 透かしの色を足す。結果は不透明にする。
    /// </remarks>
    public void ApplyTo(PixelFrame frame)
    {
        // Only equal dimensions are accepted, because overlay indices map one to one onto frame
        // bytes.
        if (frame.Width != _width || frame.Height != _height)
        {
            throw new ArgumentException($"透かしのサイズが合いません（透かし {_width}x{_height} / フレーム {frame.Width}x{frame.Height}）。", nameof(frame));
        }

        var dest = frame.Bgra;
        var overlay = _overlay;
        for (var i = 0; i < overlay.Length; i += 4)
        {
            var alpha = overlay[i + 3];
            // Pixels the text does not cover are left exactly as they were, alpha included.
            if (alpha == 0)
            {
                continue;
            }

            // 下のフレームを (1 − α) で抑えてから透かしを足す。色を足すだけだと、
            // 明るい所では上限 255 で字が読み取れなくなる。
            var keep = 255 - alpha;
            // This is integer math: with alpha 76, keep is 179, so an underlying value of 200
            // becomes 76 + 200*179/255 = 76 + 140 = 216. The sum cannot pass 255 because each
            // overlay colour is at most its alpha.
            dest[i] = (byte)(overlay[i] + dest[i] * keep / 255);
            dest[i + 1] = (byte)(overlay[i + 1] + dest[i + 1] * keep / 255);
            dest[i + 2] = (byte)(overlay[i + 2] + dest[i + 2] * keep / 255);
            // Covered pixels are made fully opaque whatever the frame's own alpha was.
            dest[i + 3] = 255;
        }
    }
}
