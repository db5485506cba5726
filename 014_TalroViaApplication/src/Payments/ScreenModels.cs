using System;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Payments;

// --- The intake checklist, carried into the ticket -------------------------

/// <summary>
/// A trade-in's intake record carried from the modal into the ticket: the
/// product it credits, the identified device the checklist was recorded
/// against, the seller who owns the device (server-resolved from the
/// supplied CNIC), the agreed Money value, who approved it and the product
/// name.
///
/// The value is Money in the store currency, fixed when the line is
/// added, so a later price-list change doesn't move what the customer
/// was quoted.
///
/// A line only exists with the seller resolved: the cashier gives the CNIC,
/// the server matches or creates the customer, and the line carries the id.
/// Nothing requires a linked loyalty account — trade-ins happen to people
/// with no history.
/// </summary>
public sealed record TradeInEntry(
    Guid                 ProductUid,
	DeviceUnitEntry      Device,
	Guid                 SellerCustomerUid,
	string               SellerCnic,
	Money                Value,
	Guid?                ApprovedByUid,
	string               ProductName)
{
	/// <summary>The device's primary (first) code, for receipts and the
	/// cart row; empty when the device has no codes.</summary>
	public string PrimaryCode => Device.Codes is { Count: > 0 } codes
		? codes[0].Code
		: string.Empty;

	/// <summary>The device's shown name, variant and colour, echoed for downstream
	/// display. Carried rather than re-fetched because the sale completes long
	/// after the checklist closed; may be null.</summary>
	public TradeInDisplayFacts? Display { get; init; }
}

/// <summary>
/// The display-only facts about a trade-in carried from the checklist into the
/// ticket, so the receipt, cart row and held-sale row can show what the device
/// actually is instead of the stock SKU it credits. Display only, deliberately:
/// what was offered is <see cref="TradeInEntry.Value"/>, never a recomputation
/// from these.
/// </summary>
public sealed record TradeInDisplayFacts(
	string      Name,
	string      Variant,
	DeviceType  Type,
	string      ImageHash,
	string      TileColour);
