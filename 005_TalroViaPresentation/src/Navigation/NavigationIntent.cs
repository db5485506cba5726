using TalroVia.Application.Reporting;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// One navigation request: the destination plus, for reports, the intent.
/// So a free Sales sentence that resolves to a report lands on that report with
/// its period, scope and filters, and a dashboard tile lands on the same report
/// with the same intent, because both built one
/// <see cref="ReportIntent"/> by the one rule.
/// </summary>
public readonly record struct NavigationRequest(
    NavigationDestination Destination,
    ReportIntent Intent);

/// <summary>
/// A navigation may say WHICH document: the destination
/// alone is one target, one screen, not a record.
///
/// <para>Built by the surface's route builders, read by the screen that can act
/// on it — never type-tested. A new target without its own
/// builder silently opens the wrong page, so each keeps a factory that gives it
/// its identifier — the same discipline as <see cref="ProductsIntent"/>.</para>
/// </summary>
public sealed record PurchasesIntent : IEquatable<PurchasesIntent>
{
    /// <summary>
    /// Private so that every intent comes from a named factory; each factory decides which of the
    /// optional UIDs it fills and leaves the others null.
    /// </summary>
    private PurchasesIntent(
        PurchasesIntentKind kind,
        NavigationDestination target,
        Guid? supplierUid = null,
        Guid? documentUid = null,
        Guid? orderUid = null)
    {
        // Nothing here is validated: only Page checks the destination, and the Guid factories
        // accept Guid.Empty as given.
        Kind = kind;
        Target = target;
        SupplierUid = supplierUid;
        DocumentUid = documentUid;
        // OrderUid is set only by NewReceipt; every other factory leaves it null, so a screen that
        // reads it off any other kind gets null.
        OrderUid = orderUid;
    }

    /// <summary>
    /// The kind, not Target, says how to read the UIDs: Order, Receipt, EnterBill, NewReturn and
    /// Pay all fill DocumentUid, each with a different document type, and several kinds share one
    /// Target.
    /// </summary>
    public PurchasesIntentKind Kind { get; }

    /// <summary>The page that must be showing for the intent to mean anything —
    /// and what the surface checks before acting.</summary>
    public NavigationDestination Target { get; }
    /// <summary>
    /// Filled by Supplier, NewOrder, NewReceipt and Pay; Pay always fills it, while NewOrder and
    /// NewReceipt may leave it null for an unchosen supplier.
    /// </summary>
    public Guid? SupplierUid { get; }

    /// <summary>The one document the target names and can open: an order, a
    /// receipt, a bill, a return or a payment — or, for a new bill, the receipt
    /// it is entered from. Which one an intent carries is read off which
    /// factory built it, and never off the destination. Null wherever the
    /// destination alone is the whole of "open it".</summary>
    public Guid? DocumentUid { get; }

    /// <summary>The order behind a prefilled receipt.</summary>
    public Guid? OrderUid { get; }

    /// <summary>A Purchases page.</summary>
    public static bool IsPurchasesPage(NavigationDestination destination) =>
        destination is NavigationDestination.PurchasesSuppliers
            or NavigationDestination.PurchasesOrders or NavigationDestination.PurchasesReceipts
            or NavigationDestination.PurchasesBills or NavigationDestination.PurchasesReturns
            or NavigationDestination.PurchasesPayments;

    /// <summary>Purchases → that Purchases page, blank (the section's
    /// default open).</summary>
    public static PurchasesIntent Page(NavigationDestination page) =>
        IsPurchasesPage(page)
            ? new PurchasesIntent(PurchasesIntentKind.OpenPage, page)
            : throw new ArgumentOutOfRangeException(nameof(page), page, "Not a Purchases page.");

    /// <summary>Purchases → Suppliers showing that supplier's card.</summary>
    public static PurchasesIntent Supplier(Guid supplierUid) =>
        new(PurchasesIntentKind.ShowSupplier, NavigationDestination.PurchasesSuppliers, supplierUid);

    /// <summary>New purchase order, supplier already chosen and the money
    /// panel derived.</summary>
    public static PurchasesIntent NewOrder(Guid? supplierUid = null) =>
        new(PurchasesIntentKind.NewOrder, NavigationDestination.PurchasesOrders, supplierUid);

    /// <summary>Open that order's detail by its UID.</summary>
    public static PurchasesIntent Order(Guid orderUid) =>
        new(PurchasesIntentKind.ShowOrder, NavigationDestination.PurchasesOrders, documentUid: orderUid);

    /// <summary>Issued orders not yet on a supplier receipt.</summary>
    public static PurchasesIntent OrdersToReceive() =>
        new(PurchasesIntentKind.OrdersToReceive, NavigationDestination.PurchasesOrders);

    /// <summary>Supplier bills not yet paid.</summary>
    public static PurchasesIntent BillsToPay() =>
        new(PurchasesIntentKind.BillsToPay, NavigationDestination.PurchasesBills);

    /// <summary>New supplier receipt, supplier (and optionally its order) fixed
    /// by a what-to-do.</summary>
    public static PurchasesIntent NewReceipt(Guid? supplierUid = null, Guid? orderUid = null) =>
        new(PurchasesIntentKind.NewReceipt, NavigationDestination.PurchasesReceipts, supplierUid, orderUid: orderUid);

    /// <summary>Open supplier receipt detail by UID.</summary>
    public static PurchasesIntent Receipt(Guid receiptUid) =>
        new(PurchasesIntentKind.ShowReceipt, NavigationDestination.PurchasesReceipts, documentUid: receiptUid);

    /// <summary>New supplier bill, entered from that supplier receipt.</summary>
    public static PurchasesIntent EnterBill(Guid receiptUid) =>
        new(PurchasesIntentKind.EnterBill, NavigationDestination.PurchasesBills, documentUid: receiptUid);

    /// <summary>Open supplier bill detail by UID.</summary>
    public static PurchasesIntent Bill(Guid billUid) =>
        new(PurchasesIntentKind.ShowBill, NavigationDestination.PurchasesBills, documentUid: billUid);

    /// <summary>Payments ▸ New payment — which supplier is being paid. The intent carries the bill it came from, if any —
    /// a bill-less supplier opens the plain form.</summary>
    public static PurchasesIntent Pay(Guid supplierUid, Guid? billUid = null) =>
        new(PurchasesIntentKind.Pay, NavigationDestination.PurchasesPayments, supplierUid, billUid);

    /// <summary>Open a payment's detail on the payments register.</summary>
    public static PurchasesIntent Payment(Guid paymentUid) =>
        new(PurchasesIntentKind.ShowPayment, NavigationDestination.PurchasesPayments, documentUid: paymentUid);

    /// <summary>New supplier return, bill optionally prefilled.</summary>
    public static PurchasesIntent NewReturn(Guid? billUid = null) =>
        new(PurchasesIntentKind.NewReturn, NavigationDestination.PurchasesReturns, documentUid: billUid);

    /// <summary>Open supplier return detail by UID.</summary>
    public static PurchasesIntent Return(Guid returnUid) =>
        new(PurchasesIntentKind.ShowReturn, NavigationDestination.PurchasesReturns, documentUid: returnUid);
}
