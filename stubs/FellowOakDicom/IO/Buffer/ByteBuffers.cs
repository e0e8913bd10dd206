// Stand-in for fo-dicom (not served by NuGet here): the two buffers the reader hands out.
namespace FellowOakDicom.IO.Buffer;

/// <summary>A value held in memory.</summary>
internal sealed class MemoryByteBuffer(byte[] data) : IByteBuffer
{
    public byte[] Data => data;
    public long Size => data.Length;
    public void GetByteRange(long offset, int count, byte[] output) => Array.Copy(data, offset, output, 0, count);
}

/// <summary>A value left in the file: every read opens the file anew, so no handle stays open.</summary>
internal sealed class FileByteBuffer(string path, long position, long size) : IByteBuffer
{
    public long Size => size;

    public byte[] Data
    {
        get
        {
            var data = new byte[size];
            GetByteRange(0, data.Length, data);
            return data;
        }
    }

    public void GetByteRange(long offset, int count, byte[] output)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = position + offset;
        stream.ReadExactly(output, 0, count);
    }
}
