using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Puts a supplier's bill against goods the system already recorded in stock - the goods-first
/// workflow, the counterpart of <see cref="IPurchaseBillWriter"/>, which books trading the system
/// never saw arrive. Same persistence seam: one connection, one transaction, every write audited,
/// and the synchronisation changes written in the same transaction.
/// </summary>
[EditionFeature(Feature.PurchaseBookkeeping)]
public interface IBillAgainstReceiptsWriter
{
    /// <summary>Validates, then persists, under the actor's own identity. Never waits on the network, and never commits a bill at an unknown cost.</summary>
    Task<EnterBillOutcome> EnterAsync(Guid actorUid, EnterBill request,
        CancellationToken cancellationToken = default);
}
