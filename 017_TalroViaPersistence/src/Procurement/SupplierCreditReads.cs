using TalroVia.Core.Monetary;
using TalroVia.Core.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

using static SQLitePCL.raw;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// A supplier's credit as this till can see it, over its current connection: what is
/// still open on its bills after payments and returns, and what its party ledger holds
/// in its favour. Voided bills are left out.
/// </summary>
internal static class SupplierCreditReads
{
    /// <summary>What has been paid against a bill: its allocations net of reversed payments, and its returns.</summary>
    private const string PaidOnBill =
        """
        (COALESCE((
          SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)
          FROM supplier_payment_allocation a
          JOIN supplier_payment p ON p.uid = a.payment_uid
          WHERE a.bill_uid = b.uid
        ), 0) + COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0))
        """;

    internal static Money On(
        DatastoreConnection connection,
        Guid supplierUid,
        Currency currency)
    {
        // Only bills still open come back. A bill counts as settled by its paid amount, plus
        // allocations net of reversals, plus its returns.
        var bills = CatalogRead.Many(
            connection,
            $"""
            SELECT b.total_e4, b.amount_paid_e4 + {PaidOnBill}
            FROM purchase_bill b
            WHERE b.supplier_uid = ?1
              AND b.total_e4 > b.amount_paid_e4 + {PaidOnBill}
              AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, supplierUid),
            statement => (
                sqlite3_column_int64(statement, 0),
                sqlite3_column_int64(statement, 1)));

        // Sums are in scaled units. A bill of 100000 with 40000 settled leaves 60000 open, which
        // is 6.0000 in the currency.
        var open = 0L;
        foreach (var (total, settled) in bills)
        {
            open += total - settled;
        }

        // The aggregates return one row even when the supplier has no ledger entries, since
        // COALESCE turns the sums into zero.
        var ledger = CatalogRead.Many(
            connection,
            "SELECT coalesce(sum(debit_e4), 0), coalesce(sum(credit_e4), 0) FROM party_ledger WHERE party_uid = ?1 AND party_kind = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, supplierUid);
                sqlite3_bind_int(statement, 2, (int)PartyKind.Supplier);
            },
            statement => (
                Debit: sqlite3_column_int64(statement, 0),
                Credit: sqlite3_column_int64(statement, 1)));

        // A deposit is only credit beyond debit; a ledger owing the other way gives zero, never a
        // negative amount.
        var deposit = ledger.Count == 0
            ? 0
            : Math.Max(0, ledger[0].Credit - ledger[0].Debit);

        return SupplierCredit.Covering(
            Money.FromScaledUnits(open, currency),
            Money.FromScaledUnits(deposit, currency));
    }
}
