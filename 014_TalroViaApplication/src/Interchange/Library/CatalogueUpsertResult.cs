/*
 * Immutable record summarising one catalogue upsert: the source id, an update flag with an
 * optional previous version, per-outcome item counts and price changes.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

[EditionFeature(Feature.CatalogueLibrary)]
public sealed record CatalogueUpsertResult(
    Guid SourceUid,
    bool IsUpdate,
    string? PreviousVersion,
    int Added,
    int Updated,
    int Discontinued,
    int Unchanged,
    int AlreadyInShop,
    IReadOnlyList<LibraryPriceChange> PriceChanges);
