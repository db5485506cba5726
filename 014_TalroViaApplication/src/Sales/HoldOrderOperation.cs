using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Holds the live sale at this policy. The permission and the branch grant
/// read branch config, so every caller of this operation answers to the SAME
/// policy across every register. Gating the button in one screen and not
/// another would be a branch-divergent policy change.
///
/// An EMPTY cart is a refusal, not a silent no-op: an operator's empty cart is
/// an expected state, but `Applied` is a claim we do not make when nothing
/// happened — the caller shows a message rather than inventing a hold the
/// till does not have.
///
/// The audit row carries the holder; the resuming cashier's documents stamp
/// their own.
/// </summary>
public sealed class HoldOrderOperation : GuardedOperation<
    (NewHeldOrder Hold, CartStateProjection Cart, Money CrossSaleDiscount),
    HeldOrderOutcome>
{
    private readonly IHeldOrderStore held;
    private readonly IIdGenerator ids;
    private readonly Guid branch;
    private readonly Func<bool> nameRequired;

    internal HoldOrderOperation(IHeldOrderStore held, IIdGenerator ids, IAuditWriter audit, Guid branchUid,
        Guid? registerUid, Func<bool> nameRequired) : base(audit, branchUid, registerUid)
    {
        this.held = held;
        this.ids = ids;
        branch = branchUid;
        this.nameRequired = nameRequired;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesHold;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.HeldOrder;

    protected override async Task<HeldOrderOutcome> ExecuteAsync(
        UserActor actor,
        (NewHeldOrder Hold, CartStateProjection Cart, Money CrossSaleDiscount) request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request.Cart);

        // A cart with no lines gets NothingToHold before any reference is drawn, so an empty cart
        // never uses up a sequence number or writes an audit row.
        if (request.Cart.Lines.Count == 0) return new HeldOrderOutcome(HeldOrderVerdict.NothingToHold, null, Guid.Empty);

        // Trimming first means a name of only spaces counts as empty, and the stored and audited
        // name never carries padding.
        var name = request.Hold.Name?.Trim() ?? string.Empty;
        // The requirement is read on every call rather than fixed at construction, so a change in
        // branch config takes effect on the next hold.
        if (nameRequired() && name.Length == 0)
            return new HeldOrderOutcome(HeldOrderVerdict.NameRequired, null, Guid.Empty);

        // References are drawn per branch. An exhausted sequence and an unavailable one map to
        // different verdicts, so the caller can tell a full range from a passing failure.
        var issued = held.NextReference(branch);
        if (issued.Verdict != SequenceIssueVerdict.Issued)
            return new HeldOrderOutcome(issued.Verdict == SequenceIssueVerdict.Exhausted ? HeldOrderVerdict.ReferenceExhausted : HeldOrderVerdict.ReferenceNotGranted, null, Guid.Empty);

        var uid = ids.NewId();
        held.Hold(uid, issued.Value, name, actor.UserUid, request.Cart, request.CrossSaleDiscount);
        // The summary is read back after the write rather than built from the request, so the
        // caller sees the row as the store holds it.
        var summary = held.Find(uid)!;

        await AuditAsync(actor, AuditAction.SaleHeld, AuditEntityType.HeldOrder, uid,
            AuditValue.Absent,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"{issued.Value} · {request.Cart.Lines.Count} lines · {request.CrossSaleDiscount.ScaledUnits}{(name.Length > 0 ? $" · {name}" : string.Empty)}")),
            cancellationToken).ConfigureAwait(false);

        return new HeldOrderOutcome(HeldOrderVerdict.Applied, summary, Guid.Empty);
    }
}
