/*
 * Specializes the base device-code check for trade-ins: it requires the trade-in sale permission,
 * declares no origination class and is blocked while locked, leaving the check itself to the base
 * operation.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.Returns)]
public sealed class CheckTradeInDeviceCodesOperation(
    ISerialStore serials,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : CheckDeviceCodesOperation(serials, audit, branchUid, registerUid)
{
    protected override PermissionKey RequiredPermission
        => Permissions.SaleTradeIn;

    protected override OriginationClass Originates
        => OriginationClass.None;

    protected override bool BlockedWhileLocked
        => true;
}
