/*
 * Immutable request records describe an item to add from a reference library, including its
 * optional lots, options, stock levels, and per-pack prices and sizes, and every record carries
 * the Barcodes edition-feature attribute.
 */
namespace TalroVia.Application.Interchange.Library;

using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
#pragma warning disable CS1591

[EditionFeature(Feature.Barcodes)]
public sealed record AddLibraryLot(
    string LotNumber,
    DateOnly? ExpiresOn,
    decimal Quantity);

[EditionFeature(Feature.Barcodes)]
public sealed record AddLibraryLevels(
    decimal? WarnAt,
    decimal? ReorderAt,
    decimal? OrderQuantity)
{
    /// <summary>
    /// True only when all three levels are null, so a level set to zero still counts as present.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            return WarnAt is null && ReorderAt is null && OrderQuantity is null;
        }
    }

    /// <summary>
    /// A null level fails the `is &lt; 0` pattern, so only set values trip this, e.g. WarnAt = -1
    /// gives true.
    /// </summary>
    public bool IsNegative
    {
        get
        {
            return WarnAt is < 0 || ReorderAt is < 0 || OrderQuantity is < 0;
        }
    }
}

[EditionFeature(Feature.Barcodes)]
public sealed record AddLibraryOption(
    Guid ItemUid,
    decimal SellingPrice,
    decimal? Mrp = null,
    decimal? Cost = null,
    decimal? MinimumPrice = null,
    decimal? OpeningStock = null,
    AddLibraryLevels? Levels = null);

/// <summary>
/// Unlike AddLibraryOption, SellingPrice here may be null.
/// </summary>
[EditionFeature(Feature.Barcodes)]
public sealed record AddLibraryItem(
    Guid ItemUid,
    decimal? SellingPrice,
    decimal? OpeningStock = null,
    decimal? Cost = null,
    decimal? Mrp = null,
    decimal? MinimumPrice = null,
    string PackUnit = "",
    IReadOnlyList<AddLibraryLot>? Lots = null,
    IReadOnlyList<AddLibraryOption>? Options = null,
    AddLibraryLevels? Levels = null,
    IReadOnlyDictionary<string, decimal>? PackPrices = null,
    IReadOnlyDictionary<string, long>? PackSizes = null);

#pragma warning restore CS1591
