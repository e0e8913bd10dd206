/*
 * Result of preparing an import: the records, skip and copy counts, the folder made, or
 * cancellation with leftover cleanup.
 */
using Cine.Core.Data;

namespace Cine.App.Import;

public sealed class GenericPrepared
{
    public required List<GenericImportItem> Items { get; init; }
    public int AlreadyRegistered { get; init; }
    public int CopiedFiles { get; init; }
    public string? CreatedFolder { get; init; }
    public bool Cancelled { get; init; }
    public DeleteResult? LeftoverResult { get; init; }
}
