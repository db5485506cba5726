using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>Two option rows side by side, read across then down; the right one is missing on an odd last line.</summary>
/// <param name="Left">The left row.</param>
/// <param name="Right">The right row; null on an odd last line.</param>
[EditionFeature(Feature.Variants)]
public sealed record OptionRowPair(OptionRowModel Left, OptionRowModel? Right)
{
    /// <summary>Whether the pair has a right row.</summary>
    public bool HasRight => Right is not null;
}
