using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// A batch is minted by hand in exactly one place in the shipped product —
/// <c>ReceiveStockOperation</c>, on a receipt that came in untraced
/// (<c>d37</c>). What a batch is <i>about</i>, the expiry that preference
/// reads, and the answer to <c>eod-batch-review</c> stay with
/// <c>future-catalog</c> along with which categories have to carry the number
/// (<c>d45</c>); this operation is what makes a number the person holding it
/// can ask about.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct NewBatch(
    Guid ProductUid,
    string BatchNo,
    DateOnly? ManufacturedOn,
    DateOnly? ExpiresOn,
    Core.Monetary.Money? ReceivedCost,
    Core.Monetary.Money? Mrp,
    Guid? SupplierUid,
    Guid? ReceiptUid);

/// <summary>
/// Outcome of a create request; every verdict other than Created comes back with Guid.Empty as the
/// uid.
/// </summary>
public enum BatchCreationVerdict
{
    Created = 0,
    UnknownProduct,
    /// <summary>
    /// A batch-tracked product sells <i>by</i> its batch (<c>d37</c>), so a
    /// batch with no number cannot be offered there.
    /// </summary>
    NumberRequired,
    NumberTaken,
    /// <summary>
    /// A batch that expires before it was ever made is a data-entry mistake
    /// rather than a product anyone received.
    /// </summary>
    ExpiryBeforeManufacture,
}

[EditionFeature(Feature.Inventory)]
public readonly record struct BatchCreation(Guid Uid, BatchCreationVerdict Verdict);

[EditionFeature(Feature.Inventory)]
public sealed class CreateBatchOperation : GuardedOperation<NewBatch, BatchCreation>
{
    private readonly IBatchWriter batches;
    private readonly IStockedProductQuery products;
    private readonly IIdGenerator ids;

    public CreateBatchOperation(
        IBatchWriter batches,
        IStockedProductQuery products,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(ids);
        this.batches = batches;
        this.products = products;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryBatchManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override async Task<BatchCreation> ExecuteAsync(
        UserActor actor,
        NewBatch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A null number is treated as empty and surrounding spaces are trimmed, so "  L12 " is
        // stored and looked up as "L12".
        var number = (request.BatchNo ?? string.Empty).Trim();
        if (products.Find(request.ProductUid) is not { } product)
        {
            return new BatchCreation(Guid.Empty, BatchCreationVerdict.UnknownProduct);
        }

        // An empty number is refused only for batch-tracked products; on any other product an
        // unnumbered batch is allowed.
        if (number.Length == 0 && product.BatchTracked)
        {
            return new BatchCreation(Guid.Empty, BatchCreationVerdict.NumberRequired);
        }

        // Checked only when both dates are given; equal dates pass, and either date missing skips
        // the check.
        if (request.ManufacturedOn is { } made && request.ExpiresOn is { } expires && expires < made)
        {
            return new BatchCreation(Guid.Empty, BatchCreationVerdict.ExpiryBeforeManufacture);
        }

        // Uniqueness is per product and only for non-empty numbers, so several unnumbered batches
        // of one product can coexist.
        if (number.Length > 0 && batches.FindByNumber(request.ProductUid, number) is not null)
        {
            return new BatchCreation(Guid.Empty, BatchCreationVerdict.NumberTaken);
        }

        // A new batch always starts Available; moving it to another state goes through the edit
        // operation.
        var batch = new Batch(
            ids.NewId(),
            request.ProductUid,
            number,
            request.ManufacturedOn,
            request.ExpiresOn,
            request.ReceivedCost,
            request.Mrp,
            request.SupplierUid,
            request.ReceiptUid,
            BatchState.Active);
        // The batch is written before the audit entry, so if the audit call throws the batch is
        // already stored.
        batches.Add(batch);
        // Creation is logged with the BatchUpdated action, with no before value and the described
        // batch as the after value.
        await AuditAsync(
            actor,
            AuditAction.BatchChanged,
            AuditEntityType.Batch,
            batch.Uid,
            AuditValue.Absent,
            AuditValue.FromText(Describe(batch)),
            cancellationToken).ConfigureAwait(false);
        return new BatchCreation(batch.Uid, BatchCreationVerdict.Created);
    }

    /// <summary>
    /// Dates go out as day numbers and money as scaled units under the invariant culture, so the
    /// audit text does not vary with locale; a missing value leaves its field empty, e.g. "made=;".
    /// </summary>
    internal static string Describe(Batch batch) => System.FormattableString.Invariant(
        $"no={batch.BatchNo};made={batch.ManufacturedOn?.DayNumber};expires={batch.ExpiresOn?.DayNumber};cost={batch.ReceivedCost?.ScaledUnits};mrp={batch.Mrp?.ScaledUnits};state={(int)batch.State}");
}
