using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The print designs a till ships with, as data rather than as code. The general designs
/// come from <see cref="All"/>; the designs for particular kinds of shop come from their own
/// lists and never print by default.
/// </summary>
[EditionFeature(Feature.BarcodeAndLabels)]
public static class ShippedLabelDesigns
{
	/// <summary>The preset code of the classic 50 by 25 shelf ticket.</summary>
	public const string ClassicPresetCode = "design.classic";

	/// <summary>The preset code of the shelf-edge ticket.</summary>
	public const string ShelfEdgePresetCode = "design.shelf";

	/// <summary>The preset code of a promotional price flash.</summary>
	public const string PromotionPresetCode = "design.promo";

	/// <summary>The preset code of a size-code wardrobe ticket.</summary>
	public const string SizeCodePresetCode = "design.sizecode";

	/// <summary>The preset code of a size-in-words wardrobe ticket.</summary>
	public const string SizeWordsPresetCode = "design.sizewords";

	/// <summary>The preset code of an electronics ticket on 50 by 25 stock.</summary>
	public const string Electronics25PresetCode = "design.electronics25";

	/// <summary>The preset code of an electronics ticket with room for a warranty line.</summary>
	public const string Electronics30PresetCode = "design.electronics30";

	/// <summary>The preset code of a mobile-phone ticket.</summary>
	public const string PhonePresetCode = "design.phone";

	/// <summary>The preset code of a deli or butcher-counter ticket.</summary>
	public const string WeighedPresetCode = "design.weighed";

	/// <summary>The preset code of a grocery batch and expiry ticket.</summary>
	public const string BatchExpiryPresetCode = "design.batchexpiry";

	/// <summary>
	/// Every general design a till ships, stable between builds: the preset code is what a
	/// shop's shipped row is matched by, and the design the shop defaults to is the first here.
	/// </summary>
	public static IReadOnlyList<LabelDesign> All() =>
	[
		// The classic, and it defaults.
		new(Uid(1), "Classic", LabelFormat.Classic, "50x25",
			Choices(), ClassicPresetCode, IsDefault: true),

		// SHELF EDGE, on 80 by 40 stock.
		new(Uid(2), "Shelf edge", LabelFormat.ShelfEdge, "shelf80x40",
			Choices(), ShelfEdgePresetCode),

		// PROMOTION. A separate design rather than a toggle on the ticket.
		new(Uid(5), "Promotion", LabelFormat.Promotion, "50x25",
			PromotionChoices(), PromotionPresetCode),
	];

	/// <summary>The two wardrobe designs - a separate list so only an apparel shop is given them.</summary>
	public static IReadOnlyList<LabelDesign> ForApparel() =>
	[
		new(Uid(3), "Size code", LabelFormat.SizeCode, "50x25",
			SizeChoices(), SizeCodePresetCode),
		new(Uid(4), "Size in words", LabelFormat.SizeWords, "50x25",
			SizeChoices(), SizeWordsPresetCode),
	];

	/// <summary>The electronics designs - a separate list so only an electronics shop is given them.</summary>
	public static IReadOnlyList<LabelDesign> ForElectronics() =>
	[
		// ELECTRONICS, one per stock size. The model number rides the Variant field.
		new(Uid(6), "Electronics 50 x 25", LabelFormat.Electronics, "50x25",
			ElectronicsChoices(LabelShownField.Name, LabelShownField.Variant, LabelShownField.Serial,
				LabelShownField.Price),
			Electronics25PresetCode),
		// The taller sheet adds the brand and the warranty.
		new(Uid(7), "Electronics 50 x 30", LabelFormat.Electronics, "50x30",
			ElectronicsChoices(LabelShownField.Name, LabelShownField.Brand, LabelShownField.Variant,
				LabelShownField.Serial, LabelShownField.Warranty, LabelShownField.Price),
			Electronics30PresetCode),

		// MOBILE PHONE. One variant per handset, so the variant is the colour and storage;
		// the IMEI and the device facts are printed alongside.
		new(Uid(8), "Mobile phone", LabelFormat.Phone, "50x30",
			new LabelChoices(
				new[] { LabelShownField.Name, LabelShownField.Variant, LabelShownField.Imei,
					LabelShownField.DeviceFacts, LabelShownField.Price },
				LabelTextSize.Medium, LabelCodeValue.Barcode, false, LabelCodeValue.Barcode),
			PhonePresetCode),
	];

	/// <summary>The deli design - a separate list so only a shop selling weighed goods is given it.</summary>
	public static IReadOnlyList<LabelDesign> ForWeighed() =>
	[
		// WEIGHED. The net weight, the price per kilogram and the total, with the packing and
		// best-before dates.
		new(Uid(9), "Weighed item", LabelFormat.WeighedItem, "50x40",
			new LabelChoices(
				new[] { LabelShownField.Name, LabelShownField.NetWeight, LabelShownField.PricePerKg,
					LabelShownField.Price, LabelShownField.PackedOn, LabelShownField.BestBefore },
				LabelTextSize.Medium, LabelCodeValue.Barcode, false, LabelCodeValue.Barcode),
			WeighedPresetCode),
	];

	/// <summary>The grocery design - a separate list so only a shop tracking batches is given it.</summary>
	public static IReadOnlyList<LabelDesign> ForBatches() =>
	[
		// BATCH AND EXPIRY. The batch and its expiry date, with the MRP.
		new(Uid(10), "Batch and expiry", LabelFormat.BatchExpiry, "50x25",
			new LabelChoices(
				new[] { LabelShownField.Name, LabelShownField.Batch, LabelShownField.Expiry,
					LabelShownField.Mrp },
				LabelTextSize.Medium, LabelCodeValue.Barcode, false, LabelCodeValue.Barcode),
			BatchExpiryPresetCode),
	];

	/// <summary>The ordinary fields: name, price and MRP.</summary>
	private static LabelChoices Choices() =>
		new(new[] { LabelShownField.Name, LabelShownField.Price, LabelShownField.Mrp });

	/// <summary>
	/// The promotional flash: the name and ordinary price, with the promotional price, the
	/// saving and when the promotion ends.
	/// </summary>
	private static LabelChoices PromotionChoices() =>
		new(
			new[]
			{
				LabelShownField.Name,
				LabelShownField.Price,
				LabelShownField.PromoPrice,
				LabelShownField.PromoOff,
				LabelShownField.PromoUntil,
			});

	/// <summary>An electronics sheet - the given fields, named by the main product.</summary>
	private static LabelChoices ElectronicsChoices(params LabelShownField[] shown) =>
		new(shown, LabelTextSize.Medium, LabelCodeValue.Barcode, false, LabelCodeValue.Barcode,
			"", "", null, LabelTextSize.Large, LabelNameMode.MainProduct);

	/// <summary>The fields both wardrobe designs share.</summary>
	private static LabelChoices SizeChoices() =>
		new(new[] { LabelShownField.Name, LabelShownField.Size, LabelShownField.Price });

	/// <summary>A fixed identifier for a shipped design, stable between builds.</summary>
	private static Guid Uid(int ordinal) =>
		new(FormattableString.Invariant($"0192d1a0-0000-7000-8000-00000000ac{ordinal:D2}"));
}
