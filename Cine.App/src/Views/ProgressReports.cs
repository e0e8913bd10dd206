using Cine.App.ViewModels;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.App.Views;

/// <summary>What conversion was asked to do: the inputs and nothing mutable.</summary>
public sealed record SideBySideRequest(
    int LeftJobIndex,
    int RightJobIndex,
    SideInput Left,
    SideInput Right,
    SideBySideStep Step,
    SideBySideEnd End);

/// <summary>
/// One job's input, including its frame ranges, masks and grayscale window.
/// </summary>
public sealed record ConvertJob(
    string SeriesUid,
    string Title,
    bool IsMultiFrame,
    string FilePath,
    IReadOnlyList<string> Files,
    string PatientId,
    string StudyDate,
    int? SeriesNumber,
    MaskSet Masks,
    int FrameCount,
    GrayscaleWindow? Grayscale = null,
    string? InputKind = null,
    FrameRange? Range = null,
    FrameRange? ReviewedRange = null,
    int Columns = 0,
    int Rows = 0,
    ElapsedTimeline? Timeline = null,
    string? OriginalName = null,
    string? StudyUid = null,
    IReadOnlyList<double?>? SliceLocations = null)
{
    /// <summary>
    /// Only a non-multi-frame, non-video input with fewer than two files counts; an empty Files
    /// list also qualifies, and a null InputKind is treated as not video.
    /// </summary>
    public bool IsSingleImage => !IsMultiFrame && InputKind != "video" && Files.Count < 2;
}

public sealed record ConvertProgress(int Index, int Total, string Title, double FrameRatio);

/// <summary>
/// An <see cref="IProgress{T}"/> that calls back on the calling thread instead
/// of posting. <see cref="Progress{T}"/> captures the synchronization context at
/// construction and posts every report to it.
/// </summary>
internal sealed class DirectProgress<T> : IProgress<T>
{
    private readonly Action<T> handler;

    public DirectProgress(Action<T> handler) => this.handler = handler;

    /// <summary>
    /// The handler runs synchronously on whichever thread calls Report, so a handler that touches
    /// WPF controls must marshal to the dispatcher itself.
    /// </summary>
    public void Report(T value) => handler(value);
}
