namespace TalroVia.Application.Procurement;

/// <summary>
/// Writes a delivery through to stock in one transaction, and annuls it in one transaction - the
/// commerce kind this section owns. Same persistence seam every sale and stock write uses: one
/// connection, one transaction, every write itemized to the actor, and the synchronisation changes
/// written in the same transaction so a delivery reports to the remote database exactly when it
/// commits and not at all when it does not.
/// </summary>
public interface IGoodsReceiptWriter
{
    /// <summary>Validates against the movement section, then persists under the actor's own identity. Never waits on the network.</summary>
    Task<TalroVia.Domain.Procurement.GoodsReceiptOutcome> ReceiveAsync(Guid actorUid, ReceiveGoods request,
        long overReceiptTolerancePercent, CancellationToken cancellationToken = default);

    /// <summary>Annuls a receipt, under the actor's own identity. Never waits on the network.</summary>
    Task<TalroVia.Domain.Procurement.GoodsReceiptVoidOutcome> VoidAsync(Guid actorUid, VoidGoodsReceipt request,
        CancellationToken cancellationToken = default);
}
