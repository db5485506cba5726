using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>What to search and how to page — the provider's query.</summary>
/// <param name="Term">The searched text; empty lists the selectable customers under the filter.</param>
/// <param name="Filter">Which side of the archive to list.</param>
/// <param name="IncludeArchived">Whether the search widens to archived (non-selectable) customers — the Customers screen's Archived/All buttons.</param>
/// <param name="Order">The ordering key.</param>
/// <param name="Descending">True for descending.</param>
/// <param name="Limit">Page size — the picker renders a page at a time, not the full book.</param>
/// <param name="Offset">How many to skip — the next page's offset.</param>
public sealed record CustomerBookSearch
{
    /// <summary>The searched text; empty asks for the unsearched list.</summary>
    public string Term { get; init; } = string.Empty;

    /// <summary>Which side of the archive to list.</summary>
    public CustomerBookFilter Filter { get; init; }

    /// <summary>Whether the search widens to include archived (non-selectable) customers; defaults to selectable only.</summary>
    public bool IncludeArchived { get; init; }

    /// <summary>The ordering key.</summary>
    public CustomerBookOrder Order { get; init; }

    /// <summary><c>false</c> only for the reverse direction, never the picker's default.</summary>
    public bool Descending { get; init; } = true;

    /// <summary>Page size; 25 rows by default.</summary>
    public int Limit { get; init; } = 25;

    /// <summary>Rows to skip; the next page's offset.</summary>
    public int Offset { get; init; }
}
