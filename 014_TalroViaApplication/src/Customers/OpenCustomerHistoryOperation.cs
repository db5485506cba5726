using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Customers;

/// <summary>
/// Opens a customer's history: their identity (the
/// subject strip), which tabs the holder may open, and enough for the
/// heading to say whose shelves it is.
///
/// <para>It answers "what may I see of this customer", which is why the tabs
/// ride here and not on each list's own query: the caller asks once, enables
/// the tab buttons, and does not load a tab it may not open.</para>
/// </summary>
public sealed class OpenCustomerHistoryOperation(
    ICustomerStore customers,
    IPartyLinkStore links,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<Guid, CustomerHistoryHeader?>(audit, branchUid, registerUid, null)
{
    /// <summary>
    /// Both stores are checked at construction, so a missing dependency fails when the operation is
    /// built rather than on the first history opened.
    /// </summary>
    private readonly ICustomerStore customers = customers ?? throw new ArgumentNullException(nameof(customers));
    private readonly IPartyLinkStore links = links ?? throw new ArgumentNullException(nameof(links));

    protected override PermissionKey RequiredPermission => Permissions.CustomerView;

    /// <summary>
    /// A read. Never originates: it brings nothing about the customer into the
    /// business.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// A locked till may not open a customer's history; this read is refused like any other guarded
    /// call.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    /// <summary>
    /// Which of the tabs a holder of <paramref name="held"/> may open — the
    /// same capability test each list's own query runs, so the heading never
    /// offers a tab whose call would then come back refused.
    ///
    /// <para>The optional branches are checked before their permission is read:
    /// an edition that does not sell a feature admits nobody to it.</para>
    /// </summary>
    public static CustomerHistoryTabs TabsFor(IPermissionSet held)
    {
        // A null set throws rather than returning no tabs, so a missing permission set is never
        // mistaken for a holder with nothing granted.
        ArgumentNullException.ThrowIfNull(held);

        // Each tab below is added independently; a holder with none of the permissions gets None,
        // and the heading offers no tabs at all.
        var tabs = CustomerHistoryTabs.None;

        // Sales ("Sold"): the customer's bills.
        if (held.Has(Permissions.SalesViewOwn))
            tabs |= CustomerHistoryTabs.SoldTo;

        // Returns: the returns the customer brought in or took away. The guarded
        // per-call own/all test lives on the query, so the heading only needs
        // enough to offer the tab.
        if (held.Has(Permissions.OrderView) &&
            (held.Has(Permissions.SalesViewOwn) ||
             held.Has(SaleHistoryQuery.ViewAll)))
            tabs |= CustomerHistoryTabs.Returns;

        // Purchases ("Bought"): what the business bought from them. A feature's
        // tab is hidden, never greyed, when the edition does not sell it.
        if (EditionFeatures.Has(Feature.SuppliersManagement) &&
            held.Has(Permissions.PurchaseView))
            tabs |= CustomerHistoryTabs.BoughtFrom;

        // Devices: hidden, too, when the edition does not sell device tracking.
        if (EditionFeatures.Has(Feature.DeviceBasedTracking) &&
            held.Has(Permissions.InventoryView))
            tabs |= CustomerHistoryTabs.Devices;

        return tabs;
    }

    protected override Task<CustomerHistoryHeader?> ExecuteAsync(
        UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The walk-in has no history by intent; a nil uid names no
        // customer, and a live uid that names a supplier must not open this
        // screen's customer history.
        if (request == Guid.Empty || request == CustomerSeeding.WalkInUid)
            return Task.FromResult<CustomerHistoryHeader?>(null);

        // The uid checks above do not cover a walk-in stored under another uid, so the record's
        // own flag is checked too; an unknown uid answers null just as the walk-in does.
        var customer = customers.Find(request);
        if (customer is null || customer.IsWalkIn)
            return Task.FromResult<CustomerHistoryHeader?>(null);

        // The tabs are worked out from the same permission set the identity and own-only flag
        // read, so all three agree for this call.
        var held = actor.Permissions;
        var tabs = TabsFor(held);

        // Name first, then Urdu, then code — the app-wide order every label
        // takes.
        var label = customer.Name.Length > 0
            ? customer.Name
            : customer.NameUrdu.Length > 0
                ? customer.NameUrdu
                : customer.Code;

        // The phone only where the holder sees customer PII; the code is
        // enough to keep two same-named customers apart.
        var identity = held.Has(Permissions.CustomerViewPii)
            ? customer.PrimaryPhone?.Typed is { Length: > 0 } typed
                ? typed : customer.Code
            : customer.Code;

        // Capability, not edition: having the link is what earns the question,
        // so a link made while the suppliers feature was on keeps paying its way.
        Guid? linkedSupplier = links.OfCustomer(customer.Uid)?.SupplierUid;

        // No ViewAll (CashierBasic) means the tabs will clamp to this device's
        // own work and everything in them says so plainly.
        var viewsOwnOnly = !held.Has(SaleHistoryQuery.ViewAll);

        // A null header means there is nothing to open; a header is returned even when no tab is
        // allowed, leaving the screen to show it with every tab disabled.
        return Task.FromResult<CustomerHistoryHeader?>(new CustomerHistoryHeader(
            customer.Uid, label, identity, customer.IsArchived, linkedSupplier, tabs, viewsOwnOnly));
    }
}
