using System;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The catalogue state every place that searches products looks at: the current catalogue, the Lens filter index, and
/// whether the catalogue is behind.
/// </summary>
public interface ISearchCatalogueHost
{
    /// <summary>The catalogue searches read.</summary>
    ProductSearchCatalogue Current { get; }

    /// <summary>
    /// The Lens filter index. The empty index by default.
    /// </summary>
    FindFilterIndex FindFilters => FindFilterIndex.Empty;

    /// <summary>
    /// Raised after <see cref="FindFilters"/> is republished. Does nothing by default.
    /// </summary>
    event EventHandler FindFiltersPublished
    {
        // The default accessors drop every handler, so a host that keeps the default never raises
        // this event.
        add { }
        remove { }
    }

    /// <summary>Asks for the filter index to be built again. Does nothing by default.</summary>
    void RetryFilterBuild()
    {
    }

    /// <summary>
    /// The Lens filter index a search reads; <see cref="FindFilters"/> by default.
    /// </summary>
    FindFilterIndex FindFiltersForSearch()
    {
        // A host may override this to hand searches a different index than the published one; by
        // default they are the same.
        return FindFilters;
    }

    /// <summary>Whether the catalogue is behind the store; <c>false</c> by default.</summary>
    bool IsBehind => false;

    /// <summary>Asks for the catalogue to be rebuilt now. Does nothing by default.</summary>
    void RebuildNow()
    {
    }
}
