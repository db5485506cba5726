namespace TalroVia.Persistence.Sales;

using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

/// <summary>The "nothing may be lost by this change" rules for voiding a return. Each broken rule is refused with its
/// verdict rather than patched.</summary>
internal static class ReturnVoidRuleChecks
{
    /// <summary>
    /// The settlement method class counted as cash when summing repayments.
    /// </summary>
    private const int CashSettlementClass = 1;

    /// <summary>A return taken on a session since closed, without a session of its own, cannot be voided once cash has
    /// been repaid against it.</summary>
    private static void VerifySession(DatastoreConnection connection, ReturnVoidPlan plan)
    {
        // Only a return with no session of its own, taken on a session since closed, is refused
        // here, and only when some cash has already been repaid against it.
        if (plan.Record.WasClosedSession && plan.Record.SessionUid == Guid.Empty && CashRefunded(connection, plan.Record.ReturnUid) > 0)
            throw new ReturnVoidRefusedException(ReturnVoidVerdict.NoOpenSession, plan.Original.BusinessNumber);
    }

    /// <summary>Refuses a return that is already voided, corrected by another return or exchanged against, and then
    /// checks its vouchers, serial units, stock and money.</summary>
    internal static void Verify(DatastoreConnection connection, ReturnVoidPlan plan)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(plan);
        var returnUid = plan.Record.ReturnUid;
        if (Exists(connection, "SELECT 1 FROM return_void WHERE return_uid = ?1 LIMIT 1;", returnUid))
            throw new ReturnVoidRefusedException(ReturnVoidVerdict.AlreadyVoided, plan.Original.BusinessNumber);

        // A correction row means another return replaced this one; the refusal names that
        // replacing return's business number, or empty when it has no document row.
        var correction = ReadUid(connection, "SELECT replacement_return_uid FROM return_correction WHERE replaces_return_uid = ?1;", returnUid);
        if (correction is { } correctedBy)
            throw new ReturnVoidRefusedException(ReturnVoidVerdict.AlreadyReplaced, ReadText(connection, "SELECT business_number FROM return_document WHERE uid = ?1;", correctedBy));

        if (Exists(connection, "SELECT 1 FROM exchange_link WHERE return_uid = ?1 LIMIT 1;", returnUid))
            throw new ReturnVoidRefusedException(ReturnVoidVerdict.IsExchange, plan.Original.BusinessNumber);

        // Vouchers, units, stock and cash are checked only after the already-voided, corrected and
        // exchanged refusals, so those three verdicts take precedence.
        VerifyVouchers(connection, plan);
        VerifyUnits(connection, plan);
        VerifyStock(connection, plan);
        VerifySession(connection, plan);
    }

    /// <summary>Checks the vouchers the return issued; if they were not handled, any voucher issue linked to the return
    /// is refused.</summary>
    private static void VerifyVouchers(DatastoreConnection connection, ReturnVoidPlan plan)
    {
        bool handled = false;
        VerifyIssuedVouchers(connection, plan, ref handled);
        if (!handled && Exists(connection, "SELECT 1 FROM store_credit_issue WHERE document_uid = ?1 LIMIT 1;", plan.Record.ReturnUid))
            throw new ReturnVoidRefusedException(ReturnVoidVerdict.StoreCreditSpent, plan.Original.BusinessNumber);
    }

    /// <summary>Every voucher the return issued must still be live on its holder with nothing spent from it.</summary>
    private static void VerifyIssuedVouchers(DatastoreConnection connection, ReturnVoidPlan plan, ref bool handled)
    {
        // Handled is set before any voucher is read, so the unverified-issue check in
        // VerifyVouchers never fires after this call returns.
        handled = true;
        foreach (var voucher in IssuedBy(connection, plan.Record.ReturnUid))
            if (!StoreCreditRows.IssuesOn(connection, voucher.Holder, out _).Any(issue => issue.Uid == voucher.IssueUid && issue.Left == issue.Amount))
                throw new ReturnVoidRefusedException(ReturnVoidVerdict.StoreCreditSpent, voucher.Number);
    }

    /// <summary>Every serial unit the return took back must still be in the state the return left it in, not sold again,
    /// and, when restocked to a known place, still at that place.</summary>
    private static void VerifyUnits(DatastoreConnection connection, ReturnVoidPlan plan)
    {
        foreach (var line in plan.Original.Lines)
        {
            // Lines with no sale line, or whose sale line has no serial, or whose serial row is
            // gone, have no unit to check.
            if (line.SaleLineUid == Guid.Empty)
                continue;
            var serial = ReadUid(connection, "SELECT serial_uid FROM sale_line WHERE uid = ?1;", line.SaleLineUid);
            if (serial is not { } unit)
                continue;
            var expected = ReturnedUnitState.For(line.Restocked, line.Disposition);
            var unitState = CatalogRead.Many(connection, "SELECT state, sold_sale_line_uid IS NOT NULL, location_uid, serial_no FROM serial WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, unit),
                statement => (State: raw.sqlite3_column_int(statement, 0), Sold: raw.sqlite3_column_int(statement, 1) == 1,
                              Location: CatalogRead.NullableUid(statement, 2), Number: raw.sqlite3_column_text(statement, 3).utf8_to_string()));
            if (unitState.Count == 0)
                continue;
            var unitRow = unitState[0];
            // The unit must sit in exactly the state the return left it in and must not be
            // attached to a sale line again. Location is only compared when the return restocked
            // to a named place and the unit still records one, so a unit with no recorded location
            // passes.
            if (unitRow.State != (int)expected || unitRow.Sold || (line.Restocked && line.DestinationLocationUid != Guid.Empty && unitRow.Location is not null && unitRow.Location != line.DestinationLocationUid))
                throw new ReturnVoidRefusedException(ReturnVoidVerdict.DeviceMovedOn, string.IsNullOrEmpty(unitRow.Number) ? line.ProductName : line.ProductName + " " + unitRow.Number);
        }
    }

    /// <summary>Why the policy downgrades: the Reversal stocks units out again, and an Allowed policy never rejects a
    /// shortfall, so it is checked as Blocked here.</summary>
    private static void VerifyStock(DatastoreConnection connection, ReturnVoidPlan plan)
    {
        if (plan.Reversal.Count == 0 || plan.Products.Count == 0)
            return;
        // Voiding stocks the returned units out again, and an Allowed policy would let that
        // shortfall through, so it is checked as Blocked; other policies are passed on unchanged.
        var policy = plan.NegativeStock == NegativeStockPolicy.Allowed ? NegativeStockPolicy.Blocked : plan.NegativeStock;
        if (StockAvailability.FirstShortfallWithin(connection, plan.Reversal, plan.Products, policy, false) is not { } shortfall)
            return;
        var take = plan.Reversal[shortfall.MovementIndex];
        var product = plan.Original.Lines.FirstOrDefault(line => line.ProductUid == take.ProductUid)?.ProductName ?? string.Empty;
        // A shortfall on a batch-tracked take is reported as the batch being unavailable,
        // otherwise as stock that cannot be remade; the product name falls back to empty when no
        // original line matches.
        throw new ReturnVoidRefusedException(take.BatchUid is not null ? ReturnVoidVerdict.LotShort : ReturnVoidVerdict.StockShort, product, shortfall.Available);
    }

    /// <summary>How much cash has been repaid against one return.</summary>
    internal static long CashRefunded(DatastoreConnection connection, Guid returnUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // COALESCE makes the sum 0 when no cash settlement exists, so the single row is always
        // present.
        return CatalogRead.Many(connection, FormattableString.Invariant(
            $"SELECT COALESCE(sum(amount_e4), 0) FROM return_settlement WHERE return_uid = ?1 AND method_class = {CashSettlementClass};"),
            statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
            statement => raw.sqlite3_column_int64(statement, 0))[0];
    }

    private static Guid? ReadUid(DatastoreConnection connection, string sql, Guid key)
    {
        var rows = CatalogRead.Many(connection, sql, statement => SecurityRowStamp.BindUid(statement, 1, key), statement => CatalogRead.NullableUid(statement, 0));
        // No row yields null, and so does a row whose uid column is NULL.
        return rows.Count > 0 ? rows[0] : null;
    }

    private static string ReadText(DatastoreConnection connection, string sql, Guid key)
    {
        var rows = CatalogRead.Many(connection, sql, statement => SecurityRowStamp.BindUid(statement, 1, key), statement => raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty);
        // A missing row or NULL text yields an empty string.
        return rows.Count > 0 ? rows[0] : string.Empty;
    }

    private static bool Exists(DatastoreConnection connection, string sql, Guid key) =>
        CatalogRead.Many(connection, sql, statement => SecurityRowStamp.BindUid(statement, 1, key), _ => true).Count > 0;

    /// <summary>Every voucher the return issued, in uid order.</summary>
    internal static IReadOnlyList<IssuedVoucher> IssuedBy(DatastoreConnection connection, Guid returnUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Ordering by uid keeps the voucher checks, and the first one refused, stable between
        // runs.
        return CatalogRead.Many(connection,
            "SELECT uid, customer_uid, document_number, amount_e4 FROM store_credit_issue WHERE document_uid = ?1 ORDER BY uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
            statement => new IssuedVoucher(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty, raw.sqlite3_column_int64(statement, 3)));
    }
}

/// <summary>A voucher a return issued: the issue, its holder, its number and its amount.</summary>
[EditionFeature(Feature.StoreCredit)]
internal readonly record struct IssuedVoucher(Guid IssueUid, Guid Holder, string Number, long AmountScaled);
