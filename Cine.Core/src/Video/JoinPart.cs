namespace Cine.Core.Video;

/// <summary>つなぐ書き出しに渡す 1 本分（シリーズの解読結果と、その表示設定の覆い・切り抜き）。</summary>
/// <param name="Source">解読済みのシリーズ。</param>
/// <param name="StartFrame">そのシリーズのどのコマから（0 始まり）。</param>
/// <param name="EndFrame">どのコマまで（0 始まり、含む）。<c>null</c> はそのシリーズの終わりまで。</param>
/// <param name="Masks">表示設定（画面にかけている黒い覆いと切り抜き）。<c>null</c> はかけない。</param>
public sealed record JoinPart(IFrameSource Source, int StartFrame, int? EndFrame, Imaging.MaskSet? Masks);
