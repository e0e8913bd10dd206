/*
 * Converts a BGRA pixel buffer into NV12 in two passes. The first pass writes a full-resolution
 * luma plane, one byte per pixel. The second pass writes an interleaved chroma plane with one
 * Cb,Cr pair per 2×2 block. Convert checks the dimensions and both buffer lengths before writing
 * anything, using BufferSize as the required output length.
 */
namespace Cine.Core.Video;

/// <summary>
/// BGRA をNV12へ変換します。
/// Y = 0.257R + 0.504G + 0.098B + 16、Cb = -0.148R - 0.291G + 0.439B + 128、
/// Cr = 0.439R - 0.368G - 0.071B + 128（ITU-R BT.601 limited range）。色差は
/// 2×2 の平均を取る 4:2:0 です。幅・高さは偶数である必要があります。
/// </summary>
public static class Nv12Converter
{
    /// <summary>変換に必要な出力バッファのバイト数（NV12は画素数の1.5倍）。</summary>
    public static int BufferSize(int width, int height) => width * height * 3 / 2;

    /// <summary>BGRA画素列を、NV12（Y平面＋UV交互平面）として書き込みます。</summary>
    public static void Convert(ReadOnlySpan<byte> bgra, Span<byte> nv12, int width, int height)
    {
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException($"NV12 は偶数サイズが必要です（{width}x{height}）。", nameof(width));
        }

        var plane = width * height;
        if (bgra.Length < plane * 4)
        {
            throw new ArgumentException("入力の画素数が足りません。", nameof(bgra));
        }

        if (nv12.Length < BufferSize(width, height))
        {
            throw new ArgumentException("出力バッファが足りません。", nameof(nv12));
        }

        var y = nv12[..plane];
        // The chroma plane takes the remaining width*height/2 bytes, which is two bytes for each
        // 2×2 block.
        var uv = nv12[plane..];

        // Y平面
        for (var i = 0; i < plane; i++)
        {
            var p = i * 4;
            var b = bgra[p];
            var g = bgra[p + 1];
            var r = bgra[p + 2];
            // The coefficients are the BT.601 factors scaled by 256, and the +128 rounds before
            // the shift. For white (255,255,255): 220*255+128 = 56228, 56228>>8 = 219, and 219+16
            // gives 235.
            y[i] = ClampByte((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
        }

        // UV平面（2×2平均 → UインデックスにCb、V インデックスにCr）
        var uvIndex = 0;
        for (var row = 0; row < height; row += 2)
        {
            for (var col = 0; col < width; col += 2)
            {
                int sr = 0, sg = 0, sb = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    for (var dx = 0; dx < 2; dx++)
                    {
                        // Even dimensions guarantee that row+1 and col+1 stay inside the image.
                        var p = ((row + dy) * width + col + dx) * 4;
                        sb += bgra[p];
                        sg += bgra[p + 1];
                        sr += bgra[p + 2];
                    }
                }

                // Integer division truncates the four-sample average.
                var r = sr / 4;
                var g = sg / 4;
                var b = sb / 4;
                // Cb is written first and Cr second, so each pair is stored in U-then-V order.
                uv[uvIndex++] = ClampByte((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
                uv[uvIndex++] = ClampByte((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);
            }
        }
    }

    private static byte ClampByte(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
