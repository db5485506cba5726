using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

#pragma warning disable CA1062
namespace TalroVia.Domain.Sales;

/// <summary>Everything the cart balance needs to know about one line.</summary>
public sealed record CartLineInput
{
	/// <summary>Determines whether a pieces quantity may carry a serial or IMEI.</summary>
	public static bool IsOneDevicePiece(Quantity quantity) => quantity.ToBase().ScaledUnits == 1_000_000L;

	/// <summary>Whether this line may fold into <paramref name="other"/>: same product, same batch, same price contract and same unit. Lines carrying a note never merge.</summary>
	public bool CanMergeWith(CartLineInput other)
	{
		// A null argument throws here instead of a NullReferenceException partway through the
		// comparison chain.
		System.ArgumentNullException.ThrowIfNull(other);
		// Every field that changes the line's price, tax, approval, correction, firing or device
		// identity has to match, so a merged line bills and records exactly what the two separate
		// lines would have. ProductName, Sku, Id and the display fields are not compared, so a
		// merge keeps whatever this line holds for them.
		return ProductUid == other.ProductUid
			&& BatchUid == other.BatchUid
			&& UnitPrice == other.UnitPrice
			&& PriceIsTaxInclusive == other.PriceIsTaxInclusive
			&& PriceSource == other.PriceSource
			&& Discount == other.Discount
			&& Promotion == other.Promotion
			&& DiscountChoice == other.DiscountChoice
			&& BelowMinimumApproverUid == other.BelowMinimumApproverUid
			&& BelowMinimumApprovedLineFigure == other.BelowMinimumApprovedLineFigure
			&& FromCorrection == other.FromCorrection
			&& Quantity.Unit.Equals(other.Quantity.Unit)
			&& !HasNote && !other.HasNote
			&& Fired == other.Fired
			&& SerialUid == other.SerialUid
			&& SameTaxComponents(other);
	}

	/// <summary>
	/// The rates are compared in order, so the same taxes listed in a different order count as
	/// different and block a merge. An empty list on both sides counts as equal.
	/// </summary>
	private bool SameTaxComponents(CartLineInput other)
	{
		// A differing count settles it before indexing, which also keeps the loop from reading
		// past the shorter list.
		if (TaxComponentRates.Count != other.TaxComponentRates.Count) return false;
		for (var componentIndex = 0; componentIndex < TaxComponentRates.Count; componentIndex++)
			if (TaxComponentRates[componentIndex] != other.TaxComponentRates[componentIndex]) return false;
		// This is reached only when both lists have the same length and equal rates at every
		// position.
		return true;
	}

	/// <summary>The cart line's persisted identity.</summary>
	public required long Id { get; init; }

	/// <summary>The canonical product identity.</summary>
	public required global::System.Guid ProductUid { get; init; }

	/// <summary>The product name billed on the receipt.</summary>
	public required string ProductName { get; init; }

	/// <summary>The merchant SKU, empty when omitted.</summary>
	public string Sku { get; init; } = string.Empty;

	/// <summary>The selected sales Unit spelling.</summary>
	public required Quantity Quantity { get; init; }

	/// <summary>The selected Unit sale price.</summary>
	public required Money UnitPrice { get; init; }

	/// <summary>True when the displayed selling price already includes every component tax.</summary>
	public bool PriceIsTaxInclusive { get; init; }

	/// <summary>One component rate per tax applying to this line.</summary>
	public global::System.Collections.Generic.IReadOnlyList<TaxRate> TaxComponentRates { get; init; } = global::System.Array.Empty<TaxRate>();

	/// <summary>The cartable batch identity.</summary>
	public global::System.Guid? BatchUid { get; init; }

	/// <summary>The cartable batch number, empty when omitted.</summary>
	public string BatchNo { get; init; } = string.Empty;

	/// <summary>The single device's served serial/IMEI identity.</summary>
	public global::System.Guid? SerialUid { get; init; }

	/// <summary>The single device's served serial number, empty when omitted.</summary>
	public string SerialNo { get; init; } = string.Empty;

	/// <summary>The single device's IMEI2, empty when omitted.</summary>
	public string Imei2 { get; init; } = string.Empty;

	/// <summary>The single device's warranty in months.</summary>
	public int? WarrantyMonths { get; init; }

	/// <summary>The selected product's image-library hash.</summary>
	public string ImageHash { get; init; } = string.Empty;

	/// <summary>The selected product's tile colour.</summary>
	public string TileColour { get; init; } = string.Empty;

	/// <summary>True when the line carries a cashier note.</summary>
	public bool HasNote { get; init; }

	/// <summary>True when the line carries a stock warning.</summary>
	public bool HasStockWarning { get; init; }

	/// <summary>How the selected sales Unit price arrived on this line.</summary>
	public PriceSource PriceSource { get; init; } = PriceSource.UnitPrice;

	/// <summary>The typed line-discount intent, defaulting to no intent.</summary>
	public ManualDiscount Discount { get; init; } = ManualDiscount.None;

	/// <summary>True when this product prohibits manual discounts.</summary>
	public bool DiscountProhibited { get; init; }

	/// <summary>The line minimum unit price, when present.</summary>
	public Money? MinimumUnitPrice { get; init; }

	/// <summary>The uid of whoever approved selling this line below its minimum.</summary>
	public global::System.Guid? BelowMinimumApproverUid { get; init; }

	/// <summary>The exact below-minimum line figure approved under that override.</summary>
	public Money? BelowMinimumApprovedLineFigure { get; init; }

	/// <summary>True when this line replaces a fired line as part of a correction.</summary>
	public bool FromCorrection { get; init; }

	/// <summary>The stamped tax-inclusive MRP for display; never used for totals.</summary>
	public Money? Mrp { get; init; }

	/// <summary>The physical device sold on this line, when any.</summary>
	public LineDevice? Device { get; init; }

	/// <summary>The campaign currently applying to this line.</summary>
	public LinePromotion? Promotion { get; init; }

	/// <summary>The customer-group discount intent carried on this line.</summary>
	public DiscountChoice DiscountChoice { get; init; }

	/// <summary>True when the line has been fired.</summary>
	public bool Fired { get; init; }

	/// <summary>The first-fire timestamp; null while unfired.</summary>
	public global::System.DateTimeOffset? FiredAtUtc { get; init; }
}
