using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>What the catalogue library page shows.</summary>
[EditionFeature(Feature.CatalogInterchange)]
public enum LibraryPageState
{
    /// <summary>Loading.</summary>
    Loading,

    /// <summary>Ready.</summary>
    Ready,

    /// <summary>Empty.</summary>
    Empty,

    /// <summary>Failed.</summary>
    Failed,

    /// <summary>ClientComputer.</summary>
    ClientComputer,
}
