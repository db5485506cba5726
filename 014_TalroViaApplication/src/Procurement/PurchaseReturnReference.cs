namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;

/// <summary>
/// Which purchase return the page asks for by its identity.
/// </summary>
/// <param name="ReturnUid">The return's identity.</param>
[EditionFeature(Feature.PurchaseReturns)]
public readonly record struct PurchaseReturnReference(Guid ReturnUid);
