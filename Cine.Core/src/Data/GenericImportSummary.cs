/*
 * Carries a generic import's study UID, when set, and its video, image-folder and image counts.
 */
namespace Cine.Core.Data;

/// <summary>
/// 汎用素材の取り込み結果（動画・画像フォルダ・画像の件数）。
/// </summary>
public sealed class GenericImportSummary
{
    public string? StudyUid { get; init; }
    public int Videos { get; init; }
    public int ImageFolders { get; init; }
    public int Images { get; init; }
}
