using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Writes a supplier return through to stock in one transaction - the commerce kind that books a purchase
/// on the way out: the goods leave, what the receipt said they cost leaves the goods account, the input
/// tax leaves recoverable, and the supplier's invoice is reduced by what they owe.
/// </summary>
[EditionFeature(Feature.ReturnToSupplier)]
public interface IReturnToSupplierWriter
{
    /// <summary>
    /// Validates, then books the return under the actor's identity in one transaction.
    /// </summary>
    Task<TalroVia.Domain.Procurement.ReturnToSupplierOutcome> ReturnAsync(Guid actorUid,
        ReturnGoodsToSupplier request, CancellationToken cancellationToken = default);
}
