// Stand-in for fo-dicom (not served by NuGet here): only the members Cine.Core calls.
namespace FellowOakDicom.IO.Buffer;

public interface IByteBuffer
{
    /// <summary>All bytes of the value.</summary>
    byte[] Data { get; }

    long Size { get; }

    /// <summary>Copies <paramref name="count"/> bytes from <paramref name="offset"/> into <paramref name="output"/>.</summary>
    void GetByteRange(long offset, int count, byte[] output);
}
