namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The purchases workspace's keys - the section list, the pending cards, the per-document footers.
///
/// <para>Its own file, because the workspace is its own screen, reached from its own door.</para>
/// </summary>
public static class PurchasesStringKeys
{
    /// <summary>
    /// The section list of the purchases workspace, one entry per document kind plus the quick
    /// entry.
    /// </summary>
    public static readonly ResourceKey NavigationPurchases = ResourceKey.For("purchases.nav.head");

    public static readonly ResourceKey NavigationOrders = ResourceKey.For("purchases.nav.orders");

    public static readonly ResourceKey NavigationReceipts = ResourceKey.For("purchases.nav.receipts");

    public static readonly ResourceKey NavigationBills = ResourceKey.For("purchases.nav.bills");

    public static readonly ResourceKey NavigationReturns = ResourceKey.For("purchases.nav.returns");

    public static readonly ResourceKey NavigationPayments = ResourceKey.For("purchases.nav.payments");

    public static readonly ResourceKey NavigationQuick = ResourceKey.For("purchases.nav.quick");

    /// <summary>The line over the pending counts - what the shop is waiting on to post or to send.</summary>
    public static readonly ResourceKey PendingHeading = ResourceKey.For("purchases.pending.heading");

    /// <summary>
    /// The per-section pending counts under PendingHeading, in the same order as the section list.
    /// </summary>
    public static readonly ResourceKey PendingOrders = ResourceKey.For("purchases.pending.orders");

    public static readonly ResourceKey PendingReceipts = ResourceKey.For("purchases.pending.receipts");

    public static readonly ResourceKey PendingBills = ResourceKey.For("purchases.pending.bills");

    public static readonly ResourceKey PendingReturns = ResourceKey.For("purchases.pending.returns");

    public static readonly ResourceKey PendingPayments = ResourceKey.For("purchases.pending.payments");

    public static readonly ResourceKey PendingQuick = ResourceKey.For("purchases.pending.quick");

    /// <summary>
    /// The count of suppliers that still have an open balance.
    /// </summary>
    public static readonly ResourceKey PendingOpenSuppliers = ResourceKey.For("purchases.pending.open_suppliers");

    /// <summary>
    /// The ways a supplier balance reads, worded as what the shop OWES - so a credit balance (the
    /// supplier advanced the shop) reads as the positive amount the rep expects, never as money the
    /// shop is on the point of handing over.
    /// </summary>
    public static readonly ResourceKey MoneyOweMore = ResourceKey.For("purchases.money.owe_more");

    /// <summary>
    /// Used where the balance has gone down. It keeps the same owes-wording as MoneyOweMore, so the
    /// sign is never shown to the rep as a payment.
    /// </summary>
    public static readonly ResourceKey MoneyOweLess = ResourceKey.For("purchases.money.owe_less");

    /// <summary>The settled-balance figure - nothing to pay, so the shop owes zero.</summary>
    public static readonly ResourceKey MoneyOweSame = ResourceKey.For("purchases.money.owe_same");

    /// <summary>
    /// The reversed reading: the shop has returned goods worth more than the supplier is owed, so
    /// the supplier owes the shop. The amount line stays on <see cref="MoneyOweMore"/> and the
    /// settled figure on <see cref="MoneyOweSame"/>; only this one phrase changes, because a
    /// negative "to pay" means the other direction of money.
    /// </summary>
    public static readonly ResourceKey MoneyTheyOwe = ResourceKey.For("purchases.money.they_owe");

    /// <summary>A draft names nothing yet, so it reads as an open one - the shop's own vocabulary.</summary>
    public static readonly ResourceKey FooterEntered = ResourceKey.For("purchases.footer.entered");

    /// <summary>The dated, gap-free number a posted document carries.</summary>
    public static readonly ResourceKey FooterPosted = ResourceKey.For("purchases.footer.posted");

    /// <summary>A void names who took it off.</summary>
    public static readonly ResourceKey FooterVoided = ResourceKey.For("purchases.footer.voided");

    /// <summary>
    /// The hint shown where a reason is asked for.
    /// </summary>
    public static readonly ResourceKey ReasonHint = ResourceKey.For("purchases.reason.hint");

    /// <summary>
    /// Work typed into the open document that has not been saved - the shop is told, not asked.
    /// </summary>
    public static readonly ResourceKey EditorUnsaved = ResourceKey.For("purchases.editor.unsaved");

    /// <summary>The void dialog's reason box, and what it says until one is typed.</summary>
    public static readonly ResourceKey VoidReasonLabel = ResourceKey.For("purchases.void.reason_label");

    /// <summary>
    /// What the void dialog shows while the reason box is empty.
    /// </summary>
    public static readonly ResourceKey VoidNeedsReason = ResourceKey.For("purchases.void.needs_reason");
}
