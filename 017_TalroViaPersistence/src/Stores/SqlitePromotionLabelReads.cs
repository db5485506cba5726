/*
 * Builds label data for one promotion in two queries inside a single writer.Read callback. First
 * it loads the promotion's terms and converts them into a line promotion in the configured
 * currency. It then lists the uids of linked products that may carry the label. If the promotion
 * is filtered out or its terms cannot be converted, the method returns null before the product
 * query runs.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;

using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Resolves a promotion's terms for ticket labels, SQLite-backed. Archived or cancelled
/// promotions return null; an invalid kind or terms likewise, so an inapplicable promotion simply
/// does not surface on labels.
/// </summary>
[EditionFeature(Feature.Promotions)]
public sealed class SqlitePromotionLabelReads : IPromotionLabelReads
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used to turn AmountE4 into Money when an amount promotion is converted.
    /// </summary>
    private readonly Core.Monetary.Currency currency;

    public SqlitePromotionLabelReads(DatastoreWriter writer, Core.Monetary.Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public LabelPromotionSource? Read(Guid promotionUid) => writer.Read(connection =>
    {
        // NULL percentage or amount columns become 0, which then fails the positive-value checks
        // in ToLine.
        const string termsSql = "SELECT uid, name, kind, scaled_percentage, amount_e4, ends_day, device_conditions\n"
            + "FROM promotion\n"
            + "WHERE uid = ?1 AND is_archived = 0 AND state <> 3;";

        var terms = CatalogRead.One(connection, termsSql,
            statement => SecurityRowStamp.BindUid(statement, 1, promotionUid),
            statement => new PromotionTerms(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                SqliteBusinessProfileStore.Text(statement, 0 + 1),
                raw.sqlite3_column_int(statement, 2),
                raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL ? 0L : raw.sqlite3_column_int64(statement, 3),
                raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL ? 0L : raw.sqlite3_column_int64(statement, 4),
                raw.sqlite3_column_int(statement, 5),
                raw.sqlite3_column_int(statement, 6)));
        // Null terms (no matching row) and terms that ToLine rejects both end the read with null.
        if (terms?.ToLine(currency) is not { } line)
        {
            return null;
        }

        // A product qualifies only if its link is not removed, it has state 1 and a type other
        // than 3, and no product has it as parent_uid. Results are sorted by name, ignoring case.
        const string linkedSql = "SELECT p.uid FROM promotion_product pp\n"
            + "JOIN product p ON p.uid = pp.product_uid\n"
            + "WHERE pp.promotion_uid = ?1 AND pp.is_removed = 0\n"
            + "  AND p.state = 1 AND p.type <> 3\n"
            + "  AND NOT EXISTS (SELECT 1 FROM product v WHERE v.parent_uid = p.uid)\n"
            + "ORDER BY p.name COLLATE NOCASE;";

        var linked = CatalogRead.Many(connection, linkedSql,
            statement => SecurityRowStamp.BindUid(statement, 1, promotionUid),
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));

        return new LabelPromotionSource(line, linked, terms.DeviceConditions);
    });

    /// <summary>
    /// Constructor parameters follow the column order of the terms query.
    /// </summary>
    private sealed record PromotionTerms(Guid Uid, string Name, int Kind, long ScaledPercentage, long AmountE4, int EndsDay, int DeviceConditions)
    {
        public LinePromotion? ToLine(Core.Monetary.Currency amountCurrency)
        {
            // FromDayNumber counts days from 0001-01-01 and throws ArgumentOutOfRangeException for
            // an out-of-range number.
            var endsOn = DateOnly.FromDayNumber(EndsDay);
            // A percentage is accepted only from 1 to 1,000,000 inclusive, and an amount only when
            // positive. Any other kind or value gives null, so a Percentage row with
            // ScaledPercentage 0 returns null.
            return (PromotionKind)Kind switch
            {
                PromotionKind.Percentage when ScaledPercentage > 0 && ScaledPercentage <= 1_000_000
                    => LinePromotion.OfPercentage(Uid, Name, ScaledPercentage, endsOn),
                PromotionKind.Amount when AmountE4 > 0
                    => LinePromotion.OfAmount(Uid, Name, Core.Monetary.Money.FromScaledUnits(AmountE4, amountCurrency), endsOn),
                _ => null,
            };
        }
    }
}
