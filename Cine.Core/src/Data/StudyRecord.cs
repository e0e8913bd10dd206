/*
 * One study for the list, with its series and the labels of the media it came from. The generic
 * and merged flags are derived from those two lists.
 */
namespace Cine.Core.Data;

/// <summary>一覧に出す検査 1 件。</summary>
public sealed class StudyRecord
{
    public required string StudyUid { get; init; }
    public string? PatientId { get; init; }
    public string? PatientName { get; init; }
    public string? PatientBirthDate { get; init; }
    public string? PatientSex { get; init; }
    public string? StudyDate { get; init; }
    public string? StudyTime { get; init; }
    public string? StudyDescription { get; init; }
    public string? AccessionNumber { get; init; }
    public string? Modality { get; init; }
    public string? BodyPart { get; init; }
    public string? ImportedAt { get; init; }

    /// <summary>汎用の取り込み（動画・画像）を含む検査か。</summary>
    public bool IsGeneric => Series.Any(s => s.InputKind != null);

    /// <summary>複数のメディアから集めた検査か。</summary>
    public bool IsMerged => SourceLabels.Count >= 2;

    /// <summary>
    /// For example, three source labels give "3メディアを統合"; with fewer than two labels the badge is
    /// null.
    /// </summary>
    public string? MergeBadge => IsMerged ? $"{SourceLabels.Count}メディアを統合" : null;

    public List<SeriesRecord> Series { get; } = new();

    public List<string> SourceLabels { get; } = new();
}
