using Cine.Core.Imaging;

namespace Cine.Core.Video;

/// <summary>
/// GIF アニメ（GIF89a・くり返し再生）を書く。白黒のコマは 256 階調の共通の色表でそのまま、
/// カラーのコマは固定の色表（灰色 40 段と 6×6×6 の色）をコマごとに付けて近い色で書く。
/// </summary>
public static class GifWriter
{
    /// <summary>書き出しの設定。</summary>
    /// <param name="FramesPerSecond">出力の秒速。</param>
    public sealed record Options(double FramesPerSecond);

    /// <summary>間隔の下限（1/100 秒）。0・1 は多くの表示側が遅く読み替えるので、最速は 50 fps。</summary>
    private const int MinDelay = 2;

    private const int GrayRamp = 40;

    /// <summary>
    /// <paramref name="frameCount"/> コマを書き、コマの間隔（1/100 秒）を返す。<paramref name="frameAt"/> は
    /// 順に 1 回ずつ呼び、その例外はそのまま通す。大きさは最初のコマで決まる。
    /// </summary>
    public static int Write(string path, int frameCount, Func<int, PixelFrame> frameAt, Options options)
    {
        // Delays are whole hundredths: 30 fps gives 3 (33.3 fps), 15 fps gives 7, and anything
        // above 50 fps is held at 2.
        var delay = Math.Max(MinDelay, (int)Math.Round(100 / options.FramesPerSecond, MidpointRounding.AwayFromZero));

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var output = new BufferedStream(stream, 1 << 16);
        byte[]? indices = null;
        for (var i = 0; i < frameCount; i++)
        {
            var frame = frameAt(i);
            if (indices is null)
            {
                indices = new byte[frame.Width * frame.Height];
                WriteHeader(output, frame.Width, frame.Height);
            }

            var gray = StillImageEncoders.IsGray(frame);
            Quantize(frame, indices, gray);

            // Graphic control: the frame is left in place (disposal 1), no transparency.
            output.Write([0x21, 0xF9, 0x04, 0x04, (byte)delay, (byte)(delay >> 8), 0x00, 0x00]);
            // Image descriptor over the whole screen; colour frames carry their own 256-entry table.
            output.Write([0x2C, 0, 0, 0, 0, (byte)frame.Width, (byte)(frame.Width >> 8),
                (byte)frame.Height, (byte)(frame.Height >> 8), (byte)(gray ? 0x00 : 0x87)]);
            if (!gray) output.Write(ColorTable);
            Lzw(output, indices);
        }

        output.WriteByte(0x3B);
        return delay;
    }

    /// <summary>見出し・画面の大きさ・共通の色表（256 階調の灰色）・くり返し再生の指定。</summary>
    private static void WriteHeader(Stream output, int width, int height)
    {
        output.Write("GIF89a"u8);
        // Global table of 256 entries (size field 7), 8 bits per primary.
        output.Write([(byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0xF7, 0, 0]);
        output.Write(GrayTable);
        // NETSCAPE2.0 with loop count 0 plays forever.
        output.Write([0x21, 0xFF, 0x0B]);
        output.Write("NETSCAPE2.0"u8);
        output.Write([0x03, 0x01, 0x00, 0x00, 0x00]);
    }

    private static readonly byte[] GrayTable = BuildGrayTable();
    private static readonly byte[] ColorTable = BuildColorTable();

    private static byte[] BuildGrayTable()
    {
        var table = new byte[256 * 3];
        for (var i = 0; i < 256; i++) table[i * 3] = table[i * 3 + 1] = table[i * 3 + 2] = (byte)i;
        return table;
    }

    /// <summary>0〜215 は 6×6×6 の色（各 0, 51, …, 255）、216〜255 は灰色 40 段。</summary>
    private static byte[] BuildColorTable()
    {
        var table = new byte[256 * 3];
        for (var i = 0; i < 216; i++)
        {
            table[i * 3] = (byte)(i / 36 * 51);
            table[i * 3 + 1] = (byte)(i / 6 % 6 * 51);
            table[i * 3 + 2] = (byte)(i % 6 * 51);
        }
        for (var g = 0; g < GrayRamp; g++)
        {
            var p = (216 + g) * 3;
            table[p] = table[p + 1] = table[p + 2] = (byte)(g * 255 / (GrayRamp - 1));
        }
        return table;
    }

    /// <summary>画素ごとの色番号。白黒は値そのもの、カラーは色の格子と灰色の段のうち近いほう。</summary>
    private static void Quantize(PixelFrame frame, byte[] indices, bool gray)
    {
        var buf = frame.Bgra;
        for (var i = 0; i < indices.Length; i++)
        {
            var p = i * 4;
            int b = buf[p], g = buf[p + 1], r = buf[p + 2];
            if (gray)
            {
                indices[i] = (byte)b;
                continue;
            }

            int cr = (r + 25) / 51, cg = (g + 25) / 51, cb = (b + 25) / 51;
            var level = ((r + g + b) * (GrayRamp - 1) + 382) / 765;
            var v = level * 255 / (GrayRamp - 1);
            var cubeError = Square(r - cr * 51) + Square(g - cg * 51) + Square(b - cb * 51);
            var grayError = Square(r - v) + Square(g - v) + Square(b - v);
            indices[i] = (byte)(grayError < cubeError ? 216 + level : cr * 36 + cg * 6 + cb);
        }
    }

    private static int Square(int x) => x * x;

    /// <summary>
    /// 色番号の列を GIF の LZW（最小符号長 8、可変長 9〜12 ビット、下位ビットから詰める）で書き、
    /// 255 バイトまでの塊に分ける。
    /// </summary>
    private static void Lzw(Stream output, byte[] indices)
    {
        const int clear = 256, end = 257, maxCode = 4096;
        output.WriteByte(8);

        var block = new byte[256];
        var blockLength = 0;
        var bits = 0;
        var bitCount = 0;
        var codeSize = 9;
        var next = end + 1;
        // Key: prefix code × 256 + the following index.
        var table = new Dictionary<int, int>();

        void Emit(int code)
        {
            bits |= code << bitCount;
            bitCount += codeSize;
            while (bitCount >= 8)
            {
                block[1 + blockLength++] = (byte)bits;
                bits >>= 8;
                bitCount -= 8;
                if (blockLength == 255) Flush();
            }
        }

        void Flush()
        {
            block[0] = (byte)blockLength;
            output.Write(block, 0, blockLength + 1);
            blockLength = 0;
        }

        Emit(clear);
        var prefix = indices.Length > 0 ? indices[0] : 0;
        for (var i = 1; i < indices.Length; i++)
        {
            var key = prefix * 256 + indices[i];
            if (table.TryGetValue(key, out var code))
            {
                prefix = code;
                continue;
            }

            Emit(prefix);
            if (next < maxCode)
            {
                // The decoder adds the same entry one step later, so the width grows once the
                // next code no longer fits.
                if (next == 1 << codeSize) codeSize++;
                table[key] = next++;
            }
            else
            {
                // A full table starts over; the decoder resets on the clear code.
                Emit(clear);
                table.Clear();
                next = end + 1;
                codeSize = 9;
            }
            prefix = indices[i];
        }

        if (indices.Length > 0) Emit(prefix);
        // The decoder adds an entry for that last code too, so the end code may need one bit more.
        if (next < maxCode && next == 1 << codeSize) codeSize++;
        Emit(end);
        if (bitCount > 0)
        {
            block[1 + blockLength++] = (byte)bits;
            if (blockLength == 255) Flush();
        }
        if (blockLength > 0) Flush();
        output.WriteByte(0);
    }
}
