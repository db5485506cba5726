using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>How a picture file of the import matched a product.</summary>
[EditionFeature(Feature.CatalogInterchange)]
public enum PickKind
{
    /// <summary>Existing.</summary>
    Existing,

    /// <summary>New.</summary>
    New,

    /// <summary>Ambiguous.</summary>
    Ambiguous,

    /// <summary>Unusable.</summary>
    Unusable,
}
