/*
 * Pixel data encodings, with a separate Unsupported value.
 */
namespace Cine.Core.Dicom;

public enum PixelEncoding
{
    Native = 0,
    JpegBaseline = 1,
    RleLossless = 2,
    JpegLossless = 3,
    Unsupported = 4,
}
