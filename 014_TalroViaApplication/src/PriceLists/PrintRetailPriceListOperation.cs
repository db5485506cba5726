using TalroVia.Core.Editions;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.PriceLists;

/// <summary>Building the retail price list, the one that names no customer group: it needs <c>product.edit</c>, is refused while the register is locked, and a saved list is audited. A request that names a group is answered with the wrong-list notice.</summary>
[EditionFeature(Feature.Printing)]
public sealed class PrintRetailPriceListOperation : GuardedOperation<PriceListRequest, PriceListOutcome>
{
  private readonly PriceListRunner runner;

  internal PrintRetailPriceListOperation(
      PriceListRunner runner,
      IAuditWriter audit,
      Guid branchUid,
      Func<Guid?> registerUid)
      : base(audit, branchUid, registerUid)
  {
    ArgumentNullException.ThrowIfNull(runner);
    this.runner = runner;
  }

  protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

  protected override OriginationClass Originates => OriginationClass.None;

  protected override bool BlockedWhileLocked => true;

  protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

  protected override Task<PriceListOutcome> ExecuteAsync(UserActor actor, PriceListRequest request, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(actor);
    ArgumentNullException.ThrowIfNull(request);

    // The retail operation serves only the list with no group, and refuses before the runner reads
    // any data, so a group request never reaches the save or the audit.
    if (request.GroupUid != Guid.Empty)
      return Task.FromResult(PriceListOutcome.Refused(PriceListVerdict.WrongList));

    // The audit callback captures the acting user and the token, so the runner writes the entry
    // without knowing who acts.
    return runner.RunAsync(
        request,
        async (entity, text) => await AuditAsync(
            actor,
            AuditAction.PriceListPrinted,
            AuditEntityType.PriceList,
            entity,
            AuditValue.Absent,
            AuditValue.FromText(text),
            cancellationToken),
        cancellationToken)!;
  }
}
