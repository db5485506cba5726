using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>One entry of the brand list: a brand, or any brand when <paramref name="Uid"/> is null.</summary>
/// <param name="Uid">The brand; null for any brand.</param>
/// <param name="Name">The words the list shows.</param>
[EditionFeature(Feature.PrintPriceLists)]
public sealed record PriceListBrandOption(Guid? Uid, string Name)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}
