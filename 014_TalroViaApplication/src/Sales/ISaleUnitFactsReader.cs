using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>
/// Reads a committed sale's per-line product-unit FACTS for the sale drill-in, which carries them through its own <see cref="ISaleHistoryStore.Detail"/>.
/// <para>
/// The answer keeps one entry PER LINE that recorded any unit fact — a line whose product carried none is ABSENT, not reported empty.
/// </para>
/// </summary>
public interface ISaleUnitFactsReader
{
    /// <param name="saleUid">The committed sale whose unit rows to read.</param>
    /// <returns>One entry per UNIT-ISSUED LINE number the sale recorded.</returns>
    IReadOnlyDictionary<int, UnitFactsCopy> ForSale(Guid saleUid);
}
