using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>What one save of the variant grid came to: all rows or none.</summary>
/// <param name="Saved">How many variants were written.</param>
/// <param name="NoChange">How many rows matched what was stored.</param>
/// <param name="SavedUids">The variants written.</param>
/// <param name="Refusals">The rows that blocked the save; any refusal means nothing was written.</param>
/// <param name="Noted">Written variants whose reorder levels could not be saved.</param>
[EditionFeature(Feature.Variants)]
public sealed record VariantGridOutcome(
    int Saved,
    int NoChange,
    IReadOnlyList<Guid> SavedUids,
    IReadOnlyList<VariantGridRefusal> Refusals,
    IReadOnlyList<Guid>? Noted = null)
{
    /// <summary>A save with no rows: nothing written, nothing refused.</summary>
    public static VariantGridOutcome Nothing { get; } = new(0, 0, [], []);
}
