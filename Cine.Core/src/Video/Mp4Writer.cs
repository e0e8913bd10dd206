using System.Runtime.InteropServices;
using Cine.Core.Generic;

namespace Cine.Core.Video;

/// <summary>
/// H.264 の MP4 を Windows の Media Foundation（シンク ライター）で書く。
/// 入力は BGRA のコマを NV12 に直して渡し、時刻は 100 ns 単位で付ける。Windows 専用。
/// </summary>
public static class Mp4Writer
{
    /// <summary>
    /// 品質帯ごとのビットレート（ビット/秒）。画面には 1,000,000 で割った整数の Mbps で出る。
    /// </summary>
    public static int BitrateFor(VideoQuality quality) => quality switch
    {
        VideoQuality.Normal => 4_000_000,
        VideoQuality.Small => 2_000_000,
        VideoQuality.Lowest => 1_000_000,
        _ => 8_000_000,
    };

    /// <summary>
    /// この PC で MP4 を作れるか。Media Foundation が無い（N エディションなど）か、H.264 のエンコーダーが
    /// 見つからなければ false と理由を返す。
    /// </summary>
    public static bool IsAvailable(out string? why)
    {
        try
        {
            if (MfRead.MFStartup(MfRead.MF_VERSION, MfRead.MFSTARTUP_FULL) < 0)
            {
                why = "動画を作る部品（Media Foundation）を開始できません。GIF をお試しください。";
                return false;
            }
        }
        catch (DllNotFoundException)
        {
            why = "この Windows には動画を作る部品（Media Foundation）がありません。N エディションでは「メディア機能パック」を入れると MP4 を作成できます。GIF をお試しください。";
            return false;
        }

        try
        {
            // Flags 0 enumerates the synchronous software MFTs, which is what the sink writer
            // loads without the hardware-transform attribute.
            var output = new MftRegisterTypeInfo { MajorType = MfRead.MFMediaType_Video, Subtype = MFVideoFormat_H264 };
            var hr = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, 0, 0, ref output, out var activates, out var count);
            if (hr >= 0 && activates != 0)
            {
                // The caller releases each IMFActivate and frees the array.
                for (var i = 0; i < count; i++)
                {
                    Marshal.Release(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
                }
                Marshal.FreeCoTaskMem(activates);
            }
            why = hr >= 0 && count > 0 ? null : "この PC には H.264 のエンコーダーがありません。GIF をお試しください。";
            return why is null;
        }
        finally
        {
            MfRead.MFShutdown();
        }
    }

    /// <summary>
    /// <paramref name="frameCount"/> コマを書く。<paramref name="bgraAt"/> はコマごとに順に 1 回ずつ呼び、
    /// その例外はそのまま通す（書きかけのファイルは呼び出し側が消す）。幅・高さは偶数。
    /// </summary>
    public static void Write(string path, int width, int height, double fps, int bitrate, int frameCount,
        Func<int, byte[]> bgraAt)
    {
        Check(MfRead.MFStartup(MfRead.MF_VERSION, MfRead.MFSTARTUP_FULL), "MFStartup");
        IMFSinkWriter? writer = null;
        try
        {
            Check(MFCreateSinkWriterFromURL(path, 0, 0, out writer), "MFCreateSinkWriterFromURL");

            var encoded = VideoType(MFVideoFormat_H264, width, height, fps);
            Check(encoded.SetUINT32(MF_MT_AVG_BITRATE, (uint)bitrate), "MF_MT_AVG_BITRATE");
            Check(writer.AddStream(encoded, out var stream), "AddStream");
            Check(writer.SetInputMediaType(stream, VideoType(MFVideoFormat_NV12, width, height, fps), 0), "SetInputMediaType");
            Check(writer.BeginWriting(), "BeginWriting");

            var size = Nv12Converter.BufferSize(width, height);
            var nv12 = new byte[size];
            for (var i = 0; i < frameCount; i++)
            {
                Nv12Converter.Convert(bgraAt(i), nv12, width, height);
                // Each time comes from the frame number, so rounding never adds up over a long
                // film (333,333 per frame at 30 fps would lose 10 units a second).
                var time = Hns(i, fps);
                WriteSample(writer, stream, nv12, time, Hns(i + 1, fps) - time);
            }

            Check(writer.DoFinalize(), "Finalize");
        }
        finally
        {
            // Releasing the writer closes the file, also when a frame failed before Finalize.
            if (writer is not null) Marshal.ReleaseComObject(writer);
            MfRead.MFShutdown();
        }
    }

    /// <summary>1 コマ分の NV12 を、メモリ バッファーとサンプルに包んで渡す。</summary>
    private static void WriteSample(IMFSinkWriter writer, int stream, byte[] nv12, long time, long duration)
    {
        IMFMediaBuffer? buffer = null;
        IMFSample? sample = null;
        try
        {
            Check(MFCreateMemoryBuffer(nv12.Length, out buffer), "MFCreateMemoryBuffer");
            Check(buffer.Lock(out var data, out _, out _), "Lock");
            Marshal.Copy(nv12, 0, data, nv12.Length);
            Check(buffer.Unlock(), "Unlock");
            Check(buffer.SetCurrentLength(nv12.Length), "SetCurrentLength");

            Check(MFCreateSample(out sample), "MFCreateSample");
            Check(sample.AddBuffer(buffer), "AddBuffer");
            Check(sample.SetSampleTime(time), "SetSampleTime");
            Check(sample.SetSampleDuration(duration), "SetSampleDuration");
            Check(writer.WriteSample(stream, sample), "WriteSample");
        }
        finally
        {
            // Released at once, so a long film does not wait for the collector to free each frame.
            if (sample is not null) Marshal.ReleaseComObject(sample);
            if (buffer is not null) Marshal.ReleaseComObject(buffer);
        }
    }

    /// <summary>映像のメディアの種類（形式・大きさ・秒速・順次走査・正方画素）。</summary>
    private static IMFMediaType VideoType(Guid subtype, int width, int height, double fps)
    {
        Check(MFCreateMediaType(out var type), "MFCreateMediaType");
        Check(type.SetGUID(MfRead.MF_MT_MAJOR_TYPE, MfRead.MFMediaType_Video), "MF_MT_MAJOR_TYPE");
        Check(type.SetGUID(MfRead.MF_MT_SUBTYPE, subtype), "MF_MT_SUBTYPE");
        Check(type.SetUINT32(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive), "MF_MT_INTERLACE_MODE");
        // Size and ratios pack two 32-bit values into one: the first (width, numerator) in the
        // upper half. A rate such as 29.97 is given as 29970/1000.
        Check(type.SetUINT64(MfRead.MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height)), "MF_MT_FRAME_SIZE");
        Check(type.SetUINT64(MF_MT_FRAME_RATE, Pack((uint)Math.Round(fps * 1000), 1000)), "MF_MT_FRAME_RATE");
        Check(type.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1)), "MF_MT_PIXEL_ASPECT_RATIO");
        return type;
    }

    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    /// <summary>コマ <paramref name="frame"/> の始まる時刻（100 ns 単位）。</summary>
    private static long Hns(int frame, double fps) => (long)Math.Round(frame * 10_000_000.0 / fps);

    private static void Check(int hr, string what)
    {
        if (hr < 0)
        {
            throw new InvalidOperationException(
                $"動画を作る部品（Media Foundation）の呼び出しに失敗しました（{what}, HRESULT=0x{hr:X8}）。");
        }
    }

    private const uint MFVideoInterlace_Progressive = 2;

    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");

    [StructLayout(LayoutKind.Sequential)]
    private struct MftRegisterTypeInfo
    {
        public Guid MajorType;
        public Guid Subtype;
    }

    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    private static extern int MFCreateSinkWriterFromURL(
        [MarshalAs(UnmanagedType.LPWStr)] string url, nint byteStream, nint attributes, out IMFSinkWriter writer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IMFSample sample);

    /// <summary>The category GUID is passed by value; a null input type matches every input.</summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFTEnumEx(Guid category, uint flags, nint inputType,
        ref MftRegisterTypeInfo outputType, out nint activates, out uint count);
}
