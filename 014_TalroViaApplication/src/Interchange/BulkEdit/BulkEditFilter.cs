using System;
using System.Collections.Generic;

using TalroVia.Core.Editions;
using TalroVia.Application.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Which rows a worksheet carries.</summary>
/// <remarks>Every dimension is optional and they compose by AND, and identity is by uid throughout. Stocks is multi-select the way <see cref="ProductStockFilter"/> defines it, and an empty list clears the filter.</remarks>
[EditionFeature(Feature.ImportExport)]
public sealed record BulkEditFilter
{
    /// <summary>Only products carrying one of these categories.</summary>
    public IReadOnlyList<Guid> CategoryUids { get; init; } = Array.Empty<Guid>();

    /// <summary>Only products carrying one of these brands; the same rule as <see cref="CategoryUids"/>.</summary>
    public IReadOnlyList<Guid> BrandUids { get; init; } = Array.Empty<Guid>();

    /// <summary>Which stock conditions to keep.</summary>
    public IReadOnlyList<ProductStockFilter> Stocks { get; init; } = Array.Empty<ProductStockFilter>();

    /// <summary>Option-group uid to the value uids chosen under it.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> OptionValues { get; init; } = new Dictionary<Guid, IReadOnlyList<Guid>>();

    /// <summary>True to keep the archived rows listed.</summary>
    public bool IncludeArchived { get; init; }

    /// <summary>True reverses the filter.</summary>
    public bool Exclude { get; init; }

    /// <summary>True when nothing narrows the catalogue and the worksheet is to carry every product.</summary>
    public bool IsEmpty => CategoryUids.Count == 0 && BrandUids.Count == 0
        && !Exists(Stocks, stock => stock != ProductStockFilter.Any)
        && !Exists(OptionValues.Values, values => values.Count > 0);

    /// <summary>
    /// This returns false for an empty source, so an empty Stocks list or an empty OptionValues map
    /// counts as not narrowing.
    /// </summary>
    private static bool Exists<T>(IEnumerable<T> source, Func<T, bool> predicate)
    {
        // It stops at the first match, so the predicate is not called on later items.
        foreach (var item in source)
            if (predicate(item))
                return true;

        // IsEmpty looks only at the narrowing lists. IncludeArchived and Exclude do not affect it,
        // so an empty filter with Exclude set still reports IsEmpty. A Stocks list holding only
        // All, or option groups mapped to empty value lists, also count as empty.
        return false;
    }
}

/// <summary>One value a column may be set to.</summary>
[EditionFeature(Feature.ImportExport)]
public sealed record BulkEditOptionValue(Guid Uid, string Name);

/// <summary>A qualifier's option group — the name a qualified column is headed by and the values it may be set to.</summary>
[EditionFeature(Feature.ImportExport)]
public sealed record BulkEditOptionGroup(Guid Uid, string Name, IReadOnlyList<BulkEditOptionValue> Values);
