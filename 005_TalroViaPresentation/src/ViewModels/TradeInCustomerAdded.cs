using TalroVia.Core.Editions;
using TalroVia.Presentation.TradeIn;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Handed back when the new-customer panel creates a seller. <see cref="Seller"/> is what the
/// wizard adopts; <see cref="Cnic"/> is the national id that was keyed.
/// </summary>
/// <param name="Seller">The created seller.</param>
/// <param name="Cnic">The national id, normalised.</param>
[EditionFeature(Feature.TradeIn)]
public sealed record TradeInCustomerAdded(TradeInSeller Seller, string Cnic);
