namespace TalroVia.Application.Procurement;

/// <summary>
/// Books a supplier's bill for trading the system never saw arrive - the counterpart of
/// <see cref="IBillAgainstReceiptsWriter"/>, which puts a bill against goods already recorded in
/// stock. Same persistence seam: one connection, one transaction, every write audited, and the
/// synchronisation changes written in the same transaction.
/// </summary>
public interface IPurchaseBillWriter
{
    /// <summary>Validates, then persists, under the actor's own identity. Never waits on the network, and never commits a bill at an unknown cost.</summary>
    Task<TalroVia.Domain.Procurement.PurchaseOutcome> RecordAsync(Guid actorUid, RecordPurchase request,
        CancellationToken cancellationToken = default);
}
