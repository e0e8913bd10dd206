namespace Cine.Core.Generic;

/// <summary>汎用の入力の種別を見分ける。</summary>
public static class GenericFileInspector
{
    /// <summary>
    /// The Kind that the video frame sources return; image series return "image".
    /// </summary>
    public const string KindVideo = "video";
}
