using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>The price list setups the signed-in person saved.</summary>
[EditionFeature(Feature.PrintPriceLists)]
public interface IPriceListSetups
{
    /// <summary>The saved setups; empty when there are none or nobody is signed in.</summary>
    IReadOnlyList<PriceListSetup> Read();

    /// <summary>Replaces the saved setups; false when they could not be kept.</summary>
    bool Write(IReadOnlyList<PriceListSetup> setups);
}
