/*
 * A disposable, index-addressed frame source. Callers ask for FrameCount and Rate, then fetch
 * frames by index and may change each one in place. WindowOverride swaps the grey window, and
 * Snapshot describes the data for problem reports.
 */
using Cine.Core.Diagnostics;
using Cine.Core.Dicom;
using Cine.Core.Imaging;

namespace Cine.Core.Video;

/// <summary>コマを順に取り出せる源（DICOM・動画・静止画）。</summary>
public interface IFrameSource : IDisposable
{
    int FrameCount { get; }
    FrameRate Rate { get; }

    /// <summary>コマ <paramref name="index"/> を BGRA で返す。呼び出し側が書き換えてよい。</summary>
    PixelFrame GetFrame(int index);

    /// <summary>表示窓の上書き。null ならファイルの値。</summary>
    GrayscaleWindow? WindowOverride { get; set; }

    /// <summary>データ構造の記録（不具合の報告用）。</summary>
    DataStructureSnapshot Snapshot { get; }
}
