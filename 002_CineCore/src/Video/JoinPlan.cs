namespace Cine.Core.Video;

/// <summary>
/// つなげて出す素材の計画。出力のfps、各区間のコマ（始点と終点）、
/// 各部分のコマ数と元fpsを持つ。
/// </summary>
public sealed record JoinPlan(
    double Fps,
    IReadOnlyList<(int start, int end)> Frames,
    IReadOnlyList<int> PartFrameCounts,
    IReadOnlyList<double> PartFps);
