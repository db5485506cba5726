using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.PriceLists;

/// <summary>What the operator asks for on the price-list page.</summary>
[EditionFeature(Feature.Core)]
public sealed record PriceListRequest(
    Guid GroupUid,
    PriceListScope Scope,
    bool ByCategory,
    PriceListWords Words,
    IValueFormatter Formatter,
    PriceListAction Action = PriceListAction.Preview)
{
    /// <summary>Called with the bytes of the finished document. The page supplies it, so this type depends
    /// on no UI.</summary>
    public Func<byte[], CancellationToken, Task<bool>>? Save { get; init; }
}

/// <summary>One catalogued product as the builder saw it before any page was laid out.</summary>
[EditionFeature(Feature.Core)]
public sealed record PriceListEntry(
    Guid ProductUid,
    string Name,
    string Category,
    string UnitShort,
    string Price,
    bool LeftOut);

/// <summary>A piece of text the price list reports as unsupported, with the characters concerned.</summary>
[EditionFeature(Feature.Core)]
public sealed record PriceListUnsupported(Guid? ProductUid, string Text, string Characters);
