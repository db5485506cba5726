using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One purchase bill in detail: its lines, its receipts, its closing, its amendments and own documents.
/// &lt;para&gt;
/// The addressing is UID + as-of, like the customer sibling's, because an amendment or a closing can post after
/// the screen was drawn: a detail resolved again *now* could contain one the screen never had. The screen holds
/// the question it was opened with and hands it back unchanged.
/// &lt;/para&gt;
/// </summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed class ViewPurchaseBillOperation : GuardedOperation<PurchaseBillReference, PurchaseBillDetail>
{
    private readonly IPurchaseBillReads reads;

    public ViewPurchaseBillOperation(IPurchaseBillReads reads, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    /// <summary>
    /// The reference is a struct, so there is no null to check. Its AsOfUtc goes through unchanged,
    /// so the detail is resolved at the moment the screen was opened, not at the time of this call.
    /// </summary>
    protected override Task<PurchaseBillDetail> ExecuteAsync(UserActor actor, PurchaseBillReference request, CancellationToken cancellationToken) =>
        Task.FromResult(reads.Find(request.BillUid, request.AsOfUtc));
}

/// <summary>What a purchase-bill screen asks about: which bill, and as of when.</summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public readonly record struct PurchaseBillReference(Guid BillUid, DateTimeOffset AsOfUtc);
