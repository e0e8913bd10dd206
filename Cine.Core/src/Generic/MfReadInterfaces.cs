/*
 * Declares the Media Foundation COM interfaces that are needed to read decoded frames: the source
 * reader, the attribute store used for media types, the sample, and the media buffer. Each method
 * is bound by its position after IUnknown's three methods, so the declared order must match the
 * SDK headers exactly. Positions that are never called are kept as placeholder methods. The order
 * of calls is: choose streams and media type on the reader, call ReadSample, flatten the sample
 * into one buffer, then Lock, copy and Unlock.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cine.Core.Generic;

// Source Reader で読むための COM 宣言。メソッドは名前でなく vtable の位置で結ばれるので、
// SDK（mfreadwrite.h / mfobjects.h）の順に並べ、呼ばない位置は穴埋めで埋める。
// HRESULT は PreserveSig で int のまま返す（呼び出し側が確かめる）。

/// <summary>IMFSourceReader のうち、コマを読むのに使う 7 番目までの位置。</summary>
[ComImport]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    /// <summary>
    /// Position 1 in the SDK is GetStreamSelection. It is declared only to hold the slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetStreamSelection(uint streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
    /// <summary>
    /// This placeholder holds the place of GetNativeMediaType.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_03();
    /// <summary>
    /// The returned pointer is an IMFMediaType with a reference the caller must release.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentMediaType(uint streamIndex, out IntPtr mediaType);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentMediaType(uint streamIndex, IntPtr reserved, IntPtr mediaType);
    /// <summary>
    /// The Guid is passed by reference, as a REFGUID, and position points to a PROPVARIANT giving
    /// the time to seek to.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentPosition([In, MarshalAs(UnmanagedType.LPStruct)] Guid timeFormat, IntPtr position);
    /// <summary>
    /// The sample pointer can be zero even when the HRESULT succeeds, for example at end of stream,
    /// so streamFlags and the pointer must be checked before use. A non-zero sample carries a
    /// reference the caller must release.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ReadSample(uint streamIndex, uint controlFlags, out uint actualIndex, out uint streamFlags, out long timestamp, out IntPtr sample);
}

/// <summary>IMFAttributes（属性の入れ物・メディアの型）。SetGUID（22 番目）まで。</summary>
[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// Placeholders 1 to 4 stand for GetItem, GetItemType, CompareItem and Compare.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out ulong value);
    /// <summary>
    /// Placeholders 7 to 18 run from GetDouble to DeleteAllItems. Removing any one of them would
    /// shift SetUINT32 onto the wrong method.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_10();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_11();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_12();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_13();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_14();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_15();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_16();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_18();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, uint value);
    /// <summary>
    /// Placeholders 20 and 21 stand for SetUINT64 and SetDouble, which puts SetGUID at position 22.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_20();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
}

/// <summary>IMFSample。属性の 30 位置のあとに標本の 9 位置（ConvertToContiguousBuffer まで）。</summary>
[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    /// <summary>
    /// The 30 attribute positions are declared again here rather than inherited, because this
    /// interop interface starts its vtable from its own list.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_01();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_02();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_03();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_04();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_06();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_07();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_08();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_09();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_10();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_11();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_12();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_13();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_14();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_15();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_16();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_17();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_18();
    /// <summary>
    /// From position 31 on come the sample's own methods, from the sample flags up to
    /// GetBufferByIndex at 38.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_19();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_20();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_21();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_22();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_23();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_24();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_25();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_26();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_27();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_28();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_29();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_30();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_31();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_32();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_33();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_34();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_35();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_36();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_37();
    [MethodImpl(MethodImplOptions.PreserveSig)] int Slot_38();
    /// <summary>
    /// This returns one buffer holding all of the sample's data, with a reference the caller must
    /// release.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ConvertToContiguousBuffer(out IntPtr buffer);
}

/// <summary>IMFMediaBuffer の Lock / Unlock。</summary>
[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// Lock and Unlock are the buffer's first two positions, so the later positions can be left
    /// out. The data pointer is valid only until Unlock.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Lock(out IntPtr data, out int maxLength, out int currentLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Unlock();
}
