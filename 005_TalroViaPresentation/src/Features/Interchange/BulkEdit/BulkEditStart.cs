using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>Where a bulk edit takes its products from.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditStart
{
    /// <summary>AllActive.</summary>
    AllActive,

    /// <summary>Filter.</summary>
    Filter,

    /// <summary>Codes.</summary>
    Codes,

    /// <summary>Supplier.</summary>
    Supplier,

    /// <summary>Document.</summary>
    Document,

    /// <summary>Import.</summary>
    Import,

    /// <summary>Worklist.</summary>
    Worklist,
}
