// Stand-in for fo-dicom (not served by NuGet here): only the members Cine.Core calls.
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom;

/// <summary>How large values are read.</summary>
public enum FileReadOption
{
    /// <summary>Large values (pixel data) are neither loaded nor kept.</summary>
    SkipLargeTags,
    /// <summary>Large values stay in the file and are read when asked for.</summary>
    ReadLargeOnDemand
}

public sealed class DicomUID
{
    public DicomUID(string uid) => UID = uid;
    public string UID { get; }
}

public sealed class DicomTransferSyntax
{
    public DicomTransferSyntax(DicomUID uid) => UID = uid;
    public DicomUID UID { get; }
}

public sealed class DicomFileMetaInformation
{
    public DicomTransferSyntax? TransferSyntax { get; init; }
}

public sealed class DicomFile
{
    private DicomFile(DicomDataset dataset, DicomFileMetaInformation? meta)
    {
        Dataset = dataset;
        FileMetaInfo = meta;
    }

    public DicomDataset Dataset { get; }

    /// <summary>The file meta group; null for a file without one.</summary>
    public DicomFileMetaInformation? FileMetaInfo { get; }

    public static DicomFile Open(string fileName, FileReadOption readOption) =>
        throw new NotImplementedException();
}

public abstract class DicomItem
{
    protected DicomItem(DicomTag tag) => Tag = tag;
    public DicomTag Tag { get; }
}

public class DicomElement : DicomItem
{
    public DicomElement(DicomTag tag, IByteBuffer buffer) : base(tag) => Buffer = buffer;
    public IByteBuffer Buffer { get; }
}

public sealed class DicomFragmentSequence : DicomItem
{
    public DicomFragmentSequence(DicomTag tag) : base(tag) { }
    public IList<IByteBuffer> Fragments { get; } = new List<IByteBuffer>();
    public IList<uint> OffsetTable { get; } = new List<uint>();
}

public sealed class DicomDataset
{
    private readonly Dictionary<DicomTag, DicomItem> _items = new();

    public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

    public T? GetDicomItem<T>(DicomTag tag) where T : DicomItem =>
        _items.TryGetValue(tag, out var item) ? item as T : null;

    public bool TryGetSingleValue<T>(DicomTag tag, out T value) => throw new NotImplementedException();

    public bool TryGetValues<T>(DicomTag tag, out T[] values) => throw new NotImplementedException();
}
