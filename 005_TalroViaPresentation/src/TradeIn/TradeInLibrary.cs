/*
 * Immutable records for the trade-in feature's products, brands, creation results and library
 * suggestions, each tagged with the TradeIn edition feature.
 */
using TalroVia.Application.Payments;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.TradeIn;

[EditionFeature(Feature.TradeIn)]
public sealed record TradeInProduct(Guid Uid, string Name, string Detail,
    DeviceType Type, bool HasVariants)
{
    /// <summary>
    /// Any non-empty Detail makes the product a variant; a null Detail would throw here.
    /// </summary>
    public bool IsVariant => Detail.Length > 0;
    public string ImageHash { get; init; } = string.Empty;
    public string TileColour { get; init; } = string.Empty;
    /// <summary>
    /// Built anew on each read from the product's current values.
    /// </summary>
    public TradeInDisplayFacts DisplayFacts => new(Name, Detail, Type,
        ImageHash, TileColour);
}

[EditionFeature(Feature.TradeIn)]
public sealed record TradeInBrand(Guid Uid, string Name);

[EditionFeature(Feature.TradeIn)]
public sealed record TradeInProductCreation(TradeInProduct? Product,
    TradeInProductRefusal Refusal, string Message = "");

[EditionFeature(Feature.TradeIn)]
public sealed record TradeInLibraryItem(Guid ItemUid, string Name, string Detail,
    string MarkText, bool IsFamily);

[EditionFeature(Feature.TradeIn)]
public sealed record TradeInLibrarySuggestions(
    IReadOnlyList<TradeInLibraryItem> Items, string HeaderText)
{
    /// <summary>
    /// A single shared empty instance with no items and an empty header.
    /// </summary>
    public static TradeInLibrarySuggestions None { get; } = new([], string.Empty);
}
