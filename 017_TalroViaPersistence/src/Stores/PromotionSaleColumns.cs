using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

// The sale line's promotion columns are added together. Older datastores lack
// them, so callers gate on Present() rather than inventing defaults that could
// look like a sale.
[EditionFeature(Feature.Discounts)]
internal static class PromotionSaleColumns
{
    /// <summary>
    /// Both columns must exist. A datastore with only one of them counts as lacking them.
    /// </summary>
    internal static bool Present(DatastoreConnection connection)
        => CatalogRead.Count(connection,
            "SELECT count(*) FROM pragma_table_info('sale_line') WHERE name IN ('promotion_uid', 'promotion_discount_e4');",
            _ => { }) == 2;

    /// <summary>
    /// Without the columns no sale can reference the promotion, so this returns false without
    /// querying sale_line.
    /// </summary>
    internal static bool AnySale(DatastoreConnection connection, Guid promotionUid)
        => Present(connection) && CatalogRead.Count(connection,
            "SELECT EXISTS (SELECT 1 FROM sale_line WHERE promotion_uid = ?1);",
            statement => SecurityRowStamp.BindUid(statement, 1, promotionUid)) > 0;
}
