namespace TalroVia.Application.Procurement;

/// <summary>Writes purchase orders and drafts, one transaction each - ordering places no stock, so there is no movement to write alongside a receipt.</summary>
public interface IPurchaseOrderWriter
{
    /// <summary>Validates, then persists a draft under the actor's identity. Never waits on the network.</summary>
    Task<TalroVia.Domain.Procurement.PurchaseOrderOutcome> SaveDraftAsync(Guid actorUid, PurchaseOrderDraft draft,
        CancellationToken cancellationToken = default);

    /// <summary>Sends or cancels, validated against the current state under the same actor's identity.</summary>
    Task<TalroVia.Domain.Procurement.PurchaseOrderOutcome> ActAsync(Guid actorUid, PurchaseOrderAct act,
        CancellationToken cancellationToken = default);
}
