/*
 * Builds sales_commission_entry rows, all through Row and one shared insert, for four movements of
 * commission: a sale's earn row, a return's deduction against the sale the goods came from, a
 * void's take-back of what the sale still holds, and the undoing of a return's deduction. The
 * return and void paths read the sale's rounding mode and precision, fold each salesperson's
 * existing entries on the sale through Holders, and hand both to CommissionCalculator. The undo
 * path negates the return's own rows instead. Reversal rows carry negated base, amount and
 * rounding.
 */
using SQLitePCL;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Sales.SalespersonCommission;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.SalespersonCommission;

/// <summary>
/// The <c>sales_commission_entry</c> rows a finalisation writes: the salesperson's earn row on a
/// sale, and the reversal rows returned goods take back from the sale they came from.
/// </summary>
[EditionFeature(Feature.Commission)]
internal static class CommissionRows
{
    /// <summary>
    /// Nineteen placeholders in column order; Row binds each of them.
    /// </summary>
    private const string Insert = """
        INSERT INTO sales_commission_entry (
          uid, staff_uid, kind, sale_uid, source_uid, business_day, base_e4, rate_bp, amount_e4,
          rounding_e4, rounding_mode, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id,
          mono_ticks, time_confidence, basis, deduct_on_return)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
        """;

    /// <summary>
    /// The earn row of a sale with a salesperson: the credited base is the goods after line
    /// discounts, less what an exchange's returned goods set against it. No salesperson, or no
    /// base left, writes no row.
    /// </summary>
    internal static FinalisationRow? ForSale(
        SaleDraft draft,
        Guid saleUid,
        Guid entryUid,
        DateOnly businessDay,
        int deviceOrdinal,
        DocumentTimestamps timestamps,
        long creditSubtractandScaled)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // No salesperson, or one with an empty staff uid, earns nothing.
        if (draft.Salesperson is not { } salesperson || salesperson.StaffUid == Guid.Empty)
        {
            return null;
        }

        var totals = draft.Totals;
        // Example, with Discounts held as -100000: a line subtotal of 1000000 less 200000 set
        // against it by returned goods leaves a base of 700000. A base of zero or less writes no
        // row.
        var baseE4 = (totals.LineSubtotal + totals.Discounts).ScaledUnits - creditSubtractandScaled;
        if (baseE4 <= 0)
        {
            return null;
        }

        // A flat-amount salesperson earns through EarnAmount from FlatE4, and the rest through
        // Earn at RateBp. Both use the sale's decimal places and rounding mode, and rate_bp is
        // recorded either way.
        var figure = salesperson.UsesAmount
            ? CommissionCalculator.EarnAmount(salesperson.FlatE4, baseE4, totals.DecimalPlaces, totals.Mode)
            : CommissionCalculator.Earn(baseE4, salesperson.RateBp, totals.DecimalPlaces, totals.Mode);
        // An earn row names the sale as both its sale and its source.
        return Row(
            entryUid, salesperson.StaffUid, CommissionEntryKind.Earned, saleUid, saleUid, businessDay,
            baseE4, salesperson.RateBp, figure.AmountE4, figure.RoundingE4, (int)totals.Mode,
            deviceOrdinal, timestamps,
            salesperson.UsesAmount ? CommissionBasis.Amount : CommissionBasis.Percentage,
            salesperson.DeductOnReturn);
    }

    /// <summary>
    /// The reversal rows an exchange's return, or a return on its own, writes against the sale the goods came from: per
    /// salesperson who earned on that sale and deducts on return, the share of the returned goods
    /// the replacement goods (<paramref name="replacementBaseScaled"/>) do not cover. A correction names the
    /// return it <paramref name="replaces"/>, whose give-back then counts as not taken.
    /// </summary>
    internal static IEnumerable<FinalisationRow> ForExchange(
        DatastoreConnection connection,
        ReturnDocument returned,
        long replacementBaseScaled,
        Guid exchangeSaleUid,
        Func<Guid> newId,
        StockMovementInstant instant,
        int deviceOrdinal,
        Guid replaces = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(returned);
        ArgumentNullException.ThrowIfNull(newId);
        var rows = new List<FinalisationRow>();
        // With no originating sale, or no returned goods, there is nothing to deduct.
        if (returned.SaleUid == Guid.Empty || returned.Goods.ScaledUnits <= 0)
        {
            return rows;
        }

        // A NULL rounding mode reads as 0 and a NULL precision as 2.
        var rounding = CatalogRead.One(
            connection,
            "SELECT coalesce(rounding_mode, 0), coalesce(currency_precision, 2) FROM sale WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, returned.SaleUid),
            statement => ((RoundingMode)raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int(statement, 1)));
        // Passing replaces leaves that return's deduction rows out of the history, so a
        // correction's return is measured as if the replaced return had taken nothing.
        var holders = Holders(connection, returned.SaleUid, replaces);
        // The sale's base sums the earned base of every holder, whether or not they deduct, so
        // each holder's share of the returned goods is measured against the whole sale.
        var saleBaseE4 = holders.Sum(holder => holder.History.EarnedBaseE4);
        foreach (var holder in holders)
        {
            // A salesperson whose earn row does not deduct on return keeps their commission.
            if (!holder.DeductOnReturn)
            {
                continue;
            }

            var holderReturned = CommissionCalculator.ShareOfReturned(
                holder.History.EarnedBaseE4, saleBaseE4, returned.Goods.ScaledUnits);
            // What the replacement goods cover is taken off the holder's share, and only the
            // remainder is reversed against the holder's history.
            var (_, reallyReturned) = CommissionCalculator.SplitExchange(
                holderReturned, returned.Goods.ScaledUnits, replacementBaseScaled);
            var reversal = CommissionCalculator.ReverseForReturn(
                holder.History, reallyReturned, rounding.Item2, rounding.Item1);
            // A zero reversal amount writes no row.
            if (reversal.AmountE4 == 0)
            {
                continue;
            }

            // Base, amount and rounding are negated so the row counts against the earn. It is
            // keyed to the original sale, with the return as its source.
            rows.Add(Row(
                newId(), holder.StaffUid, CommissionEntryKind.ReversedByReturn, returned.SaleUid,
                returned.Uid, instant.BusinessDay, -reversal.BaseE4, holder.History.RateBp,
                -reversal.AmountE4, -reversal.RoundingE4, (int)rounding.Item1, deviceOrdinal,
                instant.Timestamps, holder.Basis, deduct: true));
        }

        return rows;
    }

    /// <summary>
    /// The rows a void writes: per salesperson, everything the voided sale still holds of their
    /// commission is taken back.
    /// </summary>
    internal static IEnumerable<FinalisationRow> ForVoid(
        DatastoreConnection connection,
        Guid saleUid,
        Guid voidUid,
        Func<Guid> newId,
        StockMovementInstant instant,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(newId);
        var rows = new List<FinalisationRow>();
        var rounding = CatalogRead.One(
            connection,
            "SELECT coalesce(rounding_mode, 0), coalesce(currency_precision, 2) FROM sale WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
            statement => ((RoundingMode)raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int(statement, 1)));
        // Every holder is reversed, whether or not they deduct on return, with their history's
        // reversed figures passed to ReverseForVoid.
        foreach (var holder in Holders(connection, saleUid))
        {
            var reversal = CommissionCalculator.ReverseForVoid(holder.History, rounding.Item2, rounding.Item1);
            if (reversal.AmountE4 == 0)
            {
                continue;
            }

            // A void row carries the holder's own deduct flag, whereas return and restore rows
            // write true.
            rows.Add(Row(
                newId(), holder.StaffUid, CommissionEntryKind.ReversedByVoid, saleUid, voidUid,
                instant.BusinessDay, -reversal.BaseE4, holder.History.RateBp, -reversal.AmountE4,
                -reversal.RoundingE4, (int)rounding.Item1, deviceOrdinal, instant.Timestamps, holder.Basis,
                holder.DeductOnReturn));
        }

        return rows;
    }

    /// <summary>
    /// The rows that undo a return's give-back when the return is voided or replaced by a correction:
    /// per salesperson, what the return took back is restored, under the voiding or replacing document.
    /// </summary>
    internal static IEnumerable<FinalisationRow> ForUndoneReturn(
        DatastoreConnection connection,
        Guid returnUid,
        Guid sourceUid,
        Func<Guid> newId,
        StockMovementInstant instant,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(newId);
        // The return's kind-2 rows are summed per staff and sale and negated, so each restore row
        // cancels what the return took: deductions of -30000 and -20000 restore 50000. Groups that
        // already net to zero are dropped, and rate, mode and basis take their group maximum.
        return CatalogRead.Many(
            connection,
            """
            SELECT staff_uid, sale_uid, -sum(base_e4), max(rate_bp), -sum(amount_e4), -sum(rounding_e4),
                   max(rounding_mode), max(basis)
            FROM sales_commission_entry
            WHERE source_uid = ?1 AND kind = 2
            GROUP BY staff_uid, sale_uid
            HAVING sum(amount_e4) <> 0;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
            statement => Row(
                newId(), Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                CommissionEntryKind.RestoredByCorrection, Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                sourceUid, instant.BusinessDay, raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int(statement, 3),
                raw.sqlite3_column_int64(statement, 4), raw.sqlite3_column_int64(statement, 5),
                raw.sqlite3_column_int(statement, 6), deviceOrdinal, instant.Timestamps,
                (CommissionBasis)raw.sqlite3_column_int(statement, 7), deduct: true));
    }

    /// <summary>
    /// One salesperson's position on a sale, as Holders reads it.
    /// </summary>
    private sealed record Holder(Guid StaffUid, CommissionHistory History, CommissionBasis Basis, bool DeductOnReturn);

    // Each salesperson's earned and already-reversed figures on one sale, less the give-back of a return being replaced.
    private static List<Holder> Holders(DatastoreConnection connection, Guid saleUid, Guid replaces = default) =>
        [.. CatalogRead.Many(
            connection,
            """
            SELECT staff_uid,
                   coalesce(sum(CASE WHEN kind = 1 THEN base_e4 ELSE 0 END), 0),
                   coalesce(sum(CASE WHEN kind = 1 THEN amount_e4 ELSE 0 END), 0),
                   coalesce(max(CASE WHEN kind = 1 THEN rate_bp END), 0),
                   coalesce(-sum(CASE WHEN kind IN (2, 3) THEN base_e4 ELSE 0 END), 0)
                     - coalesce(sum(CASE WHEN kind = 4 THEN base_e4 ELSE 0 END), 0),
                   coalesce(-sum(CASE WHEN kind IN (2, 3) THEN amount_e4 ELSE 0 END), 0)
                     - coalesce(sum(CASE WHEN kind = 4 THEN amount_e4 ELSE 0 END), 0),
                   coalesce(max(CASE WHEN kind = 1 THEN basis END), 1),
                   coalesce(max(CASE WHEN kind = 1 THEN deduct_on_return END), 1)
            FROM sales_commission_entry
            WHERE sale_uid = ?1 AND NOT (kind = 2 AND source_uid = ?2)
            GROUP BY staff_uid
            HAVING sum(CASE WHEN kind = 1 THEN 1 ELSE 0 END) > 0;
            """,
            statement =>
            {
                // Kind 1 rows give the earned base, amount and rate. The reversed figures are the
                // kind 2 and 3 sums negated, less the kind 4 sums. Only staff with at least one
                // kind 1 row are returned, and a missing basis or deduct flag defaults to 1.
                SecurityRowStamp.BindUid(statement, 1, saleUid);
                SecurityRowStamp.BindUid(statement, 2, replaces);
            },
            statement =>
            {
                // An Amount basis marks the history as pooled.
                var basis = (CommissionBasis)raw.sqlite3_column_int(statement, 6);
                return new Holder(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    new CommissionHistory(
                        raw.sqlite3_column_int64(statement, 1),
                        raw.sqlite3_column_int64(statement, 2),
                        raw.sqlite3_column_int(statement, 3),
                        raw.sqlite3_column_int64(statement, 4),
                        raw.sqlite3_column_int64(statement, 5),
                        Pooled: basis == CommissionBasis.Amount),
                    basis,
                    raw.sqlite3_column_int(statement, 7) != 0);
            })];

    private static FinalisationRow Row(
        Guid uid, Guid staffUid, CommissionEntryKind kind, Guid saleUid, Guid sourceUid, DateOnly day,
        long baseE4, int rateBp, long amountE4, long roundingE4, int roundingMode, int deviceOrdinal,
        DocumentTimestamps timestamps, CommissionBasis basis, bool deduct) =>
        new(Insert, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, staffUid);
            raw.sqlite3_bind_int(statement, 3, (int)kind);
            SecurityRowStamp.BindUid(statement, 4, saleUid);
            SecurityRowStamp.BindUid(statement, 5, sourceUid);
            raw.sqlite3_bind_int(statement, 6, day.DayNumber);
            raw.sqlite3_bind_int64(statement, 7, baseE4);
            raw.sqlite3_bind_int(statement, 8, rateBp);
            raw.sqlite3_bind_int64(statement, 9, amountE4);
            raw.sqlite3_bind_int64(statement, 10, roundingE4);
            raw.sqlite3_bind_int(statement, 11, roundingMode);
            // Device ordinal and the time columns fill placeholders 12 through 17, ahead of basis
            // at 18 and the deduct flag at 19.
            SaleDocumentRows.BindDeviceAndTime(statement, 12, deviceOrdinal, timestamps);
            raw.sqlite3_bind_int(statement, 18, (int)basis);
            raw.sqlite3_bind_int(statement, 19, deduct ? 1 : 0);
        });
}
