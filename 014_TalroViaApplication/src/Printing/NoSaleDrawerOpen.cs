using System.Globalization;
using TalroVia.Core.Capabilities;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Printing;

/// <summary>
/// The No-Sale drawer kick is its own permission (`cash.open_drawer`), so a shop can hand a
/// cashier the register without handing them the till — opening the drawer outside a sale is the
/// thing that needs watching, so every kick is audited.
/// </summary>
public sealed class NoSaleDrawerOpen : GuardedOperation<NoSaleDrawerRequest, bool>
{
    private readonly IReceiptSpooler spooler;
    private readonly IIdGenerator ids;

    public NoSaleDrawerOpen(
        IReceiptSpooler spooler, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(spooler);
        ArgumentNullException.ThrowIfNull(ids);
        this.spooler = spooler;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.CashOpenDrawer;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Register;

    protected override async Task<bool> ExecuteAsync(UserActor actor, NoSaleDrawerRequest request, CancellationToken cancellationToken)
    {
        var uid = ids.NewId();
        // The kick is queued before auditing, so the audit entry records an attempted opening even
        // when the spooler returns no kick.
        var kick = spooler.EnqueueDrawerKick(uid, DrawerReference(uid));

        await AuditAsync(actor, AuditAction.DrawerOpened, AuditEntityType.Register,
                null, AuditValue.Absent, AuditValue.FromText(request.Reason ?? string.Empty), cancellationToken).ConfigureAwait(false);

        // False means the spooler queued nothing; the audit entry has already been written either
        // way.
        return kick is not null;
    }

    // A short reference for the queue row, derived from the kick's uid.
    private static string DrawerReference(Guid uid) =>
        $"DRW-{uid.ToString("N", CultureInfo.InvariantCulture)[..8]}".ToUpperInvariant();
}
