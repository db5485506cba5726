using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Per-group matching counts for the filter being built in the Bulk Product
/// Edit modal — the numbers shown next to each checkbox in stats mode (v1.1.6).
///
/// Computed over the ACTIVE product universe (not pack components), with the
/// whole cascading filter applied — except each group is counted under the
/// filter with that group's own selection removed, so the counts reveal how
/// many products you'd add before you click a checkbox ("what if I also pick
/// T-Shirt?"). The dimensions therefore do not necessarily sum to
/// <see cref="Total"/>: a product in two selected categories counts in both.
/// Query results only — never persisted.
/// </summary>
[EditionFeature(Feature.BulkProductEditing)]
public sealed record BulkEditFilterFacets(
    int Total,
    IReadOnlyDictionary<Guid, int> Categories,
    IReadOnlyDictionary<Guid, int> Brands,
    IReadOnlyDictionary<ProductStockFilter, int> Stocks,
    IReadOnlyDictionary<Guid, int> OptionValues,
    /// <summary>
    /// Active products in the shop before any filter — the denominator for the
    /// "Others" stat (v1.1.9). 0 when not computed (the Products table then
    /// falls back to plain counts).
    /// </summary>
    int Universe = 0)
{
    /// <summary>Universe minus Total — the "Others" stat: products outside the current filter.</summary>
    public int Others => Universe - Total;
}
