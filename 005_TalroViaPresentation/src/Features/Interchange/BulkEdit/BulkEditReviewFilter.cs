using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>Which changes the bulk-edit review lists.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditReviewFilter
{
    /// <summary>All.</summary>
    All,

    /// <summary>Prices.</summary>
    Prices,

    /// <summary>Stock.</summary>
    Stock,

    /// <summary>Other.</summary>
    Other,
}
