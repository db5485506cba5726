namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;

/// <summary>
/// Which returnable bill the page asks for by its identity, the supplier's own bill the goods go
/// back against.
/// </summary>
/// <param name="BillUid">The bill's identity.</param>
[EditionFeature(Feature.PurchaseReturns)]
public readonly record struct ReturnableBillReference(Guid BillUid);
