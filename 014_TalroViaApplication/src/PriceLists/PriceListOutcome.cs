using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>Everything the handler shows and counts, gathered in one place: the verdict, the laid-out <see cref="Document"/>, the products that matched with their prices, the counts per category and the products that are printed, left out or have no price.</summary>
[EditionFeature(Feature.Printing)]
public sealed record PriceListOutcome(
    PriceListVerdict Verdict,
    PriceListDocument? Document,
    IReadOnlyList<PriceListEntry> Matching,
    IReadOnlyDictionary<Guid, int> CategoryCounts,
    int UncategorisedCount,
    int Included,
    int LeftOut,
    int WithoutPrice,
    IReadOnlyList<PriceListUnsupported> Unsupported)
{
  /// <summary>
  /// A refusal carries no document and empty lists and counts, so callers can read every count
  /// without a null check; only Document is null.
  /// </summary>
  public static PriceListOutcome Refused(PriceListVerdict verdict) => new(verdict, null, Array.Empty<PriceListEntry>(), new Dictionary<Guid, int>(), 0, 0, 0, 0, Array.Empty<PriceListUnsupported>());
}
