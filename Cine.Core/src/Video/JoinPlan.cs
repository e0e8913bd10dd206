namespace Cine.Core.Video;

/// <summary>
/// つなげて出す素材の計画。出力のfps、出力の各コマ（どの入力の何コマ目か）、
/// 各部分のコマ数と元fpsを持つ。
/// </summary>
public sealed record JoinPlan(
    double Fps,
    IReadOnlyList<(int Part, int Frame)> Frames,
    IReadOnlyList<int> PartFrameCounts,
    IReadOnlyList<double> PartFps);
