using TalroVia.Application.Parties;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>What the seller step offers: the offer-customers switch and the picker's entries.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceSellers(bool OffersCustomers, IReadOnlyList<SellerChoice> Choices);

/// <summary>A buying method ready for the capture surface — declared cash or cheque.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceBuyingMethod(string Name, int AccountCode, bool IsCash, bool IsCheque);

/// <summary>One selectable cash/cheque account in the payment control.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceBuyingAccount(Guid Uid, string Name, int Code, bool IsCash);

/// <summary>What the payment control needs.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceBuyingPayment(
    IReadOnlyList<DeviceBuyingMethod> Methods,
    IReadOnlyList<DeviceBuyingAccount> Accounts);

/// <summary>An order line still to be collected, for the order link.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceOrderLine(
    Guid LineUid, Guid ProductUid, string ProductName, int StillToCome, Money? UnitCost);

/// <summary>An unfulfilled standing order the capture can be linked under.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceOrderChoice(
    Guid OrderUid, string Number, DateOnly OrderDate, IReadOnlyList<DeviceOrderLine> Lines);

/// <summary>One captured device batch handed to the buying, its cost to land in stock at.</summary>
[EditionFeature(Feature.Devices)]
public sealed record DeviceBuyLine(
    Guid ProductUid,
    Money UnitCost,
    IReadOnlyList<DeviceUnitEntry> Devices,
    Guid? OrderLineUid = null);
