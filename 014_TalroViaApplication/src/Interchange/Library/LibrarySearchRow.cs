namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>One searched template — the library fields plus the reconciliation the operator sees.</summary>
/// <param name="InShop">This shop carries the product (it has realized its own copy of it).</param>
/// <param name="OptionCount">Options the product carries — drives the picker's visibility.</param>
/// <param name="IsLibraryItem">The row is a library catalogue item (selectable, adds the library item). False for a
/// shop-own product matched by the query without a library row-twin — it adds the shop's own product instead.</param>
[EditionFeature(Feature.LibraryCatalog)]
public sealed record LibrarySearchRow(LibraryItem Item, bool InShop, int OptionCount, bool IsLibraryItem = true);
