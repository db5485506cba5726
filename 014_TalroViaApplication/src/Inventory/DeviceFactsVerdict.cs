using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of saving a unit's facts; only Saved writes anything.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceFactsVerdict
{
    /// <summary>The facts were saved.</summary>
    Saved = 1,

    /// <summary>The new facts are identical to the old — nothing was journalled.</summary>
    NoChange,

    /// <summary>No unit with that serial in this shop.</summary>
    UnknownSerial,

    /// <summary>The unit is gone from the shop.</summary>
    UnitNotHeld,

    /// <summary>A selling price cannot be negative.</summary>
    PriceNegative,

    /// <summary>A minimum selling price cannot be negative.</summary>
    MinPriceNegative,

    /// <summary>Battery health is a percent.</summary>
    BatteryOutOfRange,

    /// <summary>Charge cycles cannot be negative.</summary>
    CyclesNegative,

    /// <summary>The note exceeds the 500-character limit.</summary>
    NoteTooLong,

    /// <summary>A colour, material or RAM was set on a product type that has no such fact — the brand screen is meant to offer none for that type, and the write cannot give the shop a colour it was never meant to hold.</summary>
    FactNotForType,

    /// <summary>The value is not among the words this shop's own <c>device_condition</c> field table offers — spelling is the shop's to change, but a set that no longer includes 'used' or 'fair' stops being a condition any screen in this product knows how to say.</summary>
    ConditionInvalid,

    /// <summary>A cover length or note was given on a unit whose product form does not cover a device — a product that covers a cup holder has no such promise to record, and the facts screen is only meant to offer these fields for one that does.</summary>
    WarrantyNotUsed,

    /// <summary>The product form records no kind of warranty of its own — refused rather than handing the movement table a guess.</summary>
    WarrantyNotANewDeviceCover,

    /// <summary>The cover was already worked out or claimed; outcomes are read from the document, not from these facts any more.</summary>
    WarrantyAlreadyEnded,

    /// <summary>The length runs past what the product offers — a plain write, which has no trade-in cover to be allowed past it by.</summary>
    WarrantyBeyondLength,

    /// <summary>The unit has a cheaper path kept — a plain write would sell every path below it at the one price, and the minimum-selling-price screen is the only way to give each path its own limit.</summary>
    MinPriceAbovePrice
}
