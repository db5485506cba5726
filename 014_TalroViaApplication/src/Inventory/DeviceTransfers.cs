using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Inventory;

/// <summary>Re-badges a device to the variant product it really is, accounted and audited.</summary>
[EditionFeature(Feature.Inventory)]
public sealed class ChangeDeviceVariantOperation : GuardedOperation<DeviceVariantMove, DeviceVariantWrite>
{
    private readonly ISerialStore serials;
    private readonly IDeviceVariantWriter variants;

    public ChangeDeviceVariantOperation(
        ISerialStore serials, IDeviceVariantWriter variants,
        IAuditWriter audit, Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(variants);
        this.serials = serials;
        this.variants = variants;
    }

    /// <summary>Serials are stock-taking work, so fixing one's product row is part of managing it.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;

    /// <summary>A coordinator write, not a screen's self-write.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>The movement log behind this audit row is the periodic set's history too.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <inheritdoc />
    protected override async Task<DeviceVariantWrite> ExecuteAsync(
        UserActor actor, DeviceVariantMove request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Read before the write for the audit text; an unknown serial yields an empty number here
        // but does not stop the call, which is left to the writer to judge.
        var serialNo = serials.Find(request.SerialUid)?.SerialNo ?? string.Empty;
        var written = await variants.MoveToVariantAsync(
            actor.UserUid, OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
            request, cancellationToken).ConfigureAwait(false);

        // Audits only a real change that was not a replay, so a retried request writes at most one
        // audit row and a no-op writes none.
        if (written.Changed && written.Replayed is false)
        {
            // The audit row is the operator's chain-of-custody record of WHY the stock moved where.
            await AuditAsync(
                    actor, AuditAction.SerialVariantChanged, AuditEntityType.Serial, request.SerialUid,
                    AuditValue.FromText(FormattableString.Invariant($"no={serialNo};product={Hex(written.FromProductUid)}")),
                    AuditValue.FromText(FormattableString.Invariant($"no={serialNo};product={Hex(written.ToProductUid)};document={written.DocumentNumber}")),
                    cancellationToken,
                    reason: (request.Note ?? string.Empty).Trim()).ConfigureAwait(false);
        }

        return written;
    }

    private static string Hex(Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return Convert.ToHexStringLower(bytes);
    }
}

/// <summary>Corrects a device unit's landed cost, audited alongside the cost-truth log.</summary>
[EditionFeature(Feature.Inventory)]
public sealed class CorrectDeviceCostOperation : GuardedOperation<DeviceCostCorrection, DeviceCostWrite>
{
    private readonly ISerialStore serials;
    private readonly IDeviceCostCorrector corrector;

    public CorrectDeviceCostOperation(
        ISerialStore serials, IDeviceCostCorrector corrector,
        IAuditWriter audit, Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(corrector);
        this.serials = serials;
        this.corrector = corrector;
    }

    /// <summary>Correcting a landed cost is an inventory revaluation.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryRevalue;

    /// <summary>Reading back the value being corrected is the Product COST editor's permission too.</summary>
    protected override PermissionKey? AlsoRequiredPermission => Permissions.ProductViewCost;

    /// <summary>A one-shot coordinator write.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>The movement log behind this audit row is the periodic set's history too.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <inheritdoc />
    protected override async Task<DeviceCostWrite> ExecuteAsync(
        UserActor actor, DeviceCostCorrection request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Captured before the correction so both audit values name the same serial number; an
        // unknown serial gives an empty number.
        var serialNo = serials.Find(request.SerialUid)?.SerialNo ?? string.Empty;
        var written = await corrector.CorrectCostAsync(
            actor.UserUid, OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
            request, cancellationToken).ConfigureAwait(false);

        // Replayed corrections skip the audit so that retrying the same request never records a
        // second revaluation.
        if (written.Corrected && written.Replayed is false)
        {
            await AuditAsync(
                    actor, AuditAction.SerialCostCorrected, AuditEntityType.Serial, request.SerialUid,
                    AuditValue.FromText(FormattableString.Invariant($"no={serialNo};cost={written.CostBefore?.ScaledUnits}")),
                    AuditValue.FromText(FormattableString.Invariant($"no={serialNo};cost={written.CostAfter?.ScaledUnits};document={written.DocumentNumber}")),
                    cancellationToken,
                    reason: (request.Reason ?? string.Empty).Trim()).ConfigureAwait(false);
        }

        return written;
    }
}

/// <summary>
/// The device row's price is bounded by the same MRP ceiling the catalog holds.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DevicePriceCeiling(
    Money Mrp,
    bool PriceIsTaxInclusive,
    IReadOnlyList<TaxRate> TaxRates)
{
    /// <summary>True when a price is refused: the ex-tax floor is above the MRP.</summary>
    public bool IsExceededBy(Money price) =>
        MrpCeiling.ExceedsAtSave(price, PriceIsTaxInclusive, TaxRates, Mrp);
}

/// <summary>
/// What one device bootstrap page asks for. With <see cref="Tail"/> set the page is
/// the rows AFTER that identity; without it the page is the list's first
/// <see cref="Max"/> rows.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceTailRequest(string? Tail, int Max = DeviceTailRequest.DefaultMax)
{
    /// <summary>What a page carries when the caller says no size.</summary>
    public const int DefaultMax = 20;
}
