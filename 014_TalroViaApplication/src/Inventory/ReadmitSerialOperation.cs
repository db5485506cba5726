using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The coordinator's re-admit door: a previously-sold device made sellable
/// again, as one row through the same engine and permission every other
/// intake lane uses. The row carries which device (the readmit serial uid);
/// the engine's own rules decide everything else.
/// </summary>
[EditionFeature(Feature.SerialNumbers)]
public sealed class ReadmitSerialOperation : GuardedOperation<SerialReadmission, SerialIntakeOutcome>
{
    private readonly SerialIntakeEngine engine;

    public ReadmitSerialOperation(
        ISerialStore serials,
        IStockedProductQuery products,
        IAdjustmentWriter intake,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        Func<string>? country = null,
        DeviceWarrantyContext? warranty = null,
        Func<Guid, DevicePriceCeiling>? priceCeilingOf = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // Guard the dependencies this class hands to the engine itself; audit and the context
        // values go to the base class.
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(intake);
        ArgumentNullException.ThrowIfNull(ids);
        // The same engine the plain intake runs, so re-admission's admission
        // policy is the plain intake's.
        this.engine = new SerialIntakeEngine(serials, products, intake, ids, country, warranty, priceCeilingOf);
    }

    /// <summary>
    /// The same permission governs every serial intake lane, so a user who may receive serials may
    /// also re-admit them.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>
    /// Re-admission writes stock, so it is refused while the register or branch is locked, like
    /// other intake.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    protected override Task<SerialIntakeOutcome> ExecuteAsync(
        UserActor actor, SerialReadmission request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // The row is dereferenced right below, so a null row fails as an argument error and not as
        // a refusal outcome.
        ArgumentNullException.ThrowIfNull(request.Row);
        // No device, nothing to do - a single mechanical refusal.
        if (request.Row.ReadmitSerialUid is not { } readmitSerial)
            return Task.FromResult(new SerialIntakeOutcome(
                SerialIntakeVerdict.LinesRefused,
                new[]
                {
                    new SerialLineResult(0, SerialLineVerdict.ReadmitNotPossible, Guid.Empty, "")
                }));
        // The single row becomes a one-row intake, so the engine's per-line verdicts apply to it
        // unchanged and its result is line 0.
        var engineInput = new SerialIntake(
            request.ClientKey,
            request.LocationUid,
            new[] { request.Row },
            request.ReceivedCost,
            request.SupplierUid,
            request.Reason,
            request.Note);
        // An empty own-register uid is passed as null, so the engine never records Guid.Empty as a
        // register.
        return this.engine.RunAsync(
            actor.UserUid,
            OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
            // Cost the actor may not see is simply not supplied.
            SerialIntakeCost.ForReader(engineInput, actor),
            new SerialAuditWriter(
                (action, entity, before, after, reason, token) => AuditAsync(
                    actor,
                    action,
                    AuditEntityType.Serial,
                    entity,
                    before,
                    after,
                    token,
                    reason: reason)),
            (action, entity, before, after, reason) => AuditEventOf(
                actor,
                action,
                AuditEntityType.Serial,
                entity,
                before,
                after,
                reason: reason),
            cancellationToken);
    }
}
