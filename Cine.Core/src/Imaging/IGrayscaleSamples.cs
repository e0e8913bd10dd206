namespace Cine.Core.Imaging;

/// <summary>表示用の 256 階調ではない、生のモノクロ値を出せる画像の源。</summary>
public interface IGrayscaleSamples
{
    /// <summary>画素の記述。モノクロの生値を持たない源では null。</summary>
    PixelDescription? Pixels { get; }

    /// <summary>コマ <paramref name="index"/> の生の値（rescale 後）。出せなければ null。</summary>
    double[]? TryGetMonochromeValues(int index);
}
