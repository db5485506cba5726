/*
 * Discards a held order: it looks the order up by uid, refuses when it is unknown or claimed by
 * another user, removes it from the store, then writes one audit row whose old value summarises
 * the order and whose new value is the trimmed reason.
 */
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

public sealed class DiscardHeldOrderOperation : GuardedOperation<DiscardHeldOrder, HeldOrderOutcome>
{
    private readonly IHeldOrderStore held;

    internal DiscardHeldOrderOperation(IHeldOrderStore held, IAuditWriter audit, Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        this.held = held;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesDiscardHeld;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.HeldOrder;

    protected override async Task<HeldOrderOutcome> ExecuteAsync(
        UserActor actor, DiscardHeldOrder request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var summary = held.Find(request.Uid);
        if (summary is null) return new HeldOrderOutcome(HeldOrderVerdict.Unknown, null, Guid.Empty);
        // An unclaimed order, or one claimed by the acting user, may be discarded; only another
        // user's claim refuses, and the outcome carries that holder's uid.
        if (summary.ClaimedByUid is { } holder && holder != actor.UserUid)
            return new HeldOrderOutcome(HeldOrderVerdict.AlreadyClaimed, summary, holder);

        held.Remove(request.Uid);

        // Invariant culture keeps the summary's number formatting independent of the till's
        // locale.
        await AuditAsync(actor, AuditAction.HeldOrderDiscarded, AuditEntityType.HeldOrder, request.Uid,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"{summary.Reference} · {summary.LineCount} lines · {summary.Total.ScaledUnits}")),
            AuditValue.FromText(request.Reason.Trim()),
            cancellationToken).ConfigureAwait(false);

        return new HeldOrderOutcome(HeldOrderVerdict.Applied, summary, Guid.Empty);
    }
}
