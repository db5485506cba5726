using TalroVia.Application.Sales;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads back what a sale promised, so a return can restate the same promise.
///
/// The promise is the coverage the sale carried and how long it ran, not the product's
/// <em>current</em> warranty.
/// </summary>
public sealed class SqliteSaleWarrantyReader : ISaleWarrantyReader
{
    private readonly DatastoreWriter writer;

    public SqliteSaleWarrantyReader(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
    }

    private static readonly string Sql =
        "SELECT sale_line.line_no, sale_line.warranty_json, sale_line.warranty_months, " +
        SaleLineInstallation.Columns + "\n" +
        "FROM sale_line\n" +
        "WHERE sale_line.sale_uid = ?1\n" +
        "ORDER BY sale_line.line_no;";

    public IReadOnlyDictionary<int, SoldWarranty> ForSale(Guid saleUid)
    {
        return writer.Read(connection =>
        {
            var found = new Dictionary<int, SoldWarranty>();

            foreach (var (line, warranty) in CatalogRead.Many(
                connection,
                Sql,
                statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
                statement =>
                {
                    // Columns 1, 2 and 3 are warranty_json, warranty_months and the installation
                    // columns after them. The index arguments must follow the SELECT order.
                    var warranty = SaleLineInstallation.Read(statement, 1, 2, 3, out _);
                    return (line: raw.sqlite3_column_int(statement, 0), warranty);
                }))
            {
                // Lines whose warranty covers nothing are left out, so an absent key means no
                // promise on that line.
                if (warranty.Covers.Count > 0)
                {
                    // Zero-based, like every other line the app reads back.
                    found[line - 1] = warranty;
                }
            }

            return found;
        });
    }
}
