namespace Cine.App.Import;

/// <summary>取り込みのいまの場面。</summary>
public enum ImportPhase
{
    /// <summary>DICOM を探している（Done = 見つけた DICOM、Total = 見たファイル）。</summary>
    Scanning,
    /// <summary>作業場所へ写している。</summary>
    Copying,
    /// <summary>動画・画像の中身を照合している。</summary>
    Fingerprinting,
    /// <summary>一覧へ登録している。</summary>
    Registering,
}
