/*
 * Defines how callers read a sales cart and its lines: the cart exposes its lines, totals,
 * discounts and a Changed event, and it can capture and restore its state. Default members let an
 * implementation supply only the core data. Optional line extras default to empty, null or false.
 * The cart's customer, discount and conflict members default to none, zero or empty.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public interface ISalesCartLine
{
    string ProductName { get; }
    string Sku { get; }
    Quantity Quantity { get; }
    Money UnitPrice { get; }
    Money Discount { get; }
    Money Tax { get; }
    Money LineTotal { get; }
    bool HasNote { get; }
    bool HasStockWarning { get; }
    PriceSource PriceSource { get; }
    bool Fired { get; }

    bool PriceIsTaxInclusive => false;
    string SerialNo => string.Empty;
    Money? Mrp => null;
    Money? MrpSaving => null;
    Money? MrpExtraSaving => null;
    LineDevice? Device => null;
    int? WarrantyMonths => null;
    string ImageHash => string.Empty;
    string TileColour => string.Empty;
    Guid ProductUid => Guid.Empty;
    bool IsOtherItem => false;
    CartLinePack? Pack => null;
    CartLinePromotion? Promotion => null;
}

public abstract class CartSnapshot
{
    public abstract int LineCount { get; }
}

public interface ISalesCart
{
    IReadOnlyList<ISalesCartLine> Lines { get; }

    int SelectedLineIndex { get; set; }

    bool IsEmpty { get; }

    RoundingMode RoundingMode { get; }

    long TotalQuantityScaledUnits { get; }

    SaleMode Mode { get; }

    string CustomerDisplayName { get; }

    DocumentTotals Totals { get; }

    (Money ItemDiscounts, Money InvoiceDiscount) DiscountSplit();

    bool IsFinalised { get; }

    event EventHandler? Changed;

    /// <summary>
    /// Capture and Restore work through CartSnapshot, which exposes only LineCount, so callers
    /// cannot see inside a snapshot.
    /// </summary>
    CartSnapshot Capture();

    void Restore(CartSnapshot snapshot);

    void Clear();

    IReadOnlyList<PackLevel> LevelsFor(Guid productUid) => [];

    Unit? OwnUnitOf(Guid productUid) => null;

    NegativeStockPolicy NegativeStockPolicy => NegativeStockPolicy.Allowed;

    CustomerGroupDiscount CustomerGroup => CustomerGroupDiscount.None;

    /// <summary>
    /// The zero is in the totals' currency, so it matches the cart's other amounts.
    /// </summary>
    Money GroupDiscount => Money.Zero(Totals.Currency);

    Money PromotionDiscount => Money.Zero(Totals.Currency);

    IReadOnlyList<DiscountConflict> DiscountConflicts => [];

    DiscountChoiceQuestion? DescribeDiscountConflicts() => null;

    IReadOnlyList<DiscountChoiceResult>? PreviewDiscountChoice(DiscountSources applied) => null;

    /// <summary>
    /// A cart that doesn't override this refuses every choice with RefusedNoSuchLine, with zeros
    /// and nulls in the remaining fields.
    /// </summary>
    CartOperationResult SetDiscountChoice(DiscountSources applied) =>
        new(CartOperationOutcome.RefusedNoSuchLine, 0, 0, null, null, null, null, null, null, null, null, null);

    Guid CustomerUid => Guid.Empty;

    Guid SalespersonUid => Guid.Empty;

    IReadOnlyList<MrpCappedLine> MrpLoweredByCustomer => [];
}
