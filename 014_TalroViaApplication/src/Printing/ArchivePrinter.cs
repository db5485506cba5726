using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Printing;

/// <summary>Inputs of <see cref="ArchivePrinterOperation"/>.</summary>
/// <param name="Uid">The printer to archive.</param>
public readonly record struct ArchivePrinterRequest(Guid Uid);

/// <summary>
/// Archives a printer — keeps the record so history resolves, but the printer stops being offered and stops being the receipt default. Settings administration, system-grade.
/// </summary>
public sealed class ArchivePrinterOperation : GuardedOperation<ArchivePrinterRequest, ArchivePrinterVerdict>
{
    private readonly IPrinterConfigurationStore printers;
    private readonly int deviceOrdinal;

    /// <summary>
    /// Creates the operation.
    /// </summary>
    /// <param name="printers">This device's printer configurations.</param>
    /// <param name="deviceOrdinal">This device's ordinal — a printer is this workstation's own hardware setting.</param>
    /// <param name="audit">Receives the audited decision.</param>
    /// <param name="branchUid">The branch the operation acts for.</param>
    /// <param name="registerUid">The acting cash register, when one is open.</param>
    public ArchivePrinterOperation(IPrinterConfigurationStore printers, int deviceOrdinal, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(printers);
        this.printers = printers;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsHardware;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    /// <inheritdoc />
    protected override async Task<ArchivePrinterVerdict> ExecuteAsync(
        UserActor actor,
        ArchivePrinterRequest request,
        CancellationToken cancellationToken)
    {
        // Only active printers on this device match. Archiving a printer that is already archived,
        // or one that belongs to another device, reports RefusedNotFound and writes no audit
        // entry.
        PrinterConfiguration? configuration = printers.ForDevice(deviceOrdinal)
            .FirstOrDefault(candidate => candidate.Uid == request.Uid && candidate.IsActive);
        if (configuration is null)
        {
            return ArchivePrinterVerdict.RefusedNotFound;
        }

        // Clearing IsDefault along with IsActive means an archived printer never remains the
        // receipt default. The record stays in the store, so a later add with the same name can
        // revive it.
        printers.Save(configuration with { IsActive = false, IsDefault = false });

        // The audit mirrors a configuration change. The old value is the endpoint that was in use,
        // and the new value is absent because the printer is no longer offered.
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.Setting,
            configuration.Uid,
            AuditValue.FromText(configuration.Endpoint),
            AuditValue.Absent,
            cancellationToken).ConfigureAwait(false);
        return ArchivePrinterVerdict.Archived;
    }
}
