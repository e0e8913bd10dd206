namespace Cine.Core.Imaging;

/// <summary>
/// 1 コマの画素（B, G, R, A の順に 1 画素 4 バイト、行の間に詰め物なし）。
/// 呼び出し側が書き換えてよい。
/// </summary>
public sealed class PixelFrame
{
    /// <summary>真っ黒（全バイト 0）のコマを作る。</summary>
    public PixelFrame(int width, int height)
        : this(width, height, new byte[checked(width * height * 4)])
    {
    }

    /// <summary>渡された配列をそのまま画素として持つ。</summary>
    public PixelFrame(int width, int height, byte[] bgra)
    {
        if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (bgra.Length < width * height * 4) throw new ArgumentException("画素の配列が短すぎます。", nameof(bgra));
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>1 行のバイト数（常に Width × 4）。</summary>
    public int Stride => Width * 4;

    public byte[] Bgra { get; }
}
