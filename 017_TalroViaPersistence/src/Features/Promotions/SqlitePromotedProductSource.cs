/*
 * Lists products tied to promotions that are current from a given day, using one joined query.
 * Each row pairs a product uid with a Promotion built from the row. Rows of the same promotion
 * share one Promotion instance, built the first time its uid appears. Amounts are built in the
 * currency passed to the constructor.
 */
using TalroVia.Application.Features.Promotions;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Features.Promotions;

/// <summary>
/// The catalogue's side of the promotion seam. One statement, because the priority rule
/// is a join and not a reconciliation.
/// </summary>
[EditionFeature(Feature.Promotions)]
public sealed class SqlitePromotedProductSource : IPromotedProductSource
{
    /// <summary>
    /// This returns one row per promotion and product pair. The filter requires state 2, not
    /// archived, ends_day on or after ?1 and a link that is not removed. Days are compared as day
    /// numbers.
    /// </summary>
    private const string Sql =
        "SELECT pp.product_uid, p.uid, p.name, p.description, p.kind, p.scaled_percentage, p.amount_e4,\n" +
        "       p.starts_day, p.ends_day, p.state, p.stopped_day, p.device_conditions\n" +
        "FROM promotion p\n" +
        "JOIN promotion_product pp ON pp.promotion_uid = p.uid\n" +
        "WHERE p.state = 2 AND p.is_archived = 0 AND p.ends_day >= ?1 AND pp.is_removed = 0;";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Every amount read here takes this currency, since the row carries none.
    /// </summary>
    private readonly Currency currency;

    public SqlitePromotedProductSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public IReadOnlyList<PromotedProduct> ReadActive(DateOnly fromDay) => writer.Read(connection =>
    {
        var rows = new List<PromotedProduct>();
        // One Promotion instance per promotion, not per pair: instance identity is what
        // the resolver keys its dictionary on.
        var byUid = new Dictionary<Guid, Promotion>();

        var statement = SqliteCall.PrepareForRead(connection.Handle, Sql);
        try
        {
            // ?1 gets the DayNumber of fromDay, matching how ends_day is stored.
            raw.sqlite3_bind_int(statement, 1, fromDay.DayNumber);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));
                // A uid seen before reuses its instance, so the rest of that row's promotion
                // columns are not read again.
                if (!byUid.TryGetValue(uid, out var promotion))
                {
                    promotion = Read(statement, uid);
                    byUid[uid] = promotion;
                }

                // Column 0 is the product uid from the join table; column 1, read above, is the
                // promotion uid.
                rows.Add(new PromotedProduct(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), promotion));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return rows;
    });

    /// <summary>
    /// Builds a Promotion from columns 2 to 11 of the current row; the caller reads columns 0 and
    /// 1.
    /// </summary>
    private Promotion Read(sqlite3_stmt statement, Guid uid)
    {
        var kind = (PromotionKind)raw.sqlite3_column_int(statement, 4);
        var name = raw.sqlite3_column_text(statement, 2).utf8_to_string();
        var description = raw.sqlite3_column_text(statement, 3).utf8_to_string();
        // The percentage column is read only for Percentage and stays 0 otherwise; the amount
        // is read only for Amount and stays null otherwise.
        var percentage = kind == PromotionKind.Percentage ? raw.sqlite3_column_int64(statement, 5) : 0;
        var amount = kind == PromotionKind.Amount
            ? Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), currency)
            : (Money?)null;
        // Days are stored as integers, read as int64 and cast to int before conversion.
        var starts = DateOnly.FromDayNumber((int)raw.sqlite3_column_int64(statement, 7));
        var ends = DateOnly.FromDayNumber((int)raw.sqlite3_column_int64(statement, 8));
        var state = (PromotionState)raw.sqlite3_column_int(statement, 9);
        // A NULL stopped_day gives a null stop date.
        var stopped = raw.sqlite3_column_type(statement, 10) == raw.SQLITE_NULL
            ? (DateOnly?)null
            : DateOnly.FromDayNumber((int)raw.sqlite3_column_int64(statement, 10));
        // The column value is passed on unchanged as an int.
        var deviceConditions = raw.sqlite3_column_int(statement, 11);

        return new Promotion(uid, name, description, kind, percentage, amount,
            starts, ends, state, stopped, deviceConditions);
    }
}
