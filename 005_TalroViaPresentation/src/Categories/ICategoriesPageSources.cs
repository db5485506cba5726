using System;
using System.Collections.Generic;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Categories;

/// <summary>What the categories page reads beyond the catalogue operations: the tax catalogue and
/// the products a category holds (for the move-then-archive step).</summary>
public interface ICategoriesPageSources
{
    IProductTaxRates TaxRates { get; }

    IReadOnlyList<Guid> ProductsToMoveFrom(Guid categoryUid);

    void TaxCatalogueChanged();
}
