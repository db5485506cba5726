using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// One document that can be edited, as the box lists it.
/// </summary>
[EditionFeature(Feature.Grid)]
public sealed record BulkEditDocumentChoice(
    Guid Uid,
    string Number,
    string Party,
    DateTimeOffset At,
    int ProductCount);

/// <summary>
/// The columns a bulk edit opens with for a business type.
///
/// Whether a column shows at the start is decided by the bulk create's rules for the
/// matching create column, so it is not written a second time.
/// </summary>
[EditionFeature(Feature.Grid)]
public static class BulkEditStartColumns
{
    /// <remarks>
    /// Columns are listed in the order of <see cref="Order"/>; the pack columns expand into
    /// one size, price or stock key per pack unit.
    /// </remarks>
    public static IReadOnlyList<BulkEditColumnKey> For(BusinessType type)
    {
        var keys = new List<BulkEditColumnKey>();
        // Order sets the sequence. PackSize expands into a size key and then a price key for each
        // pack unit, in PackUnits order: strip, box, carton. PackStock expands into the stock keys
        // further down, in the stock group.
        foreach (var column in Order)
            if (column == BulkEditColumn.PackSize)
                foreach (var (id, size, price, _) in PackUnits)
                {
                    var sizeKey = BulkEditPackPriceKey.SizeKeyOf(id);
                    var priceKey = BulkEditPackPriceKey.KeyOf(id);
                    // Each pack key is judged by its own create column, so a type can show a
                    // pack's size without its price.
                    AddIf(keys, BulkCreateStartColumns.ShowsAtStart(size, type), sizeKey);
                    AddIf(keys, BulkCreateStartColumns.ShowsAtStart(price, type), priceKey);
                }
            else if (column == BulkEditColumn.PackStock)
                foreach (var (id, _, _, stock) in PackUnits)
                    AddIf(keys, BulkCreateStartColumns.ShowsAtStart(stock, type), BulkEditPackPriceKey.StockKeyOf(id));
            else
                AddIf(keys, ShowsAtStart(column, type), new BulkEditColumnKey(column));

        return keys;
    }

    public static bool ShowsAtStart(BulkEditColumn column, BusinessType type)
    {
        // SKU always opens, whatever the create rules say for "sku", so every row stays
        // identifiable.
        if (column == BulkEditColumn.Sku)
            return true;
        // A column with a create counterpart follows the create rule for that type. Without one,
        // only Status and Markup show. Any other unmapped column never opens.
        return CreateIdOf(column) is { } id
            ? BulkCreateStartColumns.ShowsAtStart(id, type)
            : column is BulkEditColumn.Status or BulkEditColumn.Markup;
    }

    /// <summary>
    /// These strings must equal the bulk create's column ids. A mismatch silently changes which
    /// columns open. Null means the column has no create counterpart.
    /// </summary>
    public static string? CreateIdOf(BulkEditColumn column) => column switch
    {
        BulkEditColumn.Name => "name",
        BulkEditColumn.ReceiptName => "receipt_name",
        BulkEditColumn.Sku => "sku",
        BulkEditColumn.Description => "description",
        BulkEditColumn.ShelfLocation => "shelf_location",
        BulkEditColumn.Category => "category",
        BulkEditColumn.Brand => "brand",
        BulkEditColumn.Unit => "unit",
        BulkEditColumn.Barcode => "barcode",
        BulkEditColumn.Kind => "type",
        BulkEditColumn.Cost => "cost",
        BulkEditColumn.MinPrice => "min_selling_price",
        BulkEditColumn.SalePrice => "price",
        BulkEditColumn.Mrp => "mrp",
        BulkEditColumn.Profit => "profit",
        BulkEditColumn.PriceIncludesTax => "price_tax_inclusive",
        BulkEditColumn.TaxGroup => "tax_group",
        BulkEditColumn.NoDiscount => "discount_prohibited",
        BulkEditColumn.PriceChangeAllowed => "price_change_allowed",
        BulkEditColumn.OnHand => "opening_qty",
        BulkEditColumn.WarnAt => "reorder_minimum",
        BulkEditColumn.ReorderAt => "reorder_point",
        BulkEditColumn.ReorderQuantity => "reorder_quantity",
        BulkEditColumn.BatchTracked => "batch_tracked",
        BulkEditColumn.ExpiryTracked => "expiry_tracked",
        BulkEditColumn.Medicine => "medicine",
        BulkEditColumn.GenericName => "generic_name",
        BulkEditColumn.SaltComposition => "salt_composition",
        BulkEditColumn.Strength => "strength",
        BulkEditColumn.DosageForm => "dosage_form",
        BulkEditColumn.StorageConditions => "storage_conditions",
        _ => null,
    };

    private static readonly BulkEditColumn[] Order =
    [
        // identity - what the item is called and where the counter finds it
        BulkEditColumn.Sku,
        BulkEditColumn.ReceiptName,
        BulkEditColumn.Description,
        BulkEditColumn.ShelfLocation,
        BulkEditColumn.Category,
        BulkEditColumn.Brand,
        BulkEditColumn.Unit,
        BulkEditColumn.Barcode,
        BulkEditColumn.Kind,
        BulkEditColumn.Status,

        // medicine - the pharmacy's, before the prices
        BulkEditColumn.Medicine,
        BulkEditColumn.GenericName,
        BulkEditColumn.SaltComposition,
        BulkEditColumn.Strength,
        BulkEditColumn.DosageForm,
        BulkEditColumn.StorageConditions,

        // pricing
        BulkEditColumn.Cost,
        BulkEditColumn.MinPrice,
        BulkEditColumn.SalePrice,
        BulkEditColumn.Mrp,
        BulkEditColumn.Profit,
        BulkEditColumn.PriceIncludesTax,
        BulkEditColumn.TaxGroup,
        BulkEditColumn.NoDiscount,
        BulkEditColumn.PriceChangeAllowed,
        BulkEditColumn.Markup,

        // packaging
        BulkEditColumn.PackSize,
        BulkEditColumn.PackStock,

        // stock
        BulkEditColumn.OnHand,
        BulkEditColumn.WarnAt,
        BulkEditColumn.ReorderAt,
        BulkEditColumn.ReorderQuantity,
        BulkEditColumn.BatchTracked,
        BulkEditColumn.ExpiryTracked,
    ];

    /// <summary>
    /// Size, price and stock are create column ids whose start rule decides the matching pack key.
    /// </summary>
    private static readonly (string Id, string Size, string Price, string Stock)[] PackUnits =
    [
        ("strip", "strip_size", "strip_price", "strip_stock"),
        ("box", "box_size", "box_price", "box_stock"),
        ("carton", "carton_size", "carton_price", "carton_stock"),
    ];

    private static void AddIf(List<BulkEditColumnKey> keys, bool show, BulkEditColumnKey key)
    {
        if (show)
            keys.Add(key);
    }
}

/// <summary>
/// A stock movement reason binds one direction of change; a count that goes the other way
/// contradicts it.
///
/// A zero change never contradicts anything, and neither does a reason that is not defined.
/// </summary>
[EditionFeature(Feature.Grid)]
public static class BulkEditStockReasonRules
{
    public static bool Contradicts(MovementReason reason, Quantity delta)
    {
        // A zero delta never contradicts a reason. Neither does a reason value outside the enum,
        // so the check cannot throw on it.
        if (delta.IsZero || !Enum.IsDefined(reason))
            return false;

        // An increasing reason with a negative delta contradicts it, and so does a decreasing reason with a
        // positive delta. A reason that moves either way never contradicts.
        return MovementReasons.DirectionOf(reason) switch
        {
            MovementDirection.Increase => delta.IsNegative,
            MovementDirection.Decrease => !delta.IsNegative,
            _ => false,
        };
    }

    public static BulkEditVerdict Check(MovementReason reason, Quantity delta)
    {
        if (!Contradicts(reason, delta))
            return BulkEditVerdict.Ok;

        return BulkEditVerdict.Refused(BulkEditRefusalReason.StockReasonContradictsCount);
    }

    /// <remarks>
    /// One refusal per contradicting change, on the on-hand column of its product; a product
    /// with no contradicting count against it is not refused.
    /// </remarks>
    public static IReadOnlyList<BulkEditRefusal> Refusals(IEnumerable<BulkEditStockChange> changes)
    {
        // A null sequence throws. An empty one gives an empty list.
        ArgumentNullException.ThrowIfNull(changes);
        var refusals = new List<BulkEditRefusal>();
        foreach (var change in changes)
            if (Contradicts(change.Reason, change.Delta))
                refusals.Add(new BulkEditRefusal(change.ProductUid,
                    new BulkEditColumnKey(BulkEditColumn.OnHand),
                    BulkEditRefusalReason.StockReasonContradictsCount,
                    null,
                    null,
                    change.Reason));
        return refusals;
    }
}
