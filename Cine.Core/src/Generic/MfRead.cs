/*
 * Declares the Media Foundation entry points in mfplat.dll and mfreadwrite.dll as raw P/Invoke
 * calls returning HRESULT ints, along with source-reader stream indexes, stream flags, and GUIDs
 * named after Media Foundation constants. Com turns a returned interface pointer into a
 * runtime-callable wrapper of the requested interface. Check turns a failed HRESULT into an
 * InvalidDataException naming the failed call.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Cine.Core.Generic;

/// <summary>
/// Media Foundation (Windows 出荷の mfreadwrite / mfplat) を P/Invoke 単一規約
/// (NativeMethods / IntPtr) で呼ぶ足場。<see cref="MediaFileFrameSource"/> と <see cref="SourceReaderIndex"/> 専用。
///
///   mfplat.dll      … MFStartup / MFShutdown / MFCreateMediaType / MFCreateAttributes
///   mfreadwrite.dll … MFCreateSourceReaderFromURL
/// </summary>
internal static class MfRead
{
    public const uint MF_VERSION = 0x00020070;       // MF_SDK_VERSION(2) と MF_API_VERSION(0x70)
    /// <summary>
    /// MFSTARTUP_FULL requests full initialisation in MFStartup.
    /// </summary>
    public const uint MFSTARTUP_FULL = 0;

    public const uint FIRST_VIDEO = 0xFFFFFFFC;      // MF_SOURCE_READER_FIRST_VIDEO_STREAM
    /// <summary>
    /// Special stream indexes of a source reader: all streams at once, and the media source itself.
    /// </summary>
    public const uint ALL_STREAMS = 0xFFFFFFFE;
    public const uint MEDIASOURCE = 0xFFFFFFFF;

    /// <summary>
    /// Bit flags reported per read; test them with a bitwise AND, since several can be set at once.
    /// </summary>
    public const uint FLAG_ERROR = 0x00000001;
    public const uint FLAG_END_OF_STREAM = 0x00000002;
    public const uint FLAG_CURRENT_MEDIA_TYPE_CHANGED = 0x00000020;

    /// <summary>
    /// MFStartup must succeed before the other calls, and each successful start is balanced by one
    /// MFShutdown.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateAttributes(out IntPtr attributes, uint initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IntPtr mediaType);

    /// <summary>
    /// The LPWStr marshalling passes the path as a UTF-16 string. The reader comes back as a raw
    /// interface pointer for Com.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    public static extern int MFCreateSourceReaderFromURL(
        [MarshalAs(UnmanagedType.LPWStr)] string url, IntPtr attributes, out IntPtr reader);

    /// <summary>COM ポインタを RCW (実行時 callable wrapper) にする。</summary>
    public static T Com<T>(IntPtr p) => (T)Marshal.GetObjectForIUnknown(p);

    /// <summary>HRESULT が失敗なら HRESULT 値を添えて投げる。</summary>
    public static void Check(int hr, string what)
    {
        // HRESULTs with the high bit set are failures and read as negative ints. Zero and positive
        // success codes pass through.
        if (hr < 0)
        {
            throw new InvalidDataException(
                $"動画を読む部品（Media Foundation）の呼び出しに失敗しました（{what}, HRESULT=0x{hr:X8}）。");
        }
    }

    /// <summary>
    /// Media Foundation keys attributes, major types and formats by GUID. Each field holds the GUID
    /// for the constant its name gives.
    /// </summary>
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    /// <summary>MFVideoFormat_RGB32 (bottom-up・stride = 4 × 幅)。</summary>
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING
        = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}
