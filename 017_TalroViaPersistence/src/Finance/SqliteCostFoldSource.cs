using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Reads the stock fold's input from SQLite: the replayed ledger rows up to one business day and the
/// unit configuration of each product they touch.
///
/// <para>Rows are ordered by the first oplog entry of their source (the hybrid logical clock), falling
/// back to the row's own time and device when the source has no oplog entry.</para>
/// </summary>
public static class SqliteCostFoldSource
{
    /// <summary>
    /// The source type of a sale's rows in the financial ledger.
    /// </summary>
    internal const int SaleSourceType = 2;

    /// <summary>
    /// The cost-of-goods account.
    /// </summary>
    internal const int CostOfGoodsSold = 5100;

    /// <summary>
    /// The source type of a purchase receipt. Reason-4 rows from any other source are never matched to
    /// the oplog and so count as uninstrumented.
    /// </summary>
    private const int PurchaseReceiptSourceType = 4;

    // A row is already costed when the financial ledger holds a cost-of-goods row of a sale for its
    // source. The check is a correlated EXISTS rather than a join, so several money rows sharing one
    // source uid never multiply or drop stock rows.
    private const string MovementsSql = """
        SELECT m.uid, m.product_uid, m.location_uid, m.source_uid,
               m.qty_delta_e6, m.cost_effect_e4, m.business_day, m.reason, m.corrects_uid,
               CASE WHEN EXISTS (
                        SELECT 1 FROM financial_ledger AS f
                        WHERE f.source_uid = m.source_uid
                          AND f.account_code = ?2
                          AND f.source_type = ?3)
                    THEN 1 ELSE 0 END AS already_costed,
               CASE WHEN o.entity_uid IS NULL THEN 1 ELSE 0 END AS uninstrumented,
               m.source_type, m.cost_basis
        FROM stock_ledger AS m
        LEFT JOIN (
            SELECT entity_uid, hlc_micros, hlc_counter, device_ordinal, install_epoch, seq
            FROM (
                SELECT entity_uid, hlc_micros, hlc_counter, device_ordinal, install_epoch, seq,
                       row_number() OVER (
                           PARTITION BY entity_uid
                           ORDER BY hlc_micros, hlc_counter, device_ordinal, install_epoch, seq)
                       AS ordinal
                FROM oplog)
            WHERE ordinal = 1) AS o
          ON o.entity_uid = m.source_uid
         AND NOT (m.reason = 4 AND m.source_type <> ?4)
        WHERE m.business_day <= ?1
        ORDER BY coalesce(o.hlc_micros, m.occurred_at_utc),
                 coalesce(o.hlc_counter, 0),
                 coalesce(o.device_ordinal, m.device_ordinal),
                 coalesce(o.install_epoch, 0),
                 coalesce(o.seq, 0),
                 m.uid;
        """;

    // The product's BASE identity: its sale unit's base_code, plus that base unit's decimal places,
    // the product's cost price and the sale unit's factor to base. With no match - no sale unit row,
    // or a sale unit whose base_code names no unit row - the product's own code stands as its base
    // with no decimals at factor 1.
    private const string BaseUnitsSql = """
        SELECT p.uid,
               coalesce((SELECT b.code FROM unit AS u
                         JOIN unit AS b ON b.code = u.base_code
                         WHERE u.code = p.unit_code LIMIT 1), p.unit_code),
               coalesce((SELECT b.decimal_places FROM unit AS u
                         JOIN unit AS b ON b.code = u.base_code
                         WHERE u.code = p.unit_code LIMIT 1), 0),
               p.cost_price_e4,
               coalesce((SELECT u.factor_to_base FROM unit AS u
                         JOIN unit AS b ON b.code = u.base_code
                         WHERE u.code = p.unit_code LIMIT 1), 1)
        FROM product AS p;
        """;

    /// <summary>
    /// Produces every movement up to and including the business day, in sync-clock order, keeping
    /// only rows whose product has a unit configuration. Rows of earlier days stay in the list
    /// because the fold replays the whole history, and the day bound is inclusive.
    /// </summary>
    public static CostFoldInput Read(
        DatastoreConnection connection,
        int businessDay,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Reads the product units first so each movement can be placed on its base unit as it is
        // read. A factor at or below 1 is clamped to 1, so the later division never divides by
        // zero or flips a sign.
        var bases = CatalogRead.Many(connection, BaseUnitsSql, _ => { }, statement => (
            uid: ReadUid(statement, 0),
            baseCode: raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
            baseDecimals: raw.sqlite3_column_int(statement, 2),
            historicalUnitCost: raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                ? (long?)null
                : raw.sqlite3_column_int64(statement, 3),
            baseUnitsPerSaleUnit: Math.Max(1L, raw.sqlite3_column_int64(statement, 4))));

        // The base unit and the cost per base unit of every product, by uid.
        var unitsByProduct = new Dictionary<Guid, (Unit Base, Money? UnitCostOnBase)>();
        foreach (var (uid, baseCode, baseDecimals, historicalUnitCost, baseUnitsPerSaleUnit) in bases)
            unitsByProduct[uid] = (
                Unit.CreateBase(baseCode, baseDecimals),
                // The cost price is per sale unit; spread over the sale unit's factor it becomes a
                // cost per base unit. At factor 1 it is the cost unchanged.
                historicalUnitCost is { } cost
                    ? baseUnitsPerSaleUnit > 1
                        ? Money.FromScaledUnits(cost, currency).Divide(baseUnitsPerSaleUnit, RoundingMode.HalfEven)
                        : Money.FromScaledUnits(cost, currency)
                    : null);

        // The four parameters bind by number: ?1 is the day bound, ?2 and ?3 pick the sale
        // cost-of-goods rows for the already-costed test, and ?4 keeps reason-4 rows of any source
        // other than a purchase receipt away from the oplog.
        var rows = CatalogRead.Many(
            connection,
            MovementsSql,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, businessDay);
                raw.sqlite3_bind_int(statement, 2, CostOfGoodsSold);
                raw.sqlite3_bind_int(statement, 3, SaleSourceType);
                raw.sqlite3_bind_int(statement, 4, PurchaseReceiptSourceType);
            },
            ReadRaw);

        var movements = new List<FoldMovement>();
        var uninstrumented = 0;
        var notReplayedOnDay = 0;

        foreach (var row in rows)
        {
            // The stored integer is cast without a range check. An unknown value reaches
            // IsReplayed, which throws, so a reason added without a fold rule stops the read
            // rather than vanishing.
            var reason = (MovementReason)row.Reason;

            if (!CostFoldReasons.IsReplayed(reason))
            {
                // Only skipped rows of the requested day are counted. Earlier days' skipped rows
                // are dropped without being counted.
                if (row.BusinessDay == businessDay)
                    notReplayedOnDay++;
                continue;
            }

            // A product with no unit configuration is held out: there is no unit to put its quantity on.
            if (!unitsByProduct.TryGetValue(row.Product, out var amounts))
                continue;

            // An uninstrumented row is still folded, ordered by its own time and device. The count
            // only reports how many such rows there were.
            if (row.Uninstrumented)
                uninstrumented++;

            // The quantity and the unit cost are both expressed on the base unit. For example, a
            // cost price of 1200.0000 on a sale unit of 12 base units becomes 100.0000 per base
            // unit.
            movements.Add(new FoldMovement(
                row.Uid,
                row.Product,
                row.Location,
                row.Source,
                amounts.Base,
                Quantity.FromScaledUnits(row.QuantityDelta, amounts.Base),
                Money.FromScaledUnits(row.CostEffect, currency),
                row.BusinessDay,
                amounts.UnitCostOnBase,
                row.CorrectsUid,
                // A purchase reversal shares its reason with a shrinkage adjustment; the source type
                // separates them.
                CostFoldReasons.Posts(reason)
                    && !row.AlreadyCosted
                    && !CostFoldReasons.IsPurchaseSideReversal(reason, row.SourceType),
                (CostBasis)row.Basis));
        }

        // If there are no rows, this returns an empty list and zero counts.
        return new CostFoldInput(movements, uninstrumented, notReplayedOnDay);
    }

    private static Guid ReadUid(sqlite3_stmt statement, int index) =>
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    private static RawMovement ReadRaw(sqlite3_stmt statement) => new RawMovement(
        ReadUid(statement, 0),
        ReadUid(statement, 1),
        ReadUid(statement, 2),
        ReadUid(statement, 3),
        raw.sqlite3_column_int64(statement, 4),
        raw.sqlite3_column_int64(statement, 5),
        raw.sqlite3_column_int(statement, 6),
        raw.sqlite3_column_int(statement, 7),
        raw.sqlite3_column_type(statement, 8) == raw.SQLITE_NULL
            ? null
            : ReadUid(statement, 8),
        raw.sqlite3_column_int(statement, 9) == 1,
        raw.sqlite3_column_int(statement, 10) == 1,
        raw.sqlite3_column_int(statement, 11),
        raw.sqlite3_column_int(statement, 12));

    private readonly record struct RawMovement(
        Guid Uid,
        Guid Product,
        Guid Location,
        Guid Source,
        long QuantityDelta,
        long CostEffect,
        int BusinessDay,
        int Reason,
        Guid? CorrectsUid,
        bool AlreadyCosted,
        bool Uninstrumented,
        int SourceType,
        // The persisted cost basis of the ledger row.
        int Basis);
}
