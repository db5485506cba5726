using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

public readonly record struct StockDocumentRef(StockSourceType Type, Guid Uid);

/// <summary>
/// Display number and note of a stock source document.
/// </summary>
public sealed record StockDocumentFacts(string Number, string Note);

public sealed record StockProductName(string Name, string Sku);

public static class MovementBuckets
{
    /// <summary>
    /// Any reason not listed here, including ones added later, is classed as adjusted.
    /// </summary>
    private static MovementBucket ByReason(MovementReason reason)
        => reason switch
        {
            MovementReason.PurchaseReceipt
                or MovementReason.OpeningStock
                or MovementReason.AssemblyProduce => MovementBucket.Received,
            MovementReason.Sale
                or MovementReason.VoidReversal => MovementBucket.Sold,
            MovementReason.SaleReturn
                or MovementReason.PurchaseReturn => MovementBucket.Returned,
            MovementReason.TransferOut
                or MovementReason.TransferIn
                or MovementReason.TransferLoss => MovementBucket.Transferred,
            _ => MovementBucket.Adjusted
        };

    /// <summary>
    /// Classifies one movement row. <see cref="MovementReason.VoidReversal"/> is refined by its
    /// source document: a <see cref="StockSourceType.PurchaseReceipt"/> row is <see cref="MovementBucket.Returned"/>,
    /// and a <see cref="StockSourceType.Sale"/> row is the inventory restore of a void, so it is
    /// <see cref="MovementBucket.Received"/>. Transfer voids remain transfer movements.
    /// </summary>
    public static MovementBucket BucketOf(MovementReason reason, StockSourceType sourceType)
    {
        // A sale void restores stock, so its correction row counts as received even though its
        // reason alone would place it under sold.
        if (reason == MovementReason.VoidReversal && sourceType == StockSourceType.Sale)
        {
            return MovementBucket.Received;
        }

        // A purchase void sends stock back, so its correction row counts as returned; every other
        // combination falls through to the reason mapping.
        return reason == MovementReason.VoidReversal && sourceType == StockSourceType.PurchaseReceipt
            ? MovementBucket.Returned
            : ByReason(reason);
    }
}

/// <summary>
/// Bucket is stored alongside Reason and SourceType so callers need not reclassify; UnitCost and
/// CostEffect may be null.
/// </summary>
public sealed record StockMovementRow(
	Guid EntryUid,
	DateTimeOffset OccurredAt,
	DateOnly BusinessDay,
	Guid LocationUid,
	MovementReason Reason,
	MovementBucket Bucket,
	StockSourceType SourceType,
	Guid SourceUid,
	string DocumentNumber,
	Guid UserUid,
	string UserName,
	Quantity Change,
	Quantity Balance,
	string Note,
	Money? UnitCost,
	Money? CostEffect);
