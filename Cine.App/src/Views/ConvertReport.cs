/*
 * Collects what a conversion run returns to its caller: the failures, the paths written, the
 * number written, the number of still images, and whether the run was stopped.
 */
namespace Cine.App.Views;

/// <summary>
/// 変換の報告。
///
/// <para>
/// 失敗したものと、書き出したファイルと、その数をまとめて呼び出し側に返す。
/// </para>
/// </summary>
public sealed class ConvertReport
{
    public List<ConvertFailure> Failures { get; init; } = [];

    /// <summary>書き出したファイル。</summary>
    public List<string> Outputs { get; init; } = [];

    /// <summary>書き出した数。</summary>
    public int Written { get; init; }

    /// <summary>静止画だった数。</summary>
    public int StillFiles { get; init; }

    /// <summary>途中で止められた。</summary>
    public bool Cancelled { get; init; }
}
