using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What a typed name draws: library products worth creating, and the shop's own products that
/// the name may already stand for.
/// </summary>
/// <param name="Suggestions">Library products not yet in the shop, best first.</param>
/// <param name="ExistingMatches">The shop's own products alike with the name, best first.</param>
[EditionFeature(Feature.BulkCreateFromSheet)]
public sealed record BulkCreateSuggestResult(
    IReadOnlyList<BulkCreateSuggestion> Suggestions,
    IReadOnlyList<BulkCreateExistingProduct> ExistingMatches)
{
    /// <summary>Nothing to suggest.</summary>
    public static BulkCreateSuggestResult None { get; } = new([], []);
}
