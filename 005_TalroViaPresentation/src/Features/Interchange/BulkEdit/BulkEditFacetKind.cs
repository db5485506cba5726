using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>What a bulk-edit filter picker narrows the products by.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditFacetKind
{
    /// <summary>Category.</summary>
    Category,

    /// <summary>Brand.</summary>
    Brand,

    /// <summary>OptionValue.</summary>
    OptionValue,

    /// <summary>Stock.</summary>
    Stock,
}
