using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>One guarded read the print price lists page makes (the category tree, the brands, the group prices), done as <paramref name="actor"/>.</summary>
/// <typeparam name="T">What the read returns.</typeparam>
[EditionFeature(Feature.PrintPriceLists)]
public delegate Task<GuardedOutcome<T>> PriceListRead<T>(UserActor actor, CancellationToken cancellationToken);
