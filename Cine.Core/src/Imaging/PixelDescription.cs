/*
 * Immutable description of how a DICOM frame's samples are laid out and how they should be shown.
 * The defaults describe 8-bit MONOCHROME2 with one sample per pixel. It also gives the
 * uncompressed frame size and copies with a different window or palette start.
 */
namespace Cine.Core.Imaging;

/// <summary>
/// DICOM の画素の並び方と表示の指定（Image Pixel・Modality LUT・VOI LUT・パレット）。
/// </summary>
public sealed record PixelDescription
{
    public int Rows { get; init; }
    public int Columns { get; init; }
    public int SamplesPerPixel { get; init; } = 1;
    public int BitsAllocated { get; init; } = 8;
    public int BitsStored { get; init; } = 8;
    public int HighBit { get; init; } = 7;
    /// <summary>0 = 符号なし、1 = 2 の補数。</summary>
    public int PixelRepresentation { get; init; }
    /// <summary>0 = 色が画素ごとに並ぶ、1 = 色ごとの面が続く。</summary>
    public int PlanarConfiguration { get; init; }
    /// <summary>大文字にしたもの（例: MONOCHROME2）。</summary>
    public string PhotometricInterpretation { get; init; } = "MONOCHROME2";
    public double? RescaleSlope { get; init; }
    public double? RescaleIntercept { get; init; }
    public double? WindowCenter { get; init; }
    public double? WindowWidth { get; init; }
    /// <summary>パレットの各色（1 項目 1 バイトに揃えたもの）。</summary>
    public byte[]? PaletteRed { get; init; }
    public byte[]? PaletteGreen { get; init; }
    public byte[]? PaletteBlue { get; init; }
    /// <summary>パレットの先頭項目が表す画素値。</summary>
    public int PaletteFirstMapped { get; init; }

    /// <summary>
    /// The matches are exact and ordinal, so PhotometricInterpretation has to be stored in upper
    /// case.
    /// </summary>
    public bool IsMonochrome1 => PhotometricInterpretation == "MONOCHROME1";
    public bool IsMonochrome => IsMonochrome1 || PhotometricInterpretation == "MONOCHROME2";
    public bool IsPalette => PhotometricInterpretation == "PALETTE COLOR";

    /// <summary>非圧縮 1 コマのバイト数。求められなければ 0 以下。</summary>
    public int NativeFrameLengthBytes
    {
        get
        {
            // The product is worked in long so large images do not overflow. For 512×512, one
            // sample and 16 bits it is 4194304 bits, which is 524288 bytes.
            long bits = (long)Rows * Columns * SamplesPerPixel * BitsAllocated;
            // Returns 0 for a zero or negative size, and for anything too big for an int. The + 7
            // rounds up partial bytes, as with 1-bit data.
            if (bits <= 0 || bits / 8 > int.MaxValue) return 0;
            return (int)((bits + 7) / 8);
        }
    }

    /// <summary>
    /// 表示窓を <paramref name="window"/> に置き換えた写し（null ならファイルの窓のまま）。
    /// <paramref name="firstMapped"/> を渡すとパレットの先頭値も置き換える。
    /// </summary>
    public PixelDescription WithWindow(GrayscaleWindow? window, int? firstMapped = null)
    {
        // With(null) keeps the current palette start, so a plain WithWindow call changes only the
        // window.
        var copy = With(firstMapped);
        return window is { } w ? copy with { WindowCenter = w.Center, WindowWidth = w.Width } : copy;
    }

    /// <summary>パレットの先頭値だけを置き換えた写し。</summary>
    public PixelDescription With(int? firstMapped = null) =>
        this with { PaletteFirstMapped = firstMapped ?? PaletteFirstMapped };
}
