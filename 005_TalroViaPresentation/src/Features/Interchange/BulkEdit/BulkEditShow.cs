using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>Which rows the bulk-edit grid shows.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditShow
{
    /// <summary>All.</summary>
    All,

    /// <summary>Changed.</summary>
    Changed,

    /// <summary>Ticked.</summary>
    Ticked,

    /// <summary>NoPrice.</summary>
    NoPrice,
}
