using TalroVia.Application.Sales;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The <c>unit_facts_json</c> the intake wrote on a sale's lines, read back so a return
/// acts on what that sale carried rather than on today's knowledge of the product.
///
/// A line with no snapshot is simply absent from the map. A sale recorded before the
/// snapshot existed has none, and that is an answer, not a failure: the reader decides it
/// explicitly instead of inventing attributes the sale never held.
/// </summary>
public sealed class SqliteSaleUnitFactsReader : ISaleUnitFactsReader
{
    private readonly DatastoreWriter writer;

    public SqliteSaleUnitFactsReader(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
    }

    public IReadOnlyDictionary<int, UnitFactsCopy> ForSale(Guid saleUid)
    {
        return writer.Read(connection =>
        {
            var found = new Dictionary<int, UnitFactsCopy>();

            // Only lines with a snapshot are fetched, so a sale with none yields an empty map.
            foreach (var (line, json) in CatalogRead.Many(
                connection,
                "SELECT line_no, unit_facts_json\n" +
                "FROM sale_line\n" +
                "WHERE sale_uid = ?1 AND unit_facts_json IS NOT NULL\n" +
                "ORDER BY line_no;",
                statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
                statement => (line: raw.sqlite3_column_int(statement, 0), json: raw.sqlite3_column_text(statement, 1).utf8_to_string()!)))
            {
                var facts = UnitFactsCopyJson.Read(json);
                // An empty snapshot is treated like a missing one and left out, so callers see one
                // absent case, not two.
                if (!facts.IsEmpty)
                {
                    // line_no is stored starting at 1, so stored line 1 becomes key 0.
                    found[line - 1] = facts; // zero-based, like every other line read
                }
            }

            return found;
        });
    }
}
