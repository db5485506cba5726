using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Receiving goods. Receipt.Receive is the power; this is the permission and the audit rows that a
/// receipt applied now leaves: one per device and one for the receipt itself. A refused or replayed
/// receipt comes back as it is.
/// </summary>
public sealed class ReceiveGoodsOperation : GuardedOperation<ReceiveGoods, GoodsReceiptOutcome>
{
    private readonly IGoodsReceiptWriter receipts;
    /// <summary>
    /// Read on every receipt rather than once at construction, so a changed tolerance applies to
    /// the next post without rebuilding the operation.
    /// </summary>
    private readonly Func<long> tolerancePercent;

    public ReceiveGoodsOperation(IGoodsReceiptWriter receipts, Func<long> tolerancePercent,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(receipts);
        ArgumentNullException.ThrowIfNull(tolerancePercent);
        this.receipts = receipts;
        this.tolerancePercent = tolerancePercent;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseReceive;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.GoodsReceipt;

    protected override async Task<GoodsReceiptOutcome> ExecuteAsync(
        UserActor actor, ReceiveGoods request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        if (request.Lines is { Count: > 0 } lines && request.HasDevices
            && !actor.Permissions.Has(Permissions.InventorySerialManage))
        {
            var receiving = lines.Select((_, index) => index).First(index => request.DevicesOf(index) is not null);
            return GoodsReceiptOutcome.Refused(
                GoodsReceiptVerdict.DevicesNotPermitted,
                lines[0].UnitCost.Currency, receiving);
        }

        // The writer, not this class, applies the tolerance and decides Applied and Replayed.
        // Everything below depends on that verdict.
        var outcome = await receipts.ReceiveAsync(actor.UserUid, request, tolerancePercent(), cancellationToken)
            .ConfigureAwait(false);

        // Only a receipt applied now leaves rows; a refusal or a replay is returned as it came.
        if (!outcome.Applied || outcome.Replayed)
        {
            return outcome;
        }

        // A null device list means no serialised lines and writes no device rows. Device rows are
        // written before the receipt's own row.
        foreach (var device in outcome.Devices ?? Array.Empty<DeviceIntaked>())
        {
            await AuditDeviceAsync(actor, device, outcome.DocumentNumber, cancellationToken).ConfigureAwait(false);
        }

        // Invariant formatting keeps the detail text the same on every machine culture. total_e4
        // records the scaled integer units, not a formatted amount.
        var detailNew = AuditValue.FromText(FormattableString.Invariant(
            $"{outcome.DocumentNumber} lines={request.Lines.Count} total_e4={outcome.Total.ScaledUnits}"));

        // The receipt row has no prior value; the document number travels in the detail text
        // instead of the reference argument, which is left empty.
        await AuditAsync(actor, AuditAction.PurchaseReceived, AuditEntityType.GoodsReceipt,
            outcome.ReceiptUid, AuditValue.Absent, detailNew, cancellationToken, null, string.Empty)
            .ConfigureAwait(false);

        return outcome;
    }

    /// <summary>One device's row: an intake when the device is new, a re-tag when it had a tag
    /// before.</summary>
    private Task AuditDeviceAsync(UserActor actor, DeviceIntaked device, string documentNumber,
        CancellationToken cancellationToken) =>
        AuditAsync(actor,
            device.Before is null ? AuditAction.PurchaseReceived : AuditAction.SerialChanged, AuditEntityType.Serial,
            device.SerialUid, device.Before is { } before ? AuditValue.FromText(before) : AuditValue.Absent,
            AuditValue.FromText(device.After), cancellationToken, null, documentNumber);
}
