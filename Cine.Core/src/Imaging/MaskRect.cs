/*
 * Holds one mask rectangle in normalized coordinates with an optional label. ToPixels turns it
 * into clamped half-open pixel bounds for a given frame size, and FromCorners builds one from two
 * drag points. NormalizeText cleans up label text, Contains tests nesting with a 1e-9 tolerance,
 * and IsEmpty and HasText let callers skip rectangles with no area or no text.
 */
using System;
using System.Linq;

namespace Cine.Core.Imaging;

/// <summary>
/// 画像内の正規化座標（0.0〜1.0）で指定された長方形領域。
/// 黒塗りまたは平均色ぼかしの対象になる。任意で文字列（<see cref="Text"/>）を添えられる。
/// </summary>
public readonly record struct MaskRect(double X, double Y, double Width, double Height)
{
    /// <summary>改行を揃えたあとの最大文字数（超えた分は切り捨てる）。</summary>
    public const int MaxTextLength = 80;

    /// <summary>文字列の最大行数。3行目以降は捨てる。</summary>
    public const int MaxTextLines = 2;

    /// <summary>矩形に添える文字列。</summary>
    public string? Text { get; init; }

    /// <summary>
    /// 改行は LF に揃える（CR LF・CR で入ってきたものも LF にする）。
    /// 空白だけの行は行数に入れない。各行の前後の空白は落とす。
    /// </summary>
    public static string? NormalizeText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // The cut to MaxTextLength happens before splitting and trimming, so blank lines and
        // spaces also count toward the 80 characters.
        var normalized = raw.Replace("\r\n", "\n").Replace('\r', '\n');
        if (normalized.Length > MaxTextLength)
            normalized = normalized[..MaxTextLength];
        var lines = normalized.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Take(MaxTextLines)
            .ToArray();
        return lines.Length == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>描画する文字列があるかどうか。</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// 正規化座標をピクセル範囲（left/top は切り捨て、right/bottom は切り上げ）に変換し、
    /// 画像内にクランプして返す。フレームの実サイズで計算する。
    /// 返り値は半開区間 [left, right) / [top, bottom)。
    /// </summary>
    public (int left, int top, int right, int bottom) ToPixels(int imageWidth, int imageHeight)
    {
        // With X = 0.25, Width = 0.5 and an image 10 pixels wide, left = floor(2.5) = 2 and right
        // = ceil(7.5) = 8, so every partly covered pixel is included.
        var left = (int)Math.Floor(X * imageWidth);
        var top = (int)Math.Floor(Y * imageHeight);
        var right = (int)Math.Ceiling((X + Width) * imageWidth);
        var bottom = (int)Math.Ceiling((Y + Height) * imageHeight);

        // Clamping means parts outside 0 to 1 are cut off, and a rectangle lying wholly outside
        // collapses to zero width or height.
        left = Math.Clamp(left, 0, imageWidth);
        top = Math.Clamp(top, 0, imageHeight);
        right = Math.Clamp(right, 0, imageWidth);
        bottom = Math.Clamp(bottom, 0, imageHeight);

        return (left, top, right, bottom);
    }

    /// <summary>幅か高さが 0 以下の矩形は空とみなす。</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// <paramref name="inner"/> がこの矩形に含まれるかどうか。
    /// 浮動小数点の丸め誤差は 1e-9 まで許す。
    /// </summary>
    public bool Contains(MaskRect inner)
        => inner.X >= X - 1e-9 &&
           inner.Y >= Y - 1e-9 &&
           inner.X + inner.Width <= X + Width + 1e-9 &&
           inner.Y + inner.Height <= Y + Height + 1e-9;

    /// <summary>
    /// UI のドラッグ操作（始点→終点）から正規化座標の矩形を作る。
    /// 各辺を自動クランプし（0〜1）、始点と終点の大小に関係なく左上/右下へ正規化する。
    /// </summary>
    public static MaskRect FromCorners(double x1, double y1, double x2, double y2)
    {
        // Dragging from (0.8, 1.2) to (0.3, 0.1) gives left 0.3, top 0.1, right 0.8, bottom 1.0
        // (clamped), so the width is about 0.5 and the height about 0.9.
        var left = Math.Clamp(Math.Min(x1, x2), 0.0, 1.0);
        var top = Math.Clamp(Math.Min(y1, y2), 0.0, 1.0);
        var right = Math.Clamp(Math.Max(x1, x2), 0.0, 1.0);
        var bottom = Math.Clamp(Math.Max(y1, y2), 0.0, 1.0);
        return new MaskRect(left, top, right - left, bottom - top);
    }
}
