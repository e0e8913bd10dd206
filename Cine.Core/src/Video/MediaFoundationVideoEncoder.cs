/*
 * Declares the Media Foundation COM interfaces used for video encoding, plus the option enums that
 * go with them. Each interface is matched to its native counterpart by its Guid and by slot order.
 * The runtime calls the Nth declared method through the Nth vtable entry after the three IUnknown
 * entries, so names may differ from the native ones but order and count may not. Every method
 * keeps PreserveSig, so a failure comes back as an HRESULT int, not an exception, and each caller
 * must test it. Buffers are added to samples, samples go to the sink writer, and media types
 * describe the streams on both the writer and the transform.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cine.Core.Video;

/// <summary>
/// Media Foundation's IMFSample derives from IMFAttributes, so its own methods start at slot 31.
/// The placeholders before GetSampleFlags must stay exactly thirty, or every sample call lands on
/// the wrong native method.
/// </summary>
[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // IMFAttributes 部分（未使用・vtable 位置合わせ用）
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_05();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_06();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_10();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_11();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_12();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_13();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_14();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_15();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_16();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_18();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_19();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_20();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_22();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_23();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_24();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_25();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_26();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_27();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_28();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_29();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_30();

    // IMFSample
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleFlags(out uint pdwSampleFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleFlags(uint dwSampleFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleTime(out long phnsSampleTime);
    /// <summary>
    /// Sample time and duration are in Media Foundation's 100-nanosecond units. At 30 fps a frame
    /// lasts 10,000,000 / 30 ≈ 333,333 units, so frame 3 starts at 3 × 333,333 = 999,999.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleTime(long hnsSampleTime);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleDuration(out long phnsSampleDuration);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleDuration(long hnsSampleDuration);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferCount(out uint pdwBufferCount);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferByIndex(uint dwIndex, out IMFMediaBuffer ppBuffer);
    [MethodImpl(MethodImplOptions.PreserveSig)] int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
    /// <summary>
    /// A sample can hold several buffers. GetTotalLength sums their current lengths, and
    /// ConvertToContiguousBuffer joins them into one block when there is more than one.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int AddBuffer(IMFMediaBuffer pBuffer);
    [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveBufferByIndex(uint dwIndex);
    [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveAllBuffers();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetTotalLength(out uint pcbTotalLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CopyToBuffer(IMFMediaBuffer pBuffer);
}

/// <summary>
/// Media Foundation expects AddStream for each stream, then SetInputMediaType, then BeginWriting
/// before any WriteSample, and DoFinalize last. Every later call takes the stream index that
/// AddStream returned.
/// </summary>
[ComImport]
[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSinkWriter
{
    [MethodImpl(MethodImplOptions.PreserveSig)] int AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex);
    /// <summary>
    /// pEncodingParameters is a raw pointer to an optional attribute store; passing zero sends no
    /// encoding parameters.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, nint pEncodingParameters);
    [MethodImpl(MethodImplOptions.PreserveSig)] int BeginWriting();
    [MethodImpl(MethodImplOptions.PreserveSig)] int WriteSample(int dwStreamIndex, IMFSample pSample);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SendStreamTick(int dwStreamIndex, long llTimestamp);
    [MethodImpl(MethodImplOptions.PreserveSig)] int PlaceMarker(int dwStreamIndex, nint pvContext);
    [MethodImpl(MethodImplOptions.PreserveSig)] int NotifyEndOfSegment(int dwStreamIndex);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Flush(int dwStreamIndex);
    /// <summary>
    /// Occupies the native Finalize slot; COM binds by position, so the managed name does not
    /// affect the native side. It completes the output, and the writer cannot be used for more
    /// writing afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int DoFinalize();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_GetServiceForStream();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_GetStatistics();
}

/// <summary>
/// Only GetAttributes and the six type-negotiation methods have real signatures. The sixteen
/// Reserved entries hold their positions so that these seven land on slots 6 and 11 to 16 of the
/// native vtable.
/// </summary>
[ComImport]
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_05();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAttributes(out IMFAttributes ppAttributes);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_10();
    /// <summary>
    /// The type index counts up from 0. Media Foundation returns MF_E_NO_MORE_TYPES once the index
    /// passes the last available type, which is how an enumeration loop knows to stop.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputAvailableType(int dwInputStreamID, int dwTypeIndex, out IMFMediaType ppType);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputAvailableType(int dwOutputStreamID, int dwTypeIndex, out IMFMediaType ppType);
    /// <summary>
    /// The chosen type is applied when dwFlags is 0. A failing HRESULT means the transform did not
    /// accept the type, and because of PreserveSig nothing throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetInputType(int dwInputStreamID, IMFMediaType pType, int dwFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetOutputType(int dwOutputStreamID, IMFMediaType pType, int dwFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputCurrentType(int dwInputStreamID, out IMFMediaType ppType);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputCurrentType(int dwOutputStreamID, out IMFMediaType ppType);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_18();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_19();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_20();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_22();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Reserved_23();
}

/// <summary>
/// The thirty IMFAttributes slots in SDK order (GetItem … CopyAllItems). Nothing calls them through
/// this interface yet, so all are placeholders.
/// </summary>
[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// The transform's GetAttributes returns this interface. Since every slot here is a
    /// placeholder, making a real call needs its true signature declared in place of the matching
    /// Attr_ entry, at the same position.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_05();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_06();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_10();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_11();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_12();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_13();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_14();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_15();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_16();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_18();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_19();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_20();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_22();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_23();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_24();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_25();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_26();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_27();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_28();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_29();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_30();
}

/// <summary>
/// A managed ComImport interface does not inherit its base's slots, so the thirty IMFAttributes
/// slots are repeated here. Mp4Writer calls SetUINT32 (19), SetUINT64 (20) and SetGUID (22).
/// </summary>
[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_05();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_06();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_10();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_11();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_12();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_13();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_14();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_15();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_16();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_18();
    /// <summary>
    /// LPStruct marshals each Guid as a pointer to a GUID, matching the REFGUID parameters of the
    /// native method; a Guid passed by value would not match that signature.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
    /// <summary>
    /// Media Foundation stores size and ratio attributes as one 64-bit value with the first number
    /// in the high 32 bits. For example, 1920×1080 is (1920UL &lt;&lt; 32) | 1080 =
    /// 8,246,337,209,400.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [In, MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_23();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_24();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_25();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_26();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_27();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_28();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_29();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Attr_30();

    // IMFMediaType（未使用）: GetMajorType, IsCompressedFormat, IsEqual, GetRepresentation, FreeRepresentation
    [MethodImpl(MethodImplOptions.PreserveSig)] int Type_31();
    /// <summary>
    /// These five slots follow the thirty attribute slots and are never called here; they complete
    /// the declaration to the full length of the native IMFMediaType vtable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Type_32();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Type_33();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Type_34();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Type_35();
}

/// <summary>
/// A block of memory for one sample. Lock gives the start of the memory, which stays valid until
/// Unlock; SetCurrentLength then says how many bytes hold data.
/// </summary>
[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// Writes go through the returned pointer and may use at most pcbMaxLength bytes. For example,
    /// with a max length of 8,294,400 and that many bytes copied, SetCurrentLength(8294400) marks
    /// the whole block as data; a length above the maximum is rejected with an error HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Lock(out nint ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Unlock();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentLength(out int pcbCurrentLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentLength(int cbCurrentLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetMaxLength(out int pcbMaxLength);
}

/// <summary>
/// Neither enum assigns values, so HoldLast and Coarse are 0, and they are what default(T) or an
/// unset field yields.
/// </summary>
public enum SideBySideEnd { HoldLast, StopAtShorter }
public enum SideBySideStep { Coarse, Fine }

/// <summary>動画品質プリセット（ビットレート決定用）。</summary>
public enum VideoQuality
{
    /// <summary>
    /// High is 0 and therefore the default value. The four values run 0 to 3 in the listed order,
    /// so reordering them changes any stored or compared number.
    /// </summary>
    High,    // 最高品質
    Normal,  // 通常
    Small,   // 小さく
    Lowest,  // 最小
}

/// <summary>
/// 出力解像度（アスペクト比維持）。
/// </summary>
public enum VideoSizeTier
{
    /// <summary>
    /// HighQuality is 0 and therefore the default. As with VideoQuality, the declaration order
    /// fixes the numbers 0 to 3.
    /// </summary>
    HighQuality,  // 高品質
    Standard,     // 標準
    Light,        // 軽量
    Lightest,     // 最軽量
}
