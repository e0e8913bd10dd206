/*
 * Result types for removing entries, which hold counts plus the affected file paths, and for an
 * import, whose ToString builds the user-facing message.
 */
namespace Cine.Core.Data;

/// <summary>削除した検査・シリーズ・画像の件数と、対象だったファイルのパス。</summary>
public sealed record RemovedEntries(
    int Studies, int Series, int Instances, IReadOnlyList<string> FilePaths);

/// <summary>
/// インポート操作の結果。
/// 「何件が新規で何件が更新か」を利用者の語で返すためのもの。
/// </summary>
public sealed class ImportSummary
{
    public int NewStudies { get; set; }
    public int NewSeries { get; set; }
    public int NewInstances { get; set; }
    /// <summary>既存の画像を差し替えた枚数。</summary>
    public int UpdatedInstances { get; set; }

    public override string ToString()
    {
        var msg = $"検査 {NewStudies} 件 / シリーズ {NewSeries} 件 / 画像 {NewInstances} 件を追加";
        // The update clause is appended only when instances were replaced, for example "…を追加、2
        // 件は既存を更新".
        if (UpdatedInstances > 0)
            msg += $"、{UpdatedInstances} 件は既存を更新";
        return msg;
    }
}
