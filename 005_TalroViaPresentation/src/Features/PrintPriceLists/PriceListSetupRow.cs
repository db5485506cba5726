using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>One saved setup in the setups list: the setup, its name, and the remove button's name.</summary>
/// <param name="Setup">The saved setup.</param>
/// <param name="RemoveText">The accessible name of the button that removes it.</param>
[EditionFeature(Feature.PrintPriceLists)]
public sealed record PriceListSetupRow(PriceListSetup Setup, string RemoveText)
{
    /// <summary>The setup's name.</summary>
    public string Name => Setup.Name;
}
