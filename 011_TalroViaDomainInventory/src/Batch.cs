using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// Batch / lot identity — a <b>record</b>: a
/// unit of purchase/receipt, not a HAS-A aggregate (no behaviour). A product is <b>singular or
/// batched</b> (<see cref="Product.TracksBatches"/>); when batched, every batch carries expiry and
/// per-batch costing/pricing.
/// </summary>
public sealed record Batch(
    Guid Uid,
    Guid ProductUid,
    string BatchNo,
    DateOnly? ManufacturedOn,
    DateOnly? ExpiresOn,            // NULL on a non-batch-tracked product's implicit lot; required on an actual batch
    Money? ReceivedCost,
    Money? Mrp,
    Guid? SupplierUid,
    Guid? ReceiptUid,
    BatchState State);
