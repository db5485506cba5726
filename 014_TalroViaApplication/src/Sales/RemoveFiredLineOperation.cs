using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Removes a line that already went to the kitchen; the reason lands on the audit row.
///
/// Removing an unfired line is nothing; so the kitchen mark first, and only for a fired line does the trail
/// start.
/// </summary>
[EditionFeature(Feature.KitchenTicket)]
public sealed class RemoveFiredLineOperation
    : GuardedOperation<RemoveFiredLine, RemoveFiredLineOutcome>
{
    private readonly IKitchenFireTarget cart;

    public RemoveFiredLineOperation(IKitchenFireTarget cart, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(cart);
        this.cart = cart;
    }

    /// <summary>
    /// Removal sits under the same permission as firing, so whoever may send a line may also take
    /// it back.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesFireToKitchen;
    protected override OriginationClass Originates      => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override async Task<RemoveFiredLineOutcome> ExecuteAsync(
        UserActor actor, RemoveFiredLine request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The cart call removes and reports in one step; null means the line was not fired or not
        // found, and that path writes nothing to the trail.
        CartLineInput? removed = cart.RemoveFiredLine(request.LineId);
        if (removed is null)
            return new RemoveFiredLineOutcome(RemoveFiredLineVerdict.NotFired);

        // The before value is the removed line as text, name, quantity and scaled unit price, for
        // example "Soup x 2 · 450", so the row still describes what was taken away after it is
        // gone.
        await AuditAsync(actor, AuditAction.FiredOrderLineRemoved, AuditEntityType.Sale,
            entityUid: Guid.Empty,
            before: AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{removed.ProductName} x {removed.Quantity.ToDecimal()} · {removed.UnitPrice.ScaledUnits}")),
            after: AuditValue.Absent, cancellationToken,
            reason: request.Reason.Trim()).ConfigureAwait(false);

        return new RemoveFiredLineOutcome(RemoveFiredLineVerdict.Applied);
    }
}

/// <summary>What was asked to be removed and why. <paramref name="Reason"/> is the trail the branch gets.</summary>
[EditionFeature(Feature.KitchenTicket)]
public readonly record struct RemoveFiredLine(long LineId, string Reason);

/// <summary>What became of it.</summary>
[EditionFeature(Feature.KitchenTicket)]
public readonly record struct RemoveFiredLineOutcome(RemoveFiredLineVerdict Verdict);
