using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// One priced item the pull would change — old labels beside new
/// (item-library pull; preview).
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryPriceChangeRow(string Name,
    string OldHint, string NewHint, string OldMrp, string NewMrp,
    string ShopPrice);
