/*
 * Defines the records for a catalog filter search: a query of optional criteria, and flat product,
 * option, attribute and value rows bundled as one input.
 */
using System;
using System.Collections.Generic;

namespace TalroVia.Application.Catalog.Search;

public sealed record FindFilterQuery(
    string? Category,
    string? Brand,
    decimal? PriceFrom,
    decimal? PriceTo,
    IReadOnlyList<FindOptionPick> Options)
{
    /// <summary>
    /// True once any criterion is set: one non-null field or at least one option pick is enough, so
    /// a query with all nulls and no picks yields false.
    /// </summary>
    public bool StartsSearch =>
        Category != null || Brand != null || PriceFrom != null
        || PriceTo != null || Options.Count > 0;
}

public readonly record struct FindProductRow(
    Guid Uid,
    Guid? ParentUid,
    Guid? CategoryUid,
    Guid? BrandUid,
    decimal? Price,
    string Name);

public readonly record struct FindOptionRow(
    Guid ProductUid,
    Guid AttributeUid,
    Guid ValueUid);

public readonly record struct FindAttributeRow(Guid Uid, string Name);

public readonly record struct FindValueRow(
    Guid Uid,
    Guid AttributeUid,
    string Name);

public sealed record FindFilterInput(
    IReadOnlyList<FindProductRow> Products,
    IReadOnlyList<FindOptionRow> Options,
    IReadOnlyDictionary<Guid, string> Categories,
    IReadOnlyDictionary<Guid, string> Brands,
    IReadOnlyList<FindAttributeRow> Attributes,
    IReadOnlyList<FindValueRow> Values);
