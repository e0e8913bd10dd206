/*
 * One series row for the list, whose derived flags decide what may be done with it. A supported
 * series can be selected. It can be made into a video, and so converted, only if it is also
 * multi-frame or a sequence of images.
 */
namespace Cine.Core.Data;

/// <summary>一覧に出すシリーズ 1 件。</summary>
public sealed class SeriesRecord
{
    public required string SeriesUid { get; init; }
    public required string StudyUid { get; init; }
    public int? SeriesNumber { get; init; }
    public string? SeriesDescription { get; init; }
    public string? Modality { get; init; }
    public string? BodyPart { get; init; }
    public int FrameCount { get; init; }
    public int InstanceCount { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    public string? Photometric { get; init; }
    public string? TransferSyntax { get; init; }
    public double? FrameTimeMs { get; init; }
    public string? DeviceKey { get; init; }
    public string? DeviceName { get; init; }
    public required string FilePath { get; init; }
    public bool IsMultiFrame { get; init; }
    public bool IsSequence { get; init; }
    public string? UnsupportedNote { get; init; }
    public string? InputKind { get; init; }
    public string? NameDate { get; init; }
    public double? DurationMs { get; init; }
    public string? OriginalName { get; init; }
    public string? OriginalFolder { get; init; }

    public bool CanConvert => CanMakeVideo;

    public bool CanSelect => IsSupported;

    public bool CanMakeVideo => IsSupported && (IsMultiFrame || IsSequence);

    /// <summary>
    /// A multi-frame series shows its frame count; otherwise the instance count is shown. For
    /// example, a sequence of 30 instances shows "30 枚 → 動画化可".
    /// </summary>
    public string DisplayCount =>
        IsMultiFrame ? $"{FrameCount} フレーム"
        : IsSequence ? $"{InstanceCount} 枚 → 動画化可"
        : $"{InstanceCount} 枚";

    /// <summary>
    /// Defaults to true, so a record counts as supported unless set otherwise. CanSelect and
    /// CanMakeVideo both depend on it.
    /// </summary>
    public bool IsSupported { get; init; } = true;
}
