// Stand-in for fo-dicom (not served by NuGet here): only the members Cine.Core calls.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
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

    /// <summary>Reads the file; a missing one throws FileNotFoundException as FileStream does.</summary>
    public static DicomFile Open(string fileName, FileReadOption readOption)
    {
        using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        var (dataset, meta) = DicomReader.Read(stream, readOption);
        return new DicomFile(dataset, meta);
    }
}

public abstract class DicomItem
{
    protected DicomItem(DicomTag tag) => Tag = tag;
    public DicomTag Tag { get; }
}

public class DicomElement : DicomItem
{
    private readonly string _vr;
    private readonly bool _bigEndian;

    internal DicomElement(DicomTag tag, string vr, bool bigEndian, IByteBuffer buffer) : base(tag)
    {
        _vr = vr;
        _bigEndian = bigEndian;
        Buffer = buffer;
    }

    public IByteBuffer Buffer { get; }

    /// <summary>
    /// Text split on '\\' with trailing space/NUL padding removed; binary numbers as invariant
    /// decimal text.
    /// </summary>
    internal string[] GetStrings(Func<byte[], string> decode)
    {
        byte[] data = Buffer.Data;
        if (data.Length == 0) return [];
        int size = _vr switch { "US" or "SS" => 2, "UL" or "SL" or "FL" => 4, "FD" => 8, _ => 0 };
        if (size == 0) return decode(data).Split('\\').Select(v => v.TrimEnd(' ', '\0')).ToArray();
        var values = new string[data.Length / size];
        for (int i = 0; i < values.Length; i++)
        {
            var v = Value(data, i, size);
            object number = _vr switch
            {
                "US" => (object)BinaryPrimitives.ReadUInt16LittleEndian(v),
                "SS" => BinaryPrimitives.ReadInt16LittleEndian(v),
                "UL" => BinaryPrimitives.ReadUInt32LittleEndian(v),
                "SL" => BinaryPrimitives.ReadInt32LittleEndian(v),
                "FL" => BinaryPrimitives.ReadSingleLittleEndian(v),
                _ => BinaryPrimitives.ReadDoubleLittleEndian(v),
            };
            values[i] = Convert.ToString(number, CultureInfo.InvariantCulture)!;
        }
        return values;
    }

    /// <summary>US and SS values as ushort; null for any other VR.</summary>
    internal ushort[]? GetUShorts()
    {
        if (_vr is not ("US" or "SS")) return null;
        byte[] data = Buffer.Data;
        var values = new ushort[data.Length / 2];
        for (int i = 0; i < values.Length; i++) values[i] = BinaryPrimitives.ReadUInt16LittleEndian(Value(data, i, 2));
        return values;
    }

    /// <summary>The i-th value of <paramref name="size"/> bytes, little endian.</summary>
    private byte[] Value(byte[] data, int i, int size)
    {
        var v = data.AsSpan(i * size, size).ToArray();
        if (_bigEndian) Array.Reverse(v);
        return v;
    }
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
    private Func<byte[], string>? _decode;

    internal void Add(DicomItem item) => _items[item.Tag] = item;

    public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

    public T? GetDicomItem<T>(DicomTag tag) where T : DicomItem =>
        _items.TryGetValue(tag, out var item) ? item as T : null;

    /// <summary>The first value; false when the element is absent or empty.</summary>
    public bool TryGetSingleValue<T>(DicomTag tag, out T value)
    {
        bool found = TryGetValues<T>(tag, out var values);
        value = found ? values[0] : default!;
        return found;
    }

    /// <summary>Values as string (any VR) or ushort (US, SS); false when absent, empty or not readable so.</summary>
    public bool TryGetValues<T>(DicomTag tag, out T[] values)
    {
        values = [];
        if (GetDicomItem<DicomElement>(tag) is not { } element) return false;
        if (typeof(T) == typeof(string))
            values = (T[])(object)element.GetStrings(_decode ??= DicomEncoding.For(CharacterSet()));
        else if (typeof(T) == typeof(ushort))
            values = (T[]?)(object?)element.GetUShorts() ?? [];
        else
            throw new NotSupportedException($"Values of type {typeof(T).Name} are not read here.");
        return values.Length > 0;
    }

    /// <summary>The terms of Specific Character Set, read as ASCII.</summary>
    private string[] CharacterSet() =>
        GetDicomItem<DicomElement>(DicomTag.SpecificCharacterSet)?.GetStrings(Encoding.ASCII.GetString) ?? [];
}
