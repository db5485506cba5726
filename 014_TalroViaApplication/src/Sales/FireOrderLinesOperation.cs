using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a fire asked for, and what became of it.
///
/// The operation is on <c>sales.fire-to-kitchen</c>, because a waiter may need to put an item into
/// preparation before the customer has paid for it. The audit records the line count; nothing finer here.
/// The cart fires every line not yet fired, as one batch.
/// </summary>
[EditionFeature(Feature.KitchenTicket)]
public sealed class FireOrderLinesOperation
    : GuardedOperation<DateTimeOffset, FireOrderLinesOutcome>
{
    private readonly IKitchenFireTarget cart;

    /// <summary>
    /// The cart is where preparation is recorded: which lines were fired, and when.
    /// </summary>
    public FireOrderLinesOperation(IKitchenFireTarget cart, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(cart);
        this.cart = cart;
    }

    /// <summary>
    /// Firing needs only the fire permission, so a waiter can send lines before the order is paid.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesFireToKitchen;
    protected override OriginationClass Originates      => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    /// <param name="request">The clock for the fire stamp.</param>
    protected override async Task<FireOrderLinesOutcome> ExecuteAsync(
        UserActor actor, DateTimeOffset request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The cart marks every unfired line with this stamp in one batch, so lines fired together
        // share one fire time.
        IReadOnlyList<CartLineInput> fired = cart.FireUnfiredLines(request);
        // An empty batch returns before the audit call, so a fire with nothing left to send leaves
        // no audit row.
        if (fired.Count == 0)
            return new FireOrderLinesOutcome(FireOrderLinesVerdict.NothingToFire, fired);

        // The audit holds only the count; for three lines the text reads "3 line(s) fired",
        // formatted in the invariant culture so it reads the same on every machine.
        await AuditAsync(actor, AuditAction.OrderLinesFiredToKitchen, AuditEntityType.Sale,
            entityUid: Guid.Empty, before: AuditValue.Absent, after: AuditValue.FromText(
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{fired.Count} line(s) fired")), cancellationToken).ConfigureAwait(false);

        return new FireOrderLinesOutcome(FireOrderLinesVerdict.Fired, fired);
    }
}
