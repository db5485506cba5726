using System.Runtime.CompilerServices;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What a sent-to-supplier unit is coming back as. A sale or a transfer off a pile
/// that has left the till must never re-enter it, so the operator says plainly
/// whether the thing came back fit to sell or held — and only the two returnable
/// states are accepted.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceSupplierMove(
    Guid SerialUid,
    DeviceSupplierDirection Direction,
    Guid? SupplierUid = null,
    string Note = "",
    SerialState ReturnAs = SerialState.InStock);

/// <summary>
/// Records a unit going to a supplier's repair/QC pile, or coming back off it, and
/// names the supplier each time — the unit leaves the register's custody, so the
/// chain of custody has to say to whom and that the unit actually came home.
///
/// What the operation enforces, and why:
///
/// It demands inventory.serial.manage. Only a unit still in stock or reserved can be
/// sent out: sending a SOLD unit to a supplier would revive a sale that is already
/// recorded, so this refuses a Sold unit and nothing that would make one is offered
/// here. And a unit does not RETURN to Sold either: that is part of a sale, and the
/// sale's own screen moves it back inside the transaction that accounts for it. A
/// physical return of the same unit reaches this operation at InStock, which is the
/// truthful answer — it is back under our custody and saleable.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class DeviceSupplierMoveOperation : GuardedOperation<DeviceSupplierMove, DeviceSupplierVerdict>
{
    private readonly ISerialStore serials;
    private readonly IDeviceUnitWriter units;
    private readonly IStockNameDirectory names;

    public DeviceSupplierMoveOperation(
        ISerialStore serials,
        IDeviceUnitWriter units,
        IStockNameDirectory names,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(names);
        this.serials = serials;
        this.units = units;
        this.names = names;
    }

    /// <summary>Serials are stock-taking work, so managing them includes sending one out and back.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;

    /// <summary>A move between maintenance piles is work the till does, not a screen the back office uses.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>The movement log behind this audit row is the periodic set's history too.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <inheritdoc />
    protected override async Task<DeviceSupplierVerdict> ExecuteAsync(
        UserActor actor, DeviceSupplierMove request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var device = serials.Find(request.SerialUid);
        if (device is null)
        {
            return DeviceSupplierVerdict.UnknownSerial;
        }

        // A null note is treated as empty, and the 1000-character limit is measured after
        // trimming, so surrounding whitespace never pushes a note over it.
        var note = (request.Note ?? string.Empty).Trim();
        if (note.Length > 1000)
        {
            return DeviceSupplierVerdict.NoteTooLong;
        }

        // Checks only a named supplier exists; with no supplier given the move still goes ahead
        // and the history records an empty supplier.
        if (request.SupplierUid is { } chosen && !names.Suppliers([chosen]).ContainsKey(chosen))
        {
            return DeviceSupplierVerdict.UnknownSupplier;
        }

        SerialState landsAs;
        DeviceEventKind eventKind;
        AuditAction auditAction;

        if (request.Direction == DeviceSupplierDirection.Send)
        {
            // Checked before the in-stock test so a repeat send reports AlreadyWithSupplier rather
            // than the more general NotInStateToSend.
            if (device.State == SerialState.WithSupplier)
            {
                return DeviceSupplierVerdict.AlreadyWithSupplier;
            }

            // Only a unit we still hold can go out. A unit that has been sold is
            // revived only by going back through the sale's own screen, never by a
            // second door quietly.
            if (device.State is not (SerialState.InStock or SerialState.ToCheck))
            {
                return DeviceSupplierVerdict.NotInStateToSend;
            }

            landsAs = SerialState.WithSupplier;
            eventKind = DeviceEventKind.SentToSupplier;
            auditAction = AuditAction.SerialSentToSupplier;
        }
        else
        {
            if (device.State != SerialState.WithSupplier)
            {
                return DeviceSupplierVerdict.NotWithSupplier;
            }

            // A return may only land in InStock or ToCheck; Sold or any other state requested
            // here is refused, so this path never marks a unit sold.
            if (request.ReturnAs is not (SerialState.InStock or SerialState.ToCheck))
            {
                return DeviceSupplierVerdict.ReturnStateInvalid;
            }

            landsAs = request.ReturnAs;
            eventKind = DeviceEventKind.BackFromSupplier;
            auditAction = AuditAction.SerialBackFromSupplier;
        }

        var movement = new DeviceEventDraft(
            eventKind,
            note,
            DeviceEventFacts.Supplier(request.SupplierUid));

        // The write carries the state read above as the expected current state, so a unit moved by
        // someone else in between is not overwritten. A failed write is reported as the state
        // conflict its direction implies.
        if (units.MoveState(device.Uid, device.State, landsAs, actor.UserUid, movement) != DeviceWriteResult.Written)
        {
            return request.Direction == DeviceSupplierDirection.Send
                ? DeviceSupplierVerdict.AlreadyWithSupplier
                : DeviceSupplierVerdict.NotWithSupplier;
        }

        // The audit runs only after the write succeeded, so a refused or lost move leaves no audit
        // row claiming it happened.
        await AuditAsync(
                actor, auditAction, AuditEntityType.Serial, device.Uid,
                AuditValue.FromText(Describe(device.SerialNo, device.State, null)),
                AuditValue.FromText(Describe(device.SerialNo, landsAs, request.SupplierUid)),
                cancellationToken,
                reason: note)
            .ConfigureAwait(false);

        return DeviceSupplierVerdict.Moved;
    }

    private static string Describe(string serialNo, SerialState state, Guid? supplier) =>
        FormattableString.Invariant($"no={serialNo};state={(int)state};supplier={(supplier is { } id ? Hex(id) : string.Empty)}");

    private static string Hex(Guid uid)
    {
        // Uuid7Storage decides the byte order, so the hex matches how the identifier is stored
        // rather than Guid.ToString.
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return Convert.ToHexStringLower(bytes);
    }
}
