using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>Which dialog the print price lists page has open.</summary>
[EditionFeature(Feature.PrintPriceLists)]
public enum PriceListDialog
{
    /// <summary>None.</summary>
    None,

    /// <summary>Choose.</summary>
    Choose,

    /// <summary>Subcategories.</summary>
    Subcategories,
}
