using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>What kind of name a new-names line of the product import stands for.</summary>
[EditionFeature(Feature.CatalogInterchange)]
public enum NameKind
{
    /// <summary>Brand.</summary>
    Brand,

    /// <summary>CategoryNew.</summary>
    CategoryNew,

    /// <summary>CategorySeveral.</summary>
    CategorySeveral,

    /// <summary>Unit.</summary>
    Unit,

    /// <summary>TaxGroup.</summary>
    TaxGroup,

    /// <summary>Value.</summary>
    Value,
}
