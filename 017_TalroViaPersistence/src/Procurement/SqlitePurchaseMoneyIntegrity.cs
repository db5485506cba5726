/*
 * Runs a fixed set of SQL checks over supplier payments, allocations, purchase bills and the party
 * and financial ledgers, where each query returns only the rows that break an expected
 * relationship. Run executes every check inside one background read on the writer's connection,
 * collects each row as a finding tagged with its discrepancy kind, then counts payments and bills
 * for the report. Every query returns five columns in the same shape: uid, document number, party
 * uid and two scaled amounts. Add turns the amounts into money in the configured currency, and
 * some checks bind the device ordinal so that only this device's payments are examined.
 */
using TalroVia.Domain.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Procurement;

/// <summary>Every invariant the supplier-payment and ledger machinery rely on, checked against the
/// bytes on disk rather than against the code's memory of its own work. Each row names what should
/// hold; a row comes back only when it does not.</summary>
public sealed class SqlitePurchaseMoneyIntegrity : IPurchaseMoneyIntegrity
{
    // Column 0 uid, 1 number, 2 subject, 3 recorded, 4 recorded against it.
    private const string PaymentNotOnAccount = """
        SELECT p.uid, p.document_number, p.supplier_uid, p.amount_e4, 0
        FROM supplier_payment p
        WHERE COALESCE(p.credit_applied, 0) = 0
          AND p.device_ordinal = ?1
          AND NOT EXISTS (SELECT 1 FROM party_ledger l WHERE l.uid = p.ledger_entry_uid)
        ORDER BY p.occurred_at_utc;
        """;

    /// <summary>
    /// Only payments on or after the earliest business day that has a financial ledger row of
    /// source type ?2 are checked, so older payments are not reported. If no such row exists, min
    /// yields NULL, the comparison is never true, and the query returns nothing.
    /// </summary>
    private const string PaymentNotPosted = """
        SELECT p.uid, p.document_number, p.supplier_uid, p.amount_e4, 0
        FROM supplier_payment p
        WHERE COALESCE(p.credit_applied, 0) = 0
          AND p.device_ordinal = ?1
          AND p.business_day >= (SELECT min(f.business_day) FROM financial_ledger f WHERE f.source_type = ?2)
          AND NOT EXISTS (SELECT 1 FROM financial_ledger f WHERE f.source_uid = p.uid)
        ORDER BY p.occurred_at_utc;
        """;

    /// <summary>
    /// A payment with a NULL cash_movement_uid is never a finding here; only a reference to a
    /// missing cash movement is.
    /// </summary>
    private const string CashMovementMissing = """
        SELECT p.uid, p.document_number, p.supplier_uid, p.amount_e4, 0
        FROM supplier_payment p
        WHERE p.device_ordinal = ?1
          AND p.cash_movement_uid IS NOT NULL
          AND NOT EXISTS (SELECT 1 FROM cash_movement c WHERE c.uid = p.cash_movement_uid)
        ORDER BY p.occurred_at_utc;
        """;

    /// <summary>
    /// A payment with no allocation rows sums to 0 through COALESCE, so a stored allocated_e4 of
    /// 500000 with none is reported with columns 500000 and 0. This check is not limited to one
    /// device.
    /// </summary>
    private const string AllocatedDisagrees = """
        SELECT p.uid, p.document_number, p.supplier_uid, p.allocated_e4,
               COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = p.uid), 0)
        FROM supplier_payment p
        WHERE p.allocated_e4 <> COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = p.uid), 0)
        ORDER BY p.occurred_at_utc;
        """;

    /// <summary>
    /// If a reversal's amount differs from the payment it reverses, columns 3 and 4 hold the two
    /// amounts. Otherwise they hold the two allocation totals, for example 100 allocated to the
    /// original against 60 allocated to the reversal.
    /// </summary>
    private const string ReversalDisagrees = """
        SELECT r.uid, r.document_number, r.supplier_uid,
               CASE WHEN r.amount_e4 <> o.amount_e4 THEN o.amount_e4
                    ELSE COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = o.uid), 0) END,
               CASE WHEN r.amount_e4 <> o.amount_e4 THEN r.amount_e4
                    ELSE COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = r.uid), 0) END
        FROM supplier_payment r
        JOIN supplier_payment o ON o.uid = r.reverses_uid
        WHERE r.amount_e4 <> o.amount_e4
           OR COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = r.uid), 0)
              <> COALESCE((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = o.uid), 0)
        ORDER BY r.occurred_at_utc;
        """;

    /// <summary>
    /// This is a fragment, not a query: it refers to alias b, so it only works inside a query over
    /// purchase_bill b. Allocations from reversal payments count negatively, so 300 allocated and
    /// then reversed nets to 0.
    /// </summary>
    private const string AllocatedAgainstBill = """
        COALESCE((
          SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)
          FROM supplier_payment_allocation a
          JOIN supplier_payment p ON p.uid = a.payment_uid
          WHERE a.bill_uid = b.uid
        ), 0)
        """;

    /// <summary>
    /// Example: a total of 1000, 400 already paid and 700 net allocated gives 1100 &gt; 1000, so
    /// the bill is reported with columns 1000 and 1100.
    /// </summary>
    private static readonly string BillOverSettled = FormattableString.Invariant($"""
        SELECT b.uid, b.document_number, b.supplier_uid, b.total_e4, b.amount_paid_e4 + {AllocatedAgainstBill}
        FROM purchase_bill b
        WHERE b.amount_paid_e4 + {AllocatedAgainstBill} > b.total_e4
        ORDER BY b.occurred_at_utc;
        """);

    /// <summary>
    /// Rows whose document uid equals their own uid are skipped. Columns 3 and 4 are the entry's
    /// debit and credit rather than two comparable totals.
    /// </summary>
    private const string AccountEntryWithoutPayment = """
        SELECT l.document_uid, l.document_number, l.party_uid, l.debit_e4, l.credit_e4
        FROM party_ledger l
        WHERE l.party_kind = ?1
          AND l.entry_type IN (?2, ?3)
          AND l.document_uid IS NOT NULL
          AND l.document_uid <> l.uid
          AND NOT EXISTS (SELECT 1 FROM supplier_payment p WHERE p.uid = l.document_uid)
        ORDER BY l.occurred_at_utc;
        """;

    /// <summary>
    /// Returns both counts in a single row.
    /// </summary>
    private const string CountsSql = """
        SELECT (SELECT count(*) FROM supplier_payment), (SELECT count(*) FROM purchase_bill);
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    private readonly int deviceOrdinal;

    public SqlitePurchaseMoneyIntegrity(DatastoreWriter writer, Currency currency, int deviceOrdinal)
    {
        // Only the writer is null-checked; the currency and the device ordinal are stored as
        // given.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>
    /// The order of the Add calls fixes the order of the findings by kind, and within each kind
    /// rows follow their query's ORDER BY.
    /// </summary>
    public PurchaseMoneyIntegrityReport Run(PurchaseMoneyCheckTrigger trigger) => writer.ReadInBackground(connection =>
    {
        var findings = new List<PurchaseMoneyFinding>();
        Add(connection, findings, PurchaseMoneyDiscrepancy.PaymentNotOnAccount, PaymentNotOnAccount, Local);
        // This check binds both the device ordinal to ?1 and the ledger source type to ?2.
        Add(connection, findings, PurchaseMoneyDiscrepancy.PaymentNotPosted, PaymentNotPosted,
            statement => { Local(statement); SQLitePCL.raw.sqlite3_bind_int(statement, 2, 16); });
        Add(connection, findings, PurchaseMoneyDiscrepancy.CashMovementMissing, CashMovementMissing, Local);
        // Queries without parameters get a binder that does nothing.
        Add(connection, findings, PurchaseMoneyDiscrepancy.AllocatedDisagrees, AllocatedDisagrees, _ => { });
        Add(connection, findings, PurchaseMoneyDiscrepancy.ReversalDisagrees, ReversalDisagrees, _ => { });
        Add(connection, findings, PurchaseMoneyDiscrepancy.BillOverSettled, BillOverSettled, _ => { });
        Add(connection, findings, PurchaseMoneyDiscrepancy.AccountEntryWithoutPayment, AccountEntryWithoutPayment,
            statement =>
            {
                // Parameters ?1 to ?3 receive the supplier party kind and the two ledger entry
                // types being checked.
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, (int)PartyKind.Supplier);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, (int)LedgerEntryType.CreditNote);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, (int)LedgerEntryType.PaymentReceived);
            });
        // If the count query yields no row, both counts stay 0.
        var payments = 0;
        var bills = 0;
        SqlitePurchaseOrderReads.Read(connection, CountsSql, _ => { }, row =>
        {
            payments = SQLitePCL.raw.sqlite3_column_int(row, 0);
            bills = SQLitePCL.raw.sqlite3_column_int(row, 1);
        });
        return new PurchaseMoneyIntegrityReport(trigger, payments, bills, findings);
    });

    /// <summary>
    /// Binds the device ordinal to ?1 for the checks limited to this device's payments.
    /// </summary>
    private void Local(SQLitePCL.sqlite3_stmt statement) => SQLitePCL.raw.sqlite3_bind_int(statement, 1, deviceOrdinal);

    /// <summary>
    /// Reads column positions 0 to 4 for every query, so each query above must keep that
    /// five-column order.
    /// </summary>
    private void Add(DatastoreConnection connection, List<PurchaseMoneyFinding> findings, PurchaseMoneyDiscrepancy discrepancy, string sql, Action<SQLitePCL.sqlite3_stmt> bind) =>
        SqlitePurchaseOrderReads.Read(connection, sql, bind, row => findings.Add(new PurchaseMoneyFinding(
            discrepancy,
            ProcurementRead.Uid(row, 0),
            ProcurementRead.Text(row, 1),
            ProcurementRead.Uid(row, 2),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 3), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 4), currency))));
}
