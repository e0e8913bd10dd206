using Cine.Core.Diagnostics;

namespace Cine.App.Views;

/// <summary>
/// 変換の失敗。
///
/// <para>
/// 見出しと、起きた例外と、そのときのデータ構造（<see cref="Cine.Core.Diagnostics.DataStructureSnapshot"/>）を持つ。
/// </para>
/// </summary>
public sealed record ConvertFailure(string Title, Exception Error, DataStructureSnapshot Data)
{
    /// <summary>この失敗を、見出しと理由の一文にする。元のファイルが無いときは、そう書く。</summary>
    public string Describe()
        => Cine.Core.Dicom.SourceFileErrors.IsMissingFile(Error)
            ? $"{Title}: {Cine.App.Localization.Loc.S("Convert_SourceMissing")}"
            : $"{Title}: {Error.Message}";
}
