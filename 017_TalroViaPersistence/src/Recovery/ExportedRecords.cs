namespace TalroVia.Persistence.Recovery;

/// <summary>
/// What <see cref="CorruptionHandler.ExportReadableRecords"/> managed to salvage, and what it
/// could not.
/// </summary>
/// <param name="Path">The readable plain-SQL copy that was written.</param>
/// <param name="ExportedTables">Tables whose rows are in that copy.</param>
/// <param name="UnreadableTables">Tables that could not be read at all.</param>
/// <param name="RowCount">Rows written across <paramref name="ExportedTables"/>.</param>
/// <remarks>
/// The caller is shown <em>how much</em> the export got and what it did not, rather than
/// being handed a file and left to wonder whether it is the whole ledger.
/// </remarks>
public sealed record ExportedRecords(
    string Path,
    IReadOnlyList<string> ExportedTables,
    IReadOnlyList<string> UnreadableTables,
    long RowCount)
{
    /// <summary>Whether every table in the source was readable, i.e. this file is a full export.</summary>
    public bool Complete => UnreadableTables.Count == 0;
}
