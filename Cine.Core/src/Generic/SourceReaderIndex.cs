/*
 * Builds a VideoIndex by reading every sample of the first video stream through the Media
 * Foundation Source Reader, in the order the reader delivers them, and recording each timestamp
 * and CleanPoint flag. Media Foundation is started for each call and shut down in the finally
 * block, where the reader is also released, even on cancellation or error.
 */
using System.IO;
using System.Runtime.InteropServices;
using static Cine.Core.Generic.MfRead;

namespace Cine.Core.Generic;

/// <summary>
/// 索引が無いASF/AVIは、全SampleのPTSとCleanPointを記録して丸ごと使う。
/// </summary>
public static class SourceReaderIndex
{
    public static VideoIndex Build(string path, CancellationToken token = default)
    {
        Check(MFStartup(MF_VERSION, MFSTARTUP_FULL), "MFStartup");
        IMFSourceReader? reader = null;
        try
        {
            Check(MFCreateSourceReaderFromURL(path, IntPtr.Zero, out nint source), "Source Reader を開く");
            reader = Com<IMFSourceReader>(source);
            Marshal.Release(source);
            // All streams are deselected first, so only the first video stream delivers samples.
            reader.SetStreamSelection(ALL_STREAMS, false);
            Check(reader.SetStreamSelection(FIRST_VIDEO, true), "映像を選ぶ");
            var pts = new List<long>();
            var cleanPoint = new List<bool>();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // A failing HRESULT from ReadSample ends the scan, keeping the samples collected
                // so far.
                if (reader.ReadSample(FIRST_VIDEO, 0, out _, out uint flags, out long timestamp, out nint sampleHandle) < 0) break;
                // A call can return flags without a sample, so only calls that carry a sample add
                // an entry, while the flags are still checked below.
                if (sampleHandle != IntPtr.Zero)
                {
                    var sample = Com<IMFSample>(sampleHandle);
                    bool key = sample.GetUINT32(MFSampleExtension_CleanPoint, out uint clean) >= 0 && clean != 0;
                    Marshal.ReleaseComObject(sample);
                    Marshal.Release(sampleHandle);
                    pts.Add(timestamp);
                    cleanPoint.Add(key);
                }
                if ((flags & (FLAG_ERROR | FLAG_END_OF_STREAM)) != 0) break;
            }
            if (pts.Count == 0) throw new InvalidDataException("動画のコマが見つかりませんでした。");
            // If no sample has the clean-point flag, the first one is made a key, so the index
            // always has at least one key.
            if (!cleanPoint.Contains(true)) cleanPoint[0] = true;
            // Min and max are used because timestamps arrive in delivery order, which need not be
            // sorted.
            long first = pts.Min(), last = pts.Max();
            // Average frame length over the span, or 333333 hundred-nanosecond units for a single
            // sample, which matches the fallback in VideoIndex.FrameHns.
            double frameHns = pts.Count >= 2
                ? (double)(last - first) / (pts.Count - 1)
                : 333333.0;
            // One frame is added to the span so the last frame is counted; timestamps 0, 333333
            // and 666666 give frameHns 333333 and a duration of 99.9999 ms.
            double durationMs = (last - first + frameHns) / 10000.0;
            return VideoIndex.FromDecodeOrder(pts, cleanPoint, durationMs, "SourceReader");
        }
        finally
        {
            if (reader != null) Marshal.ReleaseComObject(reader);
            MFShutdown();
        }
    }
}
