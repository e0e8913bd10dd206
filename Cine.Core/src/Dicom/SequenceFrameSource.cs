/*
 * Plays a list of single-frame DICOM files in order, one file per frame. The first file stays open
 * for the life of the source and supplies the rate, pixel description and snapshot. Each frame or
 * value request opens its own file and closes it before returning.
 */
using Cine.Core.Diagnostics;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.Core.Dicom;

/// <summary>
/// 1 枚ずつの DICOM ファイルを並べた順に 1 コマずつ出す源（連番画像）。
/// 速度・画素の記述・データ構造の記録は最初のファイルのもの。各コマはそのつどファイルを開いて読む。
/// </summary>
public sealed class SequenceFrameSource : IFrameSource, IGrayscaleSamples
{
    private readonly IReadOnlyList<string> _files;
    private readonly DicomImageFile _first;

    private SequenceFrameSource(IReadOnlyList<string> files, DicomImageFile first)
    {
        _files = files;
        _first = first;
        // The rate is worked out once, from the first file's dataset only.
        Rate = FrameRate.Resolve(first.Dataset, true);
    }

    /// <summary>並べ終えたファイルの順に再生する源を作る。最初のファイルはここで開く。</summary>
    public static SequenceFrameSource FromOrderedFiles(IReadOnlyList<string> files) =>
        new(files, DicomImageFile.Open(files[0]));

    public int FrameCount => _files.Count;
    public FrameRate Rate { get; }
    public DataStructureSnapshot Snapshot => _first.Snapshot;
    public PixelDescription? Pixels => _first.Pixels;
    public GrayscaleWindow? WindowOverride { get; set; }

    public PixelFrame GetFrame(int index)
    {
        // The file is disposed on return, so nothing is cached and asking for the same index twice
        // reads the file twice.
        using var file = DicomImageFile.Open(_files[index]);
        file.WindowOverride = WindowOverride;
        return file.GetFrame(0);
    }

    public double[]? TryGetMonochromeValues(int index)
    {
        using var file = DicomImageFile.Open(_files[index]);
        return file.TryGetMonochromeValues(0);
    }

    /// <summary>
    /// Only the first file is held open. Per-frame files are already closed by their using
    /// statements.
    /// </summary>
    public void Dispose() => _first.Dispose();
}
