using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// One loaded page of the Library — the grid's page plus the per-item
/// <see cref="LibraryItemFacts"/> its cells were decided from: a pure
/// composition root, nothing of its own.
/// </summary>
[EditionFeature(Feature.CatalogueInterchange)]
public sealed record LibraryPage(
	LibrarySearchResult Result,
	IReadOnlyDictionary<Guid, LibraryItemFacts> Facts);
