/*
 * Paints mask areas onto a BGRA frame with 4 bytes per pixel and Stride bytes per row. Apply does
 * nothing when the set has no masks. For each non-empty rectangle it gets clamped half-open pixel
 * bounds from MaskRect.ToPixels. It then fills that area black or with block averages, depending
 * on the set's FillMode, and draws the rectangle's text on top. CountNonBlackPixels reads the same
 * pixel area back.
 */
using System;

namespace Cine.Core.Imaging;

/// <summary>
/// マスク指定エリアを <see cref="PixelFrame"/> に塗る純ロジック。
/// 座標はすべて正規化座標（0〜1）を入力し、各領域を整数ピクセルへ floor/ceil で変換する
/// （フレームの実サイズで計算する）。
/// </summary>
public static class MaskApplier
{
    /// <summary>
    /// Also used as the divisor that scales the mosaic block size with the rectangle size.
    /// </summary>
    public const int MinimumBlockSize = 8;

    /// <summary>フレームへマスクを塗る。マスク未指定のときは何もしない。</summary>
    public static void Apply(PixelFrame frame, MaskSet masks)
    {
        if (!masks.HasAny) return;

        foreach (var rect in masks.Rects)
        {
            if (rect.IsEmpty) continue;

            var (left, top, right, bottom) = rect.ToPixels(frame.Width, frame.Height);
            // Bounds can collapse after clamping, for example X = 1.0 gives left = right = frame
            // width.
            if (right <= left || bottom <= top) continue; // 空領域はスキップ（例外にしない）

            if (masks.FillMode == MaskFillMode.Mosaic)
                FillMosaic(frame, left, top, right, bottom);
            else
                FillBlack(frame, left, top, right, bottom);

            // Text is drawn after the fill so that it lies on top of it.
            if (rect.HasText)
                MaskTextRenderer.Draw(frame, left, top, right, bottom, rect.Text!);
        }
    }

    /// <summary>黒塗り：矩形内を RGB (0,0,0) / A=255 で埋める。</summary>
    private static void FillBlack(PixelFrame frame, int left, int top, int right, int bottom)
    {
        var buf = frame.Bgra;
        for (var y = top; y < bottom; y++)
        {
            var row = y * frame.Stride;
            for (var x = left; x < right; x++)
            {
                var p = row + (x * 4);
                buf[p] = 0;
                buf[p + 1] = 0;
                buf[p + 2] = 0;
                buf[p + 3] = 255;
            }
        }
    }

    /// <summary>
    /// ぼかし：矩形をブロック単位に分け、ブロック内の画素の
    /// 平均色（整数除算の切り捨て）で塗り潰す。ブロックの1辺は
    /// <c>max(MinimumBlockSize, min(width, height) / 8)</c>（整数除算）。
    /// </summary>
    private static void FillMosaic(PixelFrame frame, int left, int top, int right, int bottom)
    {
        var rectWidth = right - left;
        var rectHeight = bottom - top;
        // A 200×100 rectangle gives min 100 / 8 = 12, so 12-pixel blocks; a 40×40 rectangle gives
        // 5, which is raised to 8. The last blocks in a row or column are cut at right and bottom,
        // so they can be smaller.
        var blockSize = Math.Max(MinimumBlockSize, Math.Min(rectWidth, rectHeight) / MinimumBlockSize);
        var buf = frame.Bgra;

        for (var by = top; by < bottom; by += blockSize)
        {
            var blockBottom = Math.Min(by + blockSize, bottom);
            for (var bx = left; bx < right; bx += blockSize)
            {
                var blockRight = Math.Min(bx + blockSize, right);

                long sumB = 0, sumG = 0, sumR = 0;
                var count = 0;
                for (var y = by; y < blockBottom; y++)
                {
                    var row = y * frame.Stride;
                    for (var x = bx; x < blockRight; x++)
                    {
                        var p = row + (x * 4);
                        sumB += buf[p];
                        sumG += buf[p + 1];
                        sumR += buf[p + 2];
                        count++;
                    }
                }
                if (count == 0) continue;

                // An average of byte values is never above 255, so the cast cannot wrap.
                var avgB = (byte)(sumB / count);
                var avgG = (byte)(sumG / count);
                var avgR = (byte)(sumR / count);

                for (var y = by; y < blockBottom; y++)
                {
                    var row = y * frame.Stride;
                    for (var x = bx; x < blockRight; x++)
                    {
                        var p = row + (x * 4);
                        buf[p] = avgB;
                        buf[p + 1] = avgG;
                        buf[p + 2] = avgR;
                        buf[p + 3] = 255;
                    }
                }
            }
        }
    }

    /// <summary>
    /// 矩形内の「非黒」ピクセル数を返す（テスト用の検査ヘルパー）。
    /// B・G・R のいずれかが <paramref name="threshold"/> を超える画素を非黒と数える。
    /// </summary>
    public static int CountNonBlackPixels(PixelFrame frame, MaskRect rect, int threshold = 8)
    {
        // IsEmpty is not checked here; a rectangle whose bounds collapse leaves the loops empty,
        // and the count is 0.
        var (left, top, right, bottom) = rect.ToPixels(frame.Width, frame.Height);
        var buf = frame.Bgra;
        var count = 0;
        for (var y = top; y < bottom; y++)
        {
            var row = y * frame.Stride;
            for (var x = left; x < right; x++)
            {
                var p = row + (x * 4);
                if (buf[p] > threshold || buf[p + 1] > threshold || buf[p + 2] > threshold) count++;
            }
        }
        return count;
    }
}
