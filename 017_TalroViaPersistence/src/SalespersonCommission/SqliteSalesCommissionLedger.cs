/*
 * Reads one staff member's commission entries from the sales_commission_entry table, either for an
 * inclusive day range or for every day up to a given day. Both queries run through the writer's
 * Read callback, share the same column list and row mapper, and bind the staff uid and day numbers
 * as parameters. Rows come back ordered by business day, then occurrence time, then uid. Money
 * columns are stored as scaled integers and rebuilt in the single currency given at construction.
 */
using TalroVia.Application.SalespersonCommission;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales.SalespersonCommission;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed class SqliteSalesCommissionLedger : ISalesCommissionLedger
{
    /// <summary>
    /// Column order here fixes the ordinals that Read uses, so any change to this list must be
    /// matched there.
    /// </summary>
    private const string Select =
        """
        SELECT uid, staff_uid, kind, sale_uid, source_uid, business_day, base_e4, rate_bp, amount_e4, rounding_e4, occurred_at_utc
          FROM sales_commission_entry
        """;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Applied to every money column read back, because stored rows carry no currency of their own.
    /// </summary>
    private readonly Currency currency;

    public SqliteSalesCommissionLedger(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// An inverted range returns an empty list without touching the database. Both bounds are
    /// inclusive, so when fromDay equals toDay only that one day is returned.
    /// </summary>
    public IReadOnlyList<SalesCommissionEntry> Entries(
        Guid staffUid, DateOnly fromDay, DateOnly toDay) =>
        toDay < fromDay
            ? []
            : writer.Read(connection => CatalogRead.Many(
                connection,
                Select + " WHERE staff_uid = ?1 AND business_day >= ?2 AND business_day <= ?3 ORDER BY business_day, occurred_at_utc, uid;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, staffUid);
                    // Days are stored as DateOnly.DayNumber integers, so the day filter is a plain
                    // integer comparison.
                    raw.sqlite3_bind_int(statement, 2, fromDay.DayNumber);
                    raw.sqlite3_bind_int(statement, 3, toDay.DayNumber);
                }, Read));

    public IReadOnlyList<SalesCommissionEntry> EntriesUpTo(Guid staffUid, DateOnly toDay) =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            Select + " WHERE staff_uid = ?1 AND business_day <= ?2 ORDER BY business_day, occurred_at_utc, uid;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                raw.sqlite3_bind_int(statement, 2, toDay.DayNumber);
            }, Read));

    /// <summary>
    /// The e4 columns become Money through FromScaledUnits, while rate_bp is passed on as a raw
    /// integer.
    /// </summary>
    private SalesCommissionEntry Read(SQLitePCL.sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
        (CommissionEntryKind)raw.sqlite3_column_int(statement, 2),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 4)),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 5)),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), currency),
        raw.sqlite3_column_int(statement, 7),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), currency),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 9), currency),
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 10)));
}
