/*
 * Builds the purchase-bill operations for one branch and exposes each through a read-only
 * property. The constructor hands every operation the same audit writer and branch and register
 * identifiers, plus only the stores it uses: the bill writer to entry, the receipt, supplier and
 * ledger stores to previews, and the bill reads to the four views.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Composition for the bill tier, wired once per branch like every other operation family
/// (&lt;see cref="Sales.SaleOperations"/> and the rest in this assembly).
/// </summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed class PurchaseBillOperations
{
    /// <summary>
    /// A null register identifier is passed on unchanged, so every operation sees the same register
    /// value.
    /// </summary>
    public PurchaseBillOperations(
        IBillAgainstReceiptsWriter writer,
        IBillableReceiptReads receipts,
        IPurchaseBillReads reads,
        ISupplierStore suppliers,
        IPartyLedgerStore ledger,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid)
    {
        Enter = new EnterBillOperation(writer, audit, branchUid, registerUid);
        Preview = new PreviewBillOperation(receipts, suppliers, ledger, audit, currency, branchUid, registerUid);
        QuickPreview = new PreviewQuickPurchaseOperation(ledger, audit, currency, branchUid, registerUid);
        Bills = new ViewPurchaseBillListOperation(reads, audit, branchUid, registerUid);
        Bill = new ViewPurchaseBillOperation(reads, audit, branchUid, registerUid);
        ToPay = new ViewBillsToPayOperation(reads, audit, branchUid, registerUid);
        // This operation takes the register as a function; the lambda returns the captured
        // constructor argument, so each call yields that same value.
        CustomerBills = new ViewCustomerBillsOperation(reads, audit, branchUid,
            () => registerUid);
    }

    public EnterBillOperation Enter { get; }

    public PreviewBillOperation Preview { get; }

    public PreviewQuickPurchaseOperation QuickPreview { get; }

    public ViewPurchaseBillListOperation Bills { get; }

    public ViewPurchaseBillOperation Bill { get; }

    public ViewBillsToPayOperation ToPay { get; }

    public ViewCustomerBillsOperation CustomerBills { get; }
}
