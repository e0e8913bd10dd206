namespace Cine.App.Import;

/// <summary>
/// 取り込む作業の進み状態（場面、済んだ数、全体の数）。
/// </summary>
public sealed record class ImportProgress(ImportPhase Phase, int Done, int Total, string? Detail = null);
