namespace TalroVia.Application.Procurement;

/// <summary>Annuls a receivable bill together with the money it moved, in the bills' one transaction.</summary>
public interface IPurchaseBillVoidWriter
{
    /// <summary>Validates, then persists, under the actor's own identity. Never waits on the network.</summary>
    Task<TalroVia.Domain.Procurement.BillVoidOutcome> VoidAsync(Guid actorUid, VoidPurchaseBill request,
        CancellationToken cancellationToken = default);
}
