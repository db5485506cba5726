using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// A trade-in device as the customer display draws it.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayTradeInDevice(
    string Name,
    string Variant,
    string ShortName,
    DeviceType Type,
    DeviceCondition? Condition,
    string ImageHash,
    string TileColour);

/// <summary>
/// One device taken in trade, with the last four digits of its IMEI and its ordinal.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayTradeInTaking(
    CustomerDisplayTradeInDevice Device,
    string ImeiLast4,
    int Ordinal = 1);

/// <summary>
/// The trade-ins shown beside the cart: how many, and up to three of the devices.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayTradeIns(
    int Count,
    CustomerDisplayTradeInDevice First,
    CustomerDisplayTradeInDevice? Second,
    CustomerDisplayTradeInDevice? Third);
