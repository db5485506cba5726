using System;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>What one reorder list page is over.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.Inventory)]
public sealed record ReorderListRequest
{
    /// <summary>The location the list is narrowed to, if any.</summary>
    public Guid? LocationUid { get; init; }

    /// <summary>Which half of reorders.</summary>
    public ReorderListFilter Filter { get; init; } = ReorderListFilter.All;

    /// <summary>The text the list is searched for; empty searches nothing.</summary>
    public string Search { get; init; } = string.Empty;

    /// <summary>Only lines for one supplier; <see langword="null"/> names no filter.</summary>
    public Guid? SupplierUid { get; init; }
}
