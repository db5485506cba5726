using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// A write's stock ledger as built on its connection: the rows that record the movements
/// and move the positions, the ledger entries they record, and for each entry the index
/// of the movement request it came from.
/// </summary>
public sealed record StockMovementRows(
    IReadOnlyList<FinalisationRow> Rows,
    IReadOnlyList<StockLedgerEntry> Entries,
    IReadOnlyList<int> RequestIndexes);
