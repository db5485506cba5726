using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Inventory;

namespace TalroVia.Presentation.ViewModels;

// The pieces of the serial page's product search: the places a product is picked
// from, the phone families it shows, and the sources that read them.

/// <summary>
/// The fields a serial product's offer prints: the serial number, the IMEI2, the
/// code and detail pieces, the note and the price.
/// </summary>
[EditionFeature(Feature.GeneratedCodes)]
public readonly record struct SerialOfferViewModel(
    string SerialNo,
    string Imei2,
    string CodeLead,
    string CodeKey,
    string CodeTail,
    string DetailLead,
    string Note,
    string DetailTail,
    string PriceText)
{
    /// <summary>True when an IMEI2 line is to print.</summary>
    public bool HasImei2 => !string.IsNullOrEmpty(Imei2);

    /// <summary>True when a note is entered.</summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);
}

/// <summary>One model of a phone series, as the combobox lists it under the product.</summary>
[EditionFeature(Feature.GeneratedCodes)]
public sealed record SerialVariantChoice(
    Guid ProductUid,
    string Name,
    Money? SellingPrice,
    Money? MinPrice = null,
    Money? Cost = null,
    IReadOnlyList<WarrantyCover>? Covers = null,
    DeviceType? DeviceType = null,
    DevicePriceCeiling? Ceiling = null);

/// <summary>A phone product and its models, as the serial page's product search lists them.</summary>
[EditionFeature(Feature.GeneratedCodes)]
public sealed record SerialProductFamily(
    Guid MainUid,
    string Name,
    DeviceType DeviceType,
    Money? SellingPrice,
    IReadOnlyList<SerialVariantChoice> Variants,
    Guid? PickedVariantUid = null,
    Money? MinPrice = null,
    Money? Cost = null,
    IReadOnlyList<WarrantyCover>? Covers = null,
    DevicePriceCeiling? Ceiling = null)
{
    /// <summary>True when the family has more than the main product.</summary>
    public bool HasVariants => Variants.Count > 0;
}

/// <summary>A place the search lists.</summary>
[EditionFeature(Feature.GeneratedCodes)]
public sealed record SerialPlaceChoice(Guid? Uid, string Name)
{
    /// <summary>The place's own name is what the combobox shows.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// The serial page's reads a serial product needs — the product family, and the
/// places with their default.
/// </summary>
[EditionFeature(Feature.GeneratedCodes)]
public interface ISerialPageSources
{
    /// <summary>
    /// Reads the phone family behind a product key, with its models, prices and warranty covers.
    /// Variants may be empty, and HasVariants is then false, meaning the family lists only the main
    /// product under MainUid. PickedVariantUid, MinPrice, Cost, Covers and Ceiling are all optional
    /// and default to null, so callers must handle a family that carries none of them, while
    /// DeviceType and Variants are always supplied.
    /// </summary>
    SerialProductFamily ReadFamily(Guid productUid);

    /// <summary>The places the search lists.</summary>
    IReadOnlyList<SerialPlaceChoice> Locations();

    /// <summary>The default place's key.</summary>
    Guid DefaultLocation();

    /// <summary>The library the product is keyed from, when there is one.</summary>
    ILibraryPicking? Library => null;

    /// <summary>The product search, when there is one.</summary>
    IProductPicking? Picking => null;
}
