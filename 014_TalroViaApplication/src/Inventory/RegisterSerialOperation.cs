using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Serial + codes + cost intake for serialized devices, optionally attaching a
/// warranty through the warranty context.
/// </summary>
[EditionFeature(Feature.SerialWarranty)]
public sealed class RegisterSerialOperation
    : GuardedOperation<SerialIntake, SerialIntakeOutcome>
{
    private readonly SerialIntakeEngine engine;

    /// <param name="country">
    /// The branch's country. Null when none is known.
    /// </param>
    /// <param name="warranty">
    /// What attaches a warranty to an intake. Null when warranties are not bound.
    /// </param>
    /// <param name="priceCeilingOf">
    /// Looks up the price ceiling for a device.
    /// </param>
    public RegisterSerialOperation(
        ISerialStore serials, IStockedProductQuery products,
        IAdjustmentWriter intake, IIdGenerator ids, IAuditWriter audit,
        Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null,
        Func<string>? country = null,
        DeviceWarrantyContext? warranty = null,
        Func<Guid, DevicePriceCeiling?>? priceCeilingOf = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // The four stores are checked here, but country, warranty and priceCeilingOf may stay null
        // and are passed on as they are.
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(intake);
        ArgumentNullException.ThrowIfNull(ids);

        // One engine is built per operation and reused for every request it runs.
        engine = new SerialIntakeEngine(
            serials, products, intake, ids, country, warranty, priceCeilingOf);
    }

    /// <summary>
    /// Callers need the serial-manage permission, and a refusal is audited against the Serial
    /// entity type.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;
    /// <summary>
    /// Only the coordinator may originate this operation.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    /// <summary>
    /// Intake is refused while the branch is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    /// <remarks>
    /// What a refused attempt is recorded against.
    /// </remarks>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <remarks>
    /// The movement reasons a serialized intake accepts.
    /// </remarks>
    public static IReadOnlyList<MovementReason> Reasons => SerialIntakeEngine.Reasons;

    protected override Task<SerialIntakeOutcome> ExecuteAsync(
        UserActor actor, SerialIntake request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Audit entries written during intake are always recorded against the Serial entity type,
        // with this actor.
        var intakeAudit = new SerialAuditWriter(
            (action, entity, before, after, reason, token) =>
                AuditAsync(actor, action, AuditEntityType.Serial, entity, before, after,
                    token, reason: reason));

        // A register uid of Guid.Empty means no register, so the engine receives null rather than
        // an empty id.
        return engine.RunAsync(
            actor.UserUid, OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
            SerialIntakeCost.ForReader(request, actor),
            intakeAudit,
            (action, entity, before, after, reason) => AuditEventOf(
                actor, action, AuditEntityType.Serial, entity, before, after,
                reason: reason),
            cancellationToken);
    }

    /// <summary>
    /// A one-line description of a serial: its number, other codes, state, cost,
    /// price, battery readings and the length of its condition note.
    /// </summary>
    public static string Describe(global::TalroVia.Domain.Inventory.Serial serial) =>
        FormattableString.Invariant(
            $"no={serial.SerialNo};codes={string.Join('|', serial.OtherCodes.Select(each => each.Code))};state={(int)serial.State};cost={serial.ReceivedCost?.ScaledUnits};price={serial.SellingPrice?.ScaledUnits};battery={serial.BatteryHealthPercent};cycles={serial.BatteryCycleCount};note_chars={serial.ConditionNote.Length}");
}
