/*
 * Opens a DICOM file with large values read on demand and gathers pixel layout, palette and
 * structure facts into a PixelDescription and a DataStructureSnapshot. It keeps the pixel data in
 * one of two forms: a native buffer, or one encoded byte array per frame cut by
 * EncapsulatedFrames.Split. GetFrame turns one frame into a display PixelFrame by choosing a path
 * from the transfer syntax's encoding. TryGetMonochromeValues reads raw grey values for the same
 * frame, returning null where GetFrame would throw. Native frames pass through one shared scratch
 * array under a lock, so concurrent reads of native data run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using FellowOakDicom;
using FellowOakDicom.IO.Buffer;

namespace Cine.Core.Dicom;

/// <summary>
/// 1 つの DICOM ファイルを開いて、フレームを取り出せる形にしたもの。
///
/// 非圧縮はピクセルデータからフレーム単位で読み出し、圧縮形式はカプセル化された
/// ピクセルデータをフレームに分割してから、形式ごとのデコーダで展開します。
/// </summary>
public sealed class DicomImageFile : IDisposable
{
	/// <summary>
	/// Opened with ReadLargeOnDemand, so large element values such as the native pixel buffer may
	/// still be read from the file after Open returns.
	/// </summary>
	private readonly DicomFile _file;
	/// <summary>
	/// Set only for non-encapsulated pixel data with a buffer; null for fragment sequences or when
	/// the file has no pixel data.
	/// </summary>
	private readonly IByteBuffer? _nativeBuffer;
	/// <summary>
	/// Reused by every native read and reallocated only when the per-frame byte length differs; it
	/// is only touched while _readLock is held.
	/// </summary>
	private byte[]? _frameScratch;
	private readonly object _readLock = new();
	/// <summary>
	/// One array per frame, set only when the pixel data is encapsulated and the transfer syntax is
	/// supported; the decoders index it directly by frame number.
	/// </summary>
	private readonly IReadOnlyList<byte[]>? _encodedFrames;

	private DicomImageFile(DicomFile file, TransferSyntaxInfo transferSyntax, PixelDescription pixels,
		DataStructureSnapshot snapshot, int frameCount, FrameRate frameRate, IByteBuffer? nativeBuffer,
		IReadOnlyList<byte[]>? encodedFrames, string? note)
	{
		_file = file;
		_nativeBuffer = nativeBuffer;
		_encodedFrames = encodedFrames;
		TransferSyntax = transferSyntax;
		Pixels = pixels;
		Snapshot = snapshot;
		FrameCount = frameCount;
		Rate = frameRate;
		Note = note;
	}

	public TransferSyntaxInfo TransferSyntax { get; }
	public PixelDescription Pixels { get; }

	/// <summary>ファイルのデータ構造の記録。</summary>
	public DataStructureSnapshot Snapshot { get; }
	/// <summary>
	/// For encapsulated data this is the number of frames Split produced, which can differ from the
	/// declared NumberOfFrames kept in Snapshot.
	/// </summary>
	public int FrameCount { get; }
	public FrameRate Rate { get; }
	public DicomDataset Dataset => _file.Dataset;

	/// <summary>分割や組み立てに関する注記。</summary>
	public string? Note { get; }

	/// <summary>
	/// 表示窓（中心, 幅）の上書き。null のときはファイルの値
	/// （<see cref="PixelDescription.WindowCenter"/>）を使います。
	/// </summary>
	public GrayscaleWindow? WindowOverride { get; set; }

	public bool IsSupported => TransferSyntax.IsSupported;

	/// <summary>
	/// ファイルを開き、画素の記述とデータ構造の記録を作る。カプセル化されたピクセルデータは
	/// ここで <see cref="EncapsulatedFrames.Split"/> によりフレームに分割しておく。
	/// </summary>
	public static DicomImageFile Open(string path)
	{
		var file = DicomFile.Open(path, FileReadOption.ReadLargeOnDemand);
		var ds = file.Dataset;
		var transferSyntax = TransferSyntaxSupport.Resolve(file.FileMetaInfo?.TransferSyntax?.UID?.UID);

		// Missing size tags give 0 rows and columns; BitsStored defaults to BitsAllocated and
		// HighBit to BitsStored - 1, e.g. 12 stored bits give HighBit 11.
		int rows = DicomTagReader.GetUShort(ds, DicomTag.Rows, 0);
		int cols = DicomTagReader.GetUShort(ds, DicomTag.Columns, 0);
		int samples = DicomTagReader.GetUShort(ds, DicomTag.SamplesPerPixel, 1);
		int bitsAllocated = DicomTagReader.GetUShort(ds, DicomTag.BitsAllocated, 8);
		int bitsStored = DicomTagReader.GetUShort(ds, DicomTag.BitsStored, bitsAllocated);
		int highBit = DicomTagReader.GetUShort(ds, DicomTag.HighBit, bitsStored - 1);
		int pixelRepresentation = DicomTagReader.GetUShort(ds, DicomTag.PixelRepresentation, 0);
		int planarConfiguration = DicomTagReader.GetUShort(ds, DicomTag.PlanarConfiguration, 0);
		// A missing interpretation is read as MONOCHROME2, and all values are upper-cased.
		string photometric = (DicomTagReader.GetString(ds, DicomTag.PhotometricInterpretation)
			?? "MONOCHROME2").ToUpperInvariant();
		// A missing or unparsable tag gives 1 frame, and a declared 0 or negative count is raised
		// to 1.
		int frames = DicomTagReader.GetInt(ds, DicomTag.NumberOfFrames, 0) ?? 1;
		if (frames < 1) frames = 1;

		var (redLut, greenLut, blueLut, paletteFirst) = ReadPalette(ds);

		var pixels = new PixelDescription
		{
			Rows = rows,
			Columns = cols,
			SamplesPerPixel = samples,
			BitsAllocated = bitsAllocated,
			BitsStored = bitsStored,
			HighBit = highBit,
			PixelRepresentation = pixelRepresentation,
			PhotometricInterpretation = photometric,
			PlanarConfiguration = planarConfiguration,
			RescaleSlope = DicomTagReader.GetDouble(ds, DicomTag.RescaleSlope),
			RescaleIntercept = DicomTagReader.GetDouble(ds, DicomTag.RescaleIntercept),
			WindowCenter = DicomTagReader.GetDouble(ds, DicomTag.WindowCenter),
			WindowWidth = DicomTagReader.GetDouble(ds, DicomTag.WindowWidth),
			PaletteRed = redLut,
			PaletteGreen = greenLut,
			PaletteBlue = blueLut,
			PaletteFirstMapped = paletteFirst
		};

		// -------- ピクセルデータの格納方法 --------
		IByteBuffer? nativeBuffer = null;
		IReadOnlyList<byte[]>? encodedFrames = null;
		bool? hasBasicOffsetTable = null;
		int? fragmentCount = null;
		long? pixelDataLength = null;
		string? note = null;
		int actualFrameCount = frames;
		// With no pixel data neither branch below runs, so native reads later fail in
		// WithNativeFrame with InvalidDataException.
		var pixelDataElement = ds.Contains(DicomTag.PixelData) ? ds.GetDicomItem<DicomItem>(DicomTag.PixelData) : null;
		if (pixelDataElement is DicomFragmentSequence sequence)
		{
			var fragments = sequence.Fragments.Select(f => f.Data).ToList();
			fragmentCount = fragments.Count;
			// Fragment lengths are summed as long so large multi-frame data cannot overflow an
			// int.
			pixelDataLength = fragments.Sum(f => (long)f.Length);
			// An empty Basic Offset Table becomes an empty array, leaving Split to find frame
			// boundaries without offsets.
			uint[] offsets = sequence.OffsetTable is { Count: > 0 } table ? table.ToArray() : Array.Empty<uint>();
			hasBasicOffsetTable = offsets.Length > 0;
			// For an unsupported syntax nothing is split, encodedFrames stays null and FrameCount
			// keeps the declared count; GetFrame rejects such files before indexing.
			if (transferSyntax.IsSupported)
			{
				var split = EncapsulatedFrames.Split(
					fragments,
					offsets,
					frames,
					transferSyntax.Encoding is PixelEncoding.JpegBaseline or PixelEncoding.JpegLossless);
				encodedFrames = split.Frames;
				// The split count replaces the declared count, so GetFrame's range check matches
				// the number of encoded arrays.
				actualFrameCount = split.Frames.Count;
				note = split.Note;
			}
		}
		else if (pixelDataElement is DicomElement element && element.Buffer is not null)
		{
			nativeBuffer = element.Buffer;
			pixelDataLength = nativeBuffer.Size;
			// Native data cannot carry an offset table, so this is recorded as false rather than
			// left unknown.
			hasBasicOffsetTable = false;
		}

		// NumberOfFrames here records the declared, clamped count, not actualFrameCount.
		var snapshot = new DataStructureSnapshot
		{
			TransferSyntaxUid = transferSyntax.Uid,
			TransferSyntaxName = transferSyntax.DisplayName,
			SopClassUid = DicomTagReader.GetString(ds, DicomTag.SOPClassUID),
			Modality = DicomTagReader.GetString(ds, DicomTag.Modality),
			PhotometricInterpretation = photometric,
			SamplesPerPixel = samples,
			PlanarConfiguration = planarConfiguration,
			Rows = rows,
			Columns = cols,
			NumberOfFrames = frames,
			BitsAllocated = bitsAllocated,
			BitsStored = bitsStored,
			HighBit = highBit,
			PixelRepresentation = pixelRepresentation,
			FrameTimeMs = DicomTagReader.GetDouble(ds, DicomTag.FrameTime),
			CineRate = DicomTagReader.GetDouble(ds, DicomTag.CineRate),
			Manufacturer = DicomTagReader.GetString(ds, DicomTag.Manufacturer),
			ManufacturerModelName = DicomTagReader.GetString(ds, DicomTag.ManufacturerModelName),
			HasBasicOffsetTable = hasBasicOffsetTable,
			FragmentCount = fragmentCount,
			HasWindowCenterWidth = ds.Contains(DicomTag.WindowCenter) && ds.Contains(DicomTag.WindowWidth),
			HasRescale = ds.Contains(DicomTag.RescaleSlope) || ds.Contains(DicomTag.RescaleIntercept),
			HasPaletteLut = redLut is not null,
			HasVoiLutSequence = ds.Contains(DicomTag.VOILUTSequence),
			PixelDataBytes = pixelDataLength,
			FileSizeBytes = SafeFileLength(path),
			StudyKey = UidHasher.Short(DicomTagReader.GetString(ds, DicomTag.StudyInstanceUID)),
			SeriesKey = UidHasher.Short(DicomTagReader.GetString(ds, DicomTag.SeriesInstanceUID)),
			InstanceKey = UidHasher.Short(DicomTagReader.GetString(ds, DicomTag.SOPInstanceUID))
		};

		var frameRate = FrameRate.Resolve(ds, false);
		return new DicomImageFile(file, transferSyntax, pixels, snapshot, actualFrameCount, frameRate,
			nativeBuffer, encodedFrames, note);
	}

	// ---------------- フレームデコード ----------------

	public PixelFrame GetFrame(int index)
	{
		// The support check runs before the range check, so an unsupported file throws
		// NotSupportedException for any index.
		if (!IsSupported) throw new NotSupportedException($"未対応の形式です（{TransferSyntax.DisplayName} / {TransferSyntax.Uid}）。");
		if (index < 0 || index >= FrameCount) throw new ArgumentOutOfRangeException(nameof(index), $"フレーム番号が範囲外です（{index} / 全 {FrameCount} フレーム）。");
		switch (TransferSyntax.Encoding)
		{
			case PixelEncoding.JpegBaseline:
				// WindowOverride is not passed on this path; only the MONOCHROME1 flag goes to the
				// decoder.
				return WicImaging.DecodeJpeg(_encodedFrames![index], Pixels.IsMonochrome1);
			case PixelEncoding.RleLossless:
				{
					var rle = RleDecoder.Decode(_encodedFrames![index],
						Pixels.Rows, Pixels.Columns, Pixels.SamplesPerPixel, Pixels.BitsAllocated);
					// Decoded RLE and JPEG Lossless frames are converted with firstMapped 0; RLE comes out
					// with its colour planes interleaved, so it is read as PlanarConfiguration 0.
					var windowPixels = Pixels.WithWindow(WindowOverride, firstMapped: 0) with { PlanarConfiguration = 0 };
					return NativeFrameConverter.Convert(rle, windowPixels);
				}
			case PixelEncoding.JpegLossless:
				{
					var lossless = JpegLosslessDecoder.Decode(_encodedFrames![index],
						Pixels.Rows, Pixels.Columns, Pixels.SamplesPerPixel, Pixels.BitsAllocated);
					// Unlike the RLE path, the file's PlanarConfiguration is kept here.
					var windowPixels = Pixels.WithWindow(WindowOverride, firstMapped: 0);
					return NativeFrameConverter.Convert(lossless, windowPixels);
				}
			case PixelEncoding.Native:
				// The native path keeps the palette's first mapped value instead of forcing 0.
				var native = Pixels.WithWindow(WindowOverride);
				// The span covers the shared scratch array and is valid only inside the callback;
				// the conversion runs while the lock is held.
				return WithNativeFrame(index, (bytes, length) => NativeFrameConverter.Convert(
					new ReadOnlySpan<byte>(bytes, 0, length), native));
			default:
				throw new NotSupportedException($"未対応の形式です（{TransferSyntax.DisplayName}）。");
		}
	}

	/// <summary>
	/// Returns null for every case GetFrame would throw on, and also for palette images and for
	/// JPEG baseline, which falls to the default branch.
	/// </summary>
	public double[]? TryGetMonochromeValues(int index)
	{
		if (!IsSupported) return null;
		if (Pixels.IsPalette) return null;
		// 表示用の 256 階調ではなく、生ピクセルから値を読む。
		if (!Pixels.IsMonochrome && Pixels.SamplesPerPixel != 1) return null;
		if (index < 0 || index >= FrameCount) return null;
		var pixels = Pixels.With(firstMapped: 0);
		switch (TransferSyntax.Encoding)
		{
			case PixelEncoding.RleLossless:
				// The decoded paths check _encodedFrames here because this method returns null
				// instead of throwing.
				if (_encodedFrames is null || index >= _encodedFrames.Count) return null;
				var rleFrame = RleDecoder.Decode(_encodedFrames[index],
					Pixels.Rows, Pixels.Columns, Pixels.SamplesPerPixel, Pixels.BitsAllocated);
				return NativeFrameConverter.ExtractMonochromeValues(rleFrame, pixels);
			case PixelEncoding.JpegLossless:
				if (_encodedFrames is null || index >= _encodedFrames.Count) return null;
				var losslessFrame = JpegLosslessDecoder.Decode(_encodedFrames[index],
					Pixels.Rows, Pixels.Columns, Pixels.SamplesPerPixel, Pixels.BitsAllocated);
				return NativeFrameConverter.ExtractMonochromeValues(losslessFrame, pixels);
			case PixelEncoding.Native:
				if (_nativeBuffer is null) return null;
				int stride = Pixels.NativeFrameLengthBytes;
				// Repeats WithNativeFrame's bounds test so short data gives null instead of an
				// exception; e.g. a 524288-byte frame at index 3 needs 2097152 bytes in the
				// buffer.
				if (stride <= 0 || (long)index * stride + stride > _nativeBuffer.Size) return null;
				return WithNativeFrame(index, (bytes, length) =>
					NativeFrameConverter.ExtractMonochromeValues(new ReadOnlySpan<byte>(bytes, 0, length), Pixels));
			default:
				return null;
		}
	}

	/// <summary>スクラッチ領域を使っている間は他の読み出しを待たせる。</summary>
	private T WithNativeFrame<T>(int index, Func<byte[], int, T> use)
	{
		// Frame i starts at i × length; e.g. 512 × 512 × 2 bytes gives length 524288, so index 2
		// reads bytes 1048576 to 1572864.
		if (_nativeBuffer is null) throw new InvalidDataException("ピクセルデータが見つかりません。");
		int length = Pixels.NativeFrameLengthBytes;
		if (length <= 0) throw new InvalidDataException("1フレームのバイト数を計算できません。");
		long offset = (long)index * length;
		if (offset + length > _nativeBuffer.Size)
			throw new InvalidDataException($"フレーム {index} のピクセルデータが足りません" +
				$"（必要 {offset + length} バイト / 実際 {_nativeBuffer.Size} バイト）。");
		lock (_readLock)
		{
			// A change in frame length makes a new array; otherwise the same array is overwritten
			// on each call.
			if (_frameScratch is null || _frameScratch.Length != length)
				_frameScratch = new byte[length];
			_nativeBuffer.GetByteRange(offset, length, _frameScratch);
			// Anything the callback returns that still refers to the scratch array is overwritten
			// by the next native read.
			return use(_frameScratch, length);
		}
	}

	private static (byte[]? R, byte[]? G, byte[]? B, int FirstMapped) ReadPalette(DicomDataset ds)
	{
		// Without red palette data there is no palette: all tables are null and firstMapped is 0.
		if (!ds.Contains(DicomTag.RedPaletteColorLookupTableData)) return (null, null, null, 0);
		var descriptor = ReadPaletteDescriptor(ds, DicomTag.RedPaletteColorLookupTableDescriptor);
		// The descriptor must hold entry count, first mapped value and bits per entry.
		if (descriptor.Length < 3) return (null, null, null, 0);
		// 枚数が 0 の記述子は 65536 を意味する
		int entries = descriptor[0] == 0 ? 65536 : descriptor[0];
		int firstMapped = descriptor[1];
		int bitsPerEntry = descriptor[2];
		byte[]? red = NormalizeLut(DicomTagReader.GetBytes(ds, DicomTag.RedPaletteColorLookupTableData), entries, bitsPerEntry);
		byte[]? green = NormalizeLut(DicomTagReader.GetBytes(ds, DicomTag.GreenPaletteColorLookupTableData), entries, bitsPerEntry);
		byte[]? blue = NormalizeLut(DicomTagReader.GetBytes(ds, DicomTag.BluePaletteColorLookupTableData), entries, bitsPerEntry);
		// A palette is kept only when all three tables can be built, so HasPaletteLut reflects all
		// three.
		if (red is null || green is null || blue is null) return (null, null, null, 0);
		return (red, green, blue, firstMapped);
	}

	private static int[] ReadPaletteDescriptor(DicomDataset ds, DicomTag tag)
	{
		try
		{
			// When the values cannot be read as ushort, or reading throws, the descriptor is read
			// again from its string form.
			if (ds.TryGetValues<ushort>(tag, out var values))
				return values.Select(v => (int)v).ToArray();
		}
		catch
		{
			// 数値として読めないときは文字列で読む
		}
		var strings = DicomTagReader.GetStrings(ds, tag);
		var result = new List<int>();
		foreach (var s in strings)
			if (int.TryParse(s.Trim(), out int v)) result.Add(v);
		return result.ToArray();
	}

	/// <summary>
	/// Returns exactly entries bytes, one 8-bit value per entry, or null for empty data.
	/// </summary>
	private static byte[]? NormalizeLut(byte[]? data, int entries, int bitsPerEntry)
	{
		if (data == null || data.Length == 0) return null;
		var result = new byte[entries];
		// Tables of 8 bits or fewer with at least one byte per entry are copied as they are.
		if (bitsPerEntry <= 8 && data.Length >= entries)
		{
			Array.Copy(data, result, entries);
			return result;
		}
		// Other tables, including 8-bit tables with too few bytes, are read as 16-bit
		// little-endian words: 8-bit entries keep the low byte and wider entries the high byte,
		// e.g. 0xABCD at 16 bits gives 0xAB.
		int count = data.Length / 2;
		for (int i = 0; i < entries; i++)
		{
			if (i < count)
			{
				int raw = data[i * 2] | (data[i * 2 + 1] << 8);
				result[i] = bitsPerEntry <= 8 ? (byte)(raw & 0xFF) : (byte)(raw >> 8);
			}
			else
			{
				// Entries past the data repeat the last value read; with a single data byte count
				// is 0, so every entry copies result[0], which stays 0.
				result[i] = result[count > 0 ? count - 1 : 0];
			}
		}
		return result;
	}

	/// <summary>
	/// Returns null when the length cannot be read.
	/// </summary>
	private static long? SafeFileLength(string path)
	{
		try { return new FileInfo(path).Length; }
		catch { return null; }
	}

	public void Dispose() => GC.SuppressFinalize(this);
}
