using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>One option left out of the family, shown as a chip that puts it back.</summary>
/// <param name="Key">The left-out option's key, which putting it back names.</param>
/// <param name="LeftOutValues">The option's values, joined for reading.</param>
/// <param name="PutBackLabel">The accessible name of the put-back button.</param>
[EditionFeature(Feature.Variants)]
public sealed record OptionLeftOutChip(string Key, string LeftOutValues, string PutBackLabel);
