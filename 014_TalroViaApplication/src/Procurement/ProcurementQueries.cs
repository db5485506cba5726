using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What procurement's operations share — the gate, and who's asking.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Ageing"/> takes a <c>Func&lt;…&gt;</c> for its buckets, <i>read fresh at the moment the report is
/// asked for</i>, so a value cached at startup would not hide a change made mid-session.
/// </para>
/// </remarks>
public sealed class ProcurementQueries
{
    /// <summary>
    /// Every dependency is checked before any operation is built, so a null fails here rather than
    /// on first use.
    /// </summary>
    public ProcurementQueries(
        ISupplierStore suppliers,
        IPurchaseBillWriter bills, IPurchaseBillStore billBalances,
        ISupplierPaymentWriter payments, ISupplierPaymentStore paymentHistory,
        IPurchaseReturnWriter returns, IPurchaseReturnStore returnable,
        IPurchaseBillVoidWriter billVoids,
        Func<IReadOnlyList<int>> ageingBuckets,
        IPartyLedgerStore ledger,
        IIdGenerator ids,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(billBalances);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(paymentHistory);
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(returnable);
        ArgumentNullException.ThrowIfNull(billVoids);
        // Only the delegate must be non-null; the bucket list it returns is read each time the
        // ageing report runs.
        ArgumentNullException.ThrowIfNull(ageingBuckets);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        // Only the supplier administration takes the optional branch role source; every other
        // operation is built without it.
        Administration = new SupplierAdministration(suppliers, ids, audit, branchUid, registerUid, branchRole);
        Record = new RecordPurchaseOperation(bills, audit, branchUid, registerUid);
        // The ledger store is shared by the ledger view and the opening-balance post, so both see
        // the same postings.
        Ledger = new ViewSupplierLedgerOperation(ledger, audit, currency, branchUid, registerUid);
        // Opening balances also read the supplier store, alongside the ledger.
        OpeningBalance = new PostSupplierOpeningBalanceOperation(ledger, suppliers, ids, audit, currency, branchUid, registerUid);
        Pay = new PaySupplierOperation(payments, audit, currency, branchUid, registerUid);
        VoidPayment = new VoidSupplierPaymentOperation(payments, audit, currency, branchUid, registerUid);
        // The worklist, bills list and ageing report all read the same bill-balance store.
        Worklist = new ViewPaymentWorklistOperation(billBalances, audit, currency, branchUid, registerUid);
        Return = new RecordPurchaseReturnOperation(returns, audit, currency, branchUid, registerUid);
        VoidBill = new VoidPurchaseBillOperation(billVoids, audit, currency, branchUid, registerUid);
        BillList = new ViewBillsOperation(billBalances, audit, branchUid, registerUid);
        Ageing = new ViewPayablesAgeingOperation(billBalances, ageingBuckets, audit, currency, branchUid, registerUid);

        // Kept reachable for the place a read has no business audit.
        Bills = billBalances;
        // These stores are exposed as they are, so reads through them pass no permission gate and
        // write no audit line.
        Payments = paymentHistory;
        Returnable = returnable;
    }

    /// <summary>The rolodex itself — who you deal with — reads and writes.</summary>
    public SupplierAdministration Administration { get; }

    /// <summary>
    /// Records a purchase bill through the bill writer.
    /// </summary>
    public RecordPurchaseOperation Record { get; }

    /// <summary>A supplier's ledger.</summary>
    public ViewSupplierLedgerOperation Ledger { get; }

    /// <summary>Posts a supplier's opening balance.</summary>
    public PostSupplierOpeningBalanceOperation OpeningBalance { get; }

    /// <summary>Records a payment to a supplier.</summary>
    public PaySupplierOperation Pay { get; }

    /// <summary>Takes a recorded supplier payment back out.</summary>
    public VoidSupplierPaymentOperation VoidPayment { get; }

    /// <summary>
    /// The bills awaiting payment, read from the bill balances.
    /// </summary>
    public ViewPaymentWorklistOperation Worklist { get; }

    /// <summary>
    /// The raw bill-balance store, read without a gate or audit line.
    /// </summary>
    public IPurchaseBillStore Bills { get; }

    /// <summary>The supplier payment history.</summary>
    public ISupplierPaymentStore Payments { get; }

    /// <summary>Records goods sent back to a supplier.</summary>
    public RecordPurchaseReturnOperation Return { get; }

    /// <summary>
    /// The raw returnable-goods store, read without a gate or audit line.
    /// </summary>
    public IPurchaseReturnStore Returnable { get; }

    /// <summary>Takes a keyed bill back out.</summary>
    public VoidPurchaseBillOperation VoidBill { get; }

    /// <summary>The bills list.</summary>
    public ViewBillsOperation BillList { get; }

    /// <summary>What the shop owes its suppliers, banded by age, as of an instant.</summary>
    public ViewPayablesAgeingOperation Ageing { get; }
}
