using System.IO.Compression;
using System.Text;
using FellowOakDicom;

namespace Cine.Tests;

/// <summary>
/// Writes small DICOM files for the tests: a builder of elements (sorted by tag on writing) in a
/// transfer syntax, with or without preamble and meta group.
/// </summary>
internal sealed class TestDicom
{
    public const string ImplicitLE = "1.2.840.10008.1.2";
    public const string ExplicitLE = "1.2.840.10008.1.2.1";
    public const string DeflatedLE = "1.2.840.10008.1.2.1.99";
    public const string ExplicitBE = "1.2.840.10008.1.2.2";
    public const string Rle = "1.2.840.10008.1.2.5";
    public const string JpegLossless = "1.2.840.10008.1.2.4.70";

    private static readonly HashSet<string> LongVRs = ["OB", "OW", "SQ", "UN", "UT", "UC"];
    private readonly List<(DicomTag Tag, string VR, byte[] Value, int Unit, TestDicom[]? Items)> _elements = [];

    /// <param name="transferSyntax">Written in the meta group and used for the dataset.</param>
    /// <param name="part10">false: a bare dataset with no preamble and no meta group.</param>
    public TestDicom(string transferSyntax = ExplicitLE, bool part10 = true)
    {
        TransferSyntax = transferSyntax;
        Part10 = part10;
    }

    public string TransferSyntax { get; }
    public bool Part10 { get; }

    /// <summary>
    /// Raw bytes; <paramref name="unit"/> is the size of a value to swap for big endian (2 for OW),
    /// -1 for a value of undefined length (its closing delimiter is added).
    /// </summary>
    public TestDicom Add(DicomTag tag, string vr, byte[] value, int unit = 0) => Add(tag, vr, value, unit, null);

    private TestDicom Add(DicomTag tag, string vr, byte[] value, int unit, TestDicom[]? items)
    {
        // A tag added again replaces the earlier value.
        _elements.RemoveAll(e => e.Tag == tag);
        _elements.Add((tag, vr, value, unit, items));
        return this;
    }

    /// <summary>Text values joined with '\', in Latin-1 (ASCII for most tests).</summary>
    public TestDicom Add(DicomTag tag, string vr, params string[] values) =>
        Add(tag, vr, Encoding.Latin1.GetBytes(string.Join('\\', values)));

    /// <summary>US (or SS) values.</summary>
    public TestDicom Add(DicomTag tag, string vr, params ushort[] values) =>
        Add(tag, vr, values.SelectMany(BitConverter.GetBytes).ToArray(), 2);

    /// <summary>A sequence of datasets, written with undefined lengths or defined ones.</summary>
    public TestDicom AddSequence(DicomTag tag, bool undefinedLength, params TestDicom[] items) =>
        Add(tag, "SQ", [], undefinedLength ? -1 : 0, items);

    /// <summary>Encapsulated pixel data: a Basic Offset Table (empty when null) and the fragments.</summary>
    public TestDicom AddFragments(uint[]? offsetTable, params byte[][] fragments) =>
        Add(DicomTag.PixelData, "OB", fragments.Prepend((offsetTable ?? []).SelectMany(BitConverter.GetBytes).ToArray())
            .SelectMany(f => Header(0xFFFE, 0xE000, (uint)f.Length, false).Concat(f)).ToArray(), -1);

    public string Write(string path)
    {
        using var file = File.Create(path);
        var w = new BinaryWriter(file);
        if (Part10)
        {
            w.Write(new byte[128]);
            w.Write("DICM"u8);
            var meta = Element(new DicomTag(0x0002, 0x0010), "UI", Encoding.ASCII.GetBytes(TransferSyntax), 0, null, true, false);
            w.Write(Element(new DicomTag(0x0002, 0x0000), "UL", BitConverter.GetBytes(meta.Length), 0, null, true, false));
            w.Write(meta);
        }
        byte[] body = Dataset(TransferSyntax != ImplicitLE, TransferSyntax == ExplicitBE);
        if (TransferSyntax == DeflatedLE)
            using (var deflate = new DeflateStream(file, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(body);
        else
            w.Write(body);
        return path;
    }

    private byte[] Dataset(bool explicitVR, bool bigEndian) =>
        _elements.OrderBy(e => e.Tag.Group).ThenBy(e => e.Tag.Element)
            .SelectMany(e => Element(e.Tag, e.VR, e.Value, e.Unit, e.Items, explicitVR, bigEndian)).ToArray();

    private static byte[] Element(DicomTag tag, string vr, byte[] value, int unit, TestDicom[]? items, bool explicitVR, bool bigEndian)
    {
        bool undefined = unit < 0;
        if (items is not null)
            value = items.SelectMany(i => Item(i.Dataset(explicitVR, bigEndian), undefined, bigEndian)).ToArray();
        else if (value.Length % 2 == 1)
            value = [.. value, (byte)(vr is "UI" or "OB" ? 0 : ' ')];
        if (bigEndian && unit > 0)
            value = value.Chunk(unit).SelectMany(v => v.Reverse()).ToArray();
        if (undefined) value = [.. value, .. Header(0xFFFE, 0xE0DD, 0, bigEndian)];

        var s = new MemoryStream();
        s.Write(Number(tag.Group, 2, bigEndian));
        s.Write(Number(tag.Element, 2, bigEndian));
        if (explicitVR) s.Write(Encoding.ASCII.GetBytes(vr));
        uint length = undefined ? 0xFFFFFFFF : (uint)value.Length;
        if (explicitVR && !LongVRs.Contains(vr)) s.Write(Number(length, 2, bigEndian));
        else s.Write([.. explicitVR ? new byte[2] : [], .. Number(length, 4, bigEndian)]);
        s.Write(value);
        return s.ToArray();
    }

    private static byte[] Item(byte[] dataset, bool undefined, bool bigEndian) =>
        [.. Header(0xFFFE, 0xE000, undefined ? 0xFFFFFFFF : (uint)dataset.Length, bigEndian), .. dataset,
            .. undefined ? Header(0xFFFE, 0xE00D, 0, bigEndian) : []];

    private static byte[] Header(ushort group, ushort element, uint length, bool bigEndian) =>
        [.. Number(group, 2, bigEndian), .. Number(element, 2, bigEndian), .. Number(length, 4, bigEndian)];

    private static byte[] Number(uint value, int size, bool bigEndian)
    {
        var bytes = BitConverter.GetBytes(value)[..size];
        if (bigEndian) Array.Reverse(bytes);
        return bytes;
    }
}
