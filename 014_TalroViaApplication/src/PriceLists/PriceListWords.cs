using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>Every word the layout could print.</summary>
/// <param name="NoCategory">The heading used when a category has no name — the empty string in the data model.</param>
[EditionFeature(Feature.Core)]
public sealed record PriceListWords(
    string ShopName,
    string Title,
    string NoteIncludesTax,
    string NoteSomeExcludeTax,
    string DateLine,
    string PageOf,
    string PerUnit,
    string NoCategory);
