namespace Cine.Core.Generic;

/// <summary>
/// 非 DICOM のメディア実体から取得したメタデータ (解析は <see cref="MediaHeaderProbe"/>)。
///
/// Kind は取得に成功した瞬間に確定する。
/// ここに置く値はすべて `files` 行に載り、送信メタデータにも流れるので、PHI・匿名化境界に効く:
/// <b>値は非 DICOM 由来として記録し、呼び出し側が
/// DICOM に入れてはならない</b>。
/// </summary>
/// <param name="Kind">判定済みの種別 (<see cref="GenericKind.Image"/> または <see cref="GenericKind.Video"/>)。</param>
/// <param name="Width">映像の幅 (pixel)。取れなければ 0。</param>
/// <param name="Height">映像の高さ (pixel)。取れなければ 0。</param>
/// <param name="FrameCount">映像のフレーム数。取れなければ / 未解析なら 0 (0 = 未解析・不可)。</param>
/// <param name="DurationMs">映像の再生時間 (ms)。<see cref="FrameCount"/> が不可のとき 0。</param>
/// <param name="Codec">codec 識別子 (例: "avc1", "H264", "JPEG")。取れなければ null。</param>
public sealed record MediaInfo(
    GenericKind Kind,
    int Width,
    int Height,
    int FrameCount,
    double DurationMs,
    string? Codec)
{
    /// <summary>1 フレームの長さ (ms)。<see cref="FrameCount"/> が不可なら null。</summary>
    public double? FrameTimeMs => FrameCount > 0 && DurationMs > 0 ? DurationMs / FrameCount : null;
}
