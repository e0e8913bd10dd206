// Stand-in for fo-dicom (not served by NuGet here): the parser behind DicomFile.Open.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom;

/// <summary>
/// Reads a Part 10 file (preamble, "DICM", meta group) or a bare dataset. Sequences are skipped
/// and kept only as present; pixel data is skipped, left in the file, or split into fragments.
/// </summary>
internal sealed class DicomReader
{
    private const string ImplicitLittleEndian = "1.2.840.10008.1.2";
    private const string DeflatedLittleEndian = "1.2.840.10008.1.2.1.99";
    private const string ExplicitBigEndian = "1.2.840.10008.1.2.2";
    private const uint UndefinedLength = 0xFFFFFFFF;

    private static readonly DicomTag Item = new(0xFFFE, 0xE000);
    private static readonly DicomTag ItemEnd = new(0xFFFE, 0xE00D);
    private static readonly DicomTag SequenceEnd = new(0xFFFE, 0xE0DD);

    /// <summary>Explicit VRs whose header has two reserved bytes and a 4-byte length.</summary>
    private static readonly HashSet<string> LongVRs =
        ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

    /// <summary>Implicit VR: the tags read as numbers, bytes or sequences; the others read as text.</summary>
    private static readonly Dictionary<DicomTag, string> ImplicitVRs = new()
    {
        [DicomTag.SamplesPerPixel] = "US", [DicomTag.PlanarConfiguration] = "US",
        [DicomTag.Rows] = "US", [DicomTag.Columns] = "US", [DicomTag.BitsAllocated] = "US",
        [DicomTag.BitsStored] = "US", [DicomTag.HighBit] = "US", [DicomTag.PixelRepresentation] = "US",
        [DicomTag.RedPaletteColorLookupTableDescriptor] = "US",
        [DicomTag.RedPaletteColorLookupTableData] = "OW", [DicomTag.GreenPaletteColorLookupTableData] = "OW",
        [DicomTag.BluePaletteColorLookupTableData] = "OW", [DicomTag.VOILUTSequence] = "SQ",
        [DicomTag.PixelData] = "OW",
    };

    private readonly Stream _stream;
    private readonly string? _path;
    private readonly FileReadOption _option;
    private readonly byte[] _scratch = new byte[4];
    private bool _explicit = true;
    private bool _bigEndian;

    private DicomReader(Stream stream, string? path, FileReadOption option)
    {
        _stream = stream;
        _path = path;
        _option = option;
    }

    public static (DicomDataset Dataset, DicomFileMetaInformation? Meta) Read(FileStream file, FileReadOption option)
    {
        var reader = new DicomReader(file, file.Name, option);
        var head = new byte[132];
        bool part10 = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
            && head.AsSpan(128).SequenceEqual("DICM"u8);
        DicomFileMetaInformation? meta = null;
        string? syntax = null;
        if (part10)
        {
            // The meta group is always explicit VR little endian.
            var group = new DicomDataset();
            reader.ReadDataset(group, metaOnly: true);
            syntax = group.TryGetSingleValue<string>(DicomTag.TransferSyntaxUID, out var uid) ? uid : null;
            meta = new DicomFileMetaInformation { TransferSyntax = syntax is null ? null : new(new DicomUID(syntax)) };
        }
        else
        {
            file.Position = 0;
        }

        if (syntax == DeflatedLittleEndian)
        {
            // Raw deflate of everything after the meta group; read in memory from here on.
            var inflated = new MemoryStream();
            using (var deflate = new DeflateStream(file, CompressionMode.Decompress, leaveOpen: true))
                deflate.CopyTo(inflated);
            inflated.Position = 0;
            reader = new DicomReader(inflated, null, option);
        }
        else if (syntax is null)
        {
            reader._explicit = reader.LooksExplicit();
        }
        else
        {
            reader._explicit = syntax != ImplicitLittleEndian;
            reader._bigEndian = syntax == ExplicitBigEndian;
        }
        var dataset = new DicomDataset();
        reader.ReadDataset(dataset);
        return (dataset, meta);
    }

    /// <summary>Without a transfer syntax: explicit VR when two capital letters follow the first tag.</summary>
    private bool LooksExplicit()
    {
        long at = _stream.Position;
        Span<byte> head = stackalloc byte[6];
        int read = _stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        _stream.Position = at;
        return read == head.Length && char.IsAsciiLetterUpper((char)head[4]) && char.IsAsciiLetterUpper((char)head[5]);
    }

    /// <summary>
    /// Reads elements into <paramref name="target"/> (null: skip them) up to the end of the stream,
    /// an item delimiter, or with <paramref name="metaOnly"/> the first tag outside group 0002.
    /// </summary>
    private void ReadDataset(DicomDataset? target, bool metaOnly = false)
    {
        while (_stream.Position < _stream.Length)
        {
            long start = _stream.Position;
            var tag = ReadTag();
            if (metaOnly && tag.Group != 0x0002)
            {
                _stream.Position = start;
                return;
            }
            string vr;
            uint length;
            if (_explicit && tag.Group != 0xFFFE)
            {
                ReadExactly(2);
                vr = Encoding.ASCII.GetString(_scratch, 0, 2);
                length = LongVRs.Contains(vr) ? ReadLongLength() : ReadUInt16();
            }
            else
            {
                vr = ImplicitVRs.GetValueOrDefault(tag, "UN");
                length = ReadUInt32();
            }
            if (tag == ItemEnd) return;

            if (tag == DicomTag.PixelData && target is not null)
                ReadPixelData(target, tag, vr, length);
            else if (length == UndefinedLength || vr == "SQ")
            {
                // Sequences: their contents are read by no one, only their presence.
                if (length == UndefinedLength) SkipSequence(vr == "UN");
                else _stream.Seek(length, SeekOrigin.Current);
                target?.Add(new DicomElement(tag, "SQ", false, new MemoryByteBuffer([])));
            }
            else if (target is null)
                _stream.Seek(length, SeekOrigin.Current);
            else
                target.Add(new DicomElement(tag, vr, _bigEndian, new MemoryByteBuffer(ReadBytes(length))));
        }
    }

    /// <summary>Skips the items of a sequence of undefined length (a UN one is implicit VR inside).</summary>
    private void SkipSequence(bool implicitInside)
    {
        bool wasExplicit = _explicit;
        if (implicitInside) _explicit = false;
        while (true)
        {
            var tag = ReadTag();
            uint length = ReadUInt32();
            if (tag == SequenceEnd) break;
            if (length == UndefinedLength) ReadDataset(null);
            else _stream.Seek(length, SeekOrigin.Current);
        }
        _explicit = wasExplicit;
    }

    private void ReadPixelData(DicomDataset target, DicomTag tag, string vr, uint length)
    {
        if (length != UndefinedLength)
        {
            if (_option == FileReadOption.SkipLargeTags)
                _stream.Seek(length, SeekOrigin.Current);
            else if (_path is not null)
            {
                // Left in the file: only the place is kept.
                target.Add(new DicomElement(tag, vr, _bigEndian, new FileByteBuffer(_path, _stream.Position, length)));
                _stream.Seek(length, SeekOrigin.Current);
            }
            else
                target.Add(new DicomElement(tag, vr, _bigEndian, new MemoryByteBuffer(ReadBytes(length))));
            return;
        }

        // Encapsulated: the first item is the Basic Offset Table, the others are the fragments.
        var sequence = new DicomFragmentSequence(tag);
        bool first = true;
        while (true)
        {
            var itemTag = ReadTag();
            uint itemLength = ReadUInt32();
            if (itemTag == SequenceEnd) break;
            if (itemTag != Item) throw new InvalidDataException($"Unexpected {itemTag} in encapsulated pixel data.");
            if (_option == FileReadOption.SkipLargeTags)
            {
                _stream.Seek(itemLength, SeekOrigin.Current);
                continue;
            }
            byte[] data = ReadBytes(itemLength);
            if (first)
                for (int i = 0; i + 4 <= data.Length; i += 4)
                    sequence.OffsetTable.Add(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i)));
            else
                sequence.Fragments.Add(new MemoryByteBuffer(data));
            first = false;
        }
        if (_option != FileReadOption.SkipLargeTags) target.Add(sequence);
    }

    private DicomTag ReadTag() => new(ReadUInt16(), ReadUInt16());

    private uint ReadLongLength()
    {
        ReadExactly(2);
        return ReadUInt32();
    }

    private ushort ReadUInt16()
    {
        ReadExactly(2);
        return _bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(_scratch) : BinaryPrimitives.ReadUInt16LittleEndian(_scratch);
    }

    private uint ReadUInt32()
    {
        ReadExactly(4);
        return _bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(_scratch) : BinaryPrimitives.ReadUInt32LittleEndian(_scratch);
    }

    private void ReadExactly(int count) => _stream.ReadExactly(_scratch, 0, count);

    private byte[] ReadBytes(uint length)
    {
        // A length past the end (a damaged file or not DICOM at all) fails before allocating.
        if (length > _stream.Length - _stream.Position) throw new EndOfStreamException();
        var data = new byte[length];
        _stream.ReadExactly(data);
        return data;
    }
}
