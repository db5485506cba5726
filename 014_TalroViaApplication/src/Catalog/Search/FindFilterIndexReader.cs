using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Reads the rows the Lens filter index is built from and builds it: the products, their options, the category and brand
/// names, and the option vocabulary when there is one.
/// </summary>
public sealed class FindFilterIndexReader
{
    /// <exception cref="ArgumentNullException"><paramref name="rows"/> or <paramref name="categories"/> or <paramref name="brands"/> is null.</exception>
    public FindFilterIndexReader(
        IFindFilterRowSource rows,
        ICategoryStore categories,
        IBrandStore brands,
        IFindOptionVocabulary? options)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);

        this.rows = rows;
        this.categories = categories;
        this.brands = brands;
        this.options = options;
    }

    /// <summary>Reads the rows synchronously on the caller's thread and builds the index.</summary>
    public FindFilterIndex Read()
    {
        // The category and brand lists feed ToDictionary, which throws on a repeated uid, so the
        // stores must list each uid once.
        return FindFilterIndex.Build(new FindFilterInput(
            rows.ReadProducts(),
            rows.ReadOptions(),
            categories.List().ToDictionary(category => category.Uid, category => category.Name),
            brands.List().ToDictionary(brand => brand.Uid, brand => brand.Name),
            options?.Attributes() ?? [],
            options?.ValuesInUse() ?? []));
    }

    private readonly ICategoryStore categories;
    private readonly IBrandStore brands;
    private readonly IFindFilterRowSource rows;
    private readonly IFindOptionVocabulary? options;
}
