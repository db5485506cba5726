using System;
using System.Collections.Generic;

using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>A column and, for one that ranges over a list, which member of it.</summary>
/// <remarks>Qualifier is null for a column with no list.</remarks>
[EditionFeature(Feature.ImportExport)]
public readonly record struct BulkEditColumnKey(BulkEditColumn Column, Guid? Qualifier = null);

/// <summary>
/// Static properties initialize in textual order, so PriceRun must stay declared above All:
/// OrderForChooser reads PriceRun, and AddRange would be handed null if All came first.
/// </summary>
[EditionFeature(Feature.ImportExport)]
public static class BulkEditColumns
{
    /// <summary>The price chain, left to right — the order a cashier reads it off the ticket.</summary>
    public static IReadOnlyList<BulkEditColumn> PriceRun { get; } =
    [
        BulkEditColumn.Cost,
        BulkEditColumn.MinPrice,
        BulkEditColumn.SalePrice,
        BulkEditColumn.Mrp,
        BulkEditColumn.Profit,
        BulkEditColumn.PriceIncludesTax,
        BulkEditColumn.TaxGroup,
    ];

    /// <summary>The chooser's order: the price columns as one run where Sale Price would stand, and the rest in declaration order.</summary>
    public static IReadOnlyList<BulkEditColumn> All { get; } = OrderForChooser();

    /// <summary>
    /// Every Prices column other than SalePrice is skipped where it is declared and re-added only
    /// through line 44 or 45. A Prices column listed in neither is silently left out of All. A
    /// column GroupOf does not map makes GroupOf throw here, which fails the type's static
    /// initialization.
    /// </summary>
    private static BulkEditColumn[] OrderForChooser()
    {
        // The result has one entry per enum member, provided PriceRun and the list at line 45
        // between them hold every Prices column exactly once.
        var ordered = new List<BulkEditColumn>();
        // Declaration order decides where the price run lands: at SalePrice's slot, not at the
        // first Prices member.
        foreach (BulkEditColumn column in Enum.GetValues<BulkEditColumn>())
            if (GroupOf(column) != BulkEditColumnGroup.Prices)
                ordered.Add(column);
            else if (column == BulkEditColumn.SalePrice)
            {
                // The run starts with Cost and MinPrice even though they may be declared after
                // SalePrice, because the whole run is emitted at SalePrice's position.
                ordered.AddRange(PriceRun);
                // These three are Prices columns that are not in PriceRun. Without this line they
                // would never reach the chooser.
                ordered.AddRange(new[] { BulkEditColumn.NoDiscount, BulkEditColumn.PriceChangeAllowed, BulkEditColumn.Markup });
            }

        // This is copied to an array so the list behind All is not the List that was built here.
        return ordered.ToArray();
    }

    /// <summary>
    /// There is no default group. A new column must be added here, or the throw below fires,
    /// including during All's initialization.
    /// </summary>
    public static BulkEditColumnGroup GroupOf(BulkEditColumn column) => column switch
    {
        BulkEditColumn.Name or BulkEditColumn.ReceiptName or BulkEditColumn.Sku or BulkEditColumn.Description
            or BulkEditColumn.ShelfLocation or BulkEditColumn.Category or BulkEditColumn.Brand or BulkEditColumn.Unit
            or BulkEditColumn.Status or BulkEditColumn.Barcode or BulkEditColumn.Kind => BulkEditColumnGroup.Basics,

        BulkEditColumn.SalePrice or BulkEditColumn.Cost or BulkEditColumn.MinPrice or BulkEditColumn.Mrp
            or BulkEditColumn.PriceIncludesTax or BulkEditColumn.TaxGroup or BulkEditColumn.NoDiscount
            or BulkEditColumn.PriceChangeAllowed or BulkEditColumn.Markup or BulkEditColumn.Profit => BulkEditColumnGroup.Prices,

        BulkEditColumn.GroupPrice => BulkEditColumnGroup.PriceLists,
        BulkEditColumn.PackPrice or BulkEditColumn.PackSize or BulkEditColumn.PackStock => BulkEditColumnGroup.Packs,

        BulkEditColumn.OnHand or BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt or BulkEditColumn.ReorderQuantity
            or BulkEditColumn.AverageCost or BulkEditColumn.StockValue => BulkEditColumnGroup.Stock,

        BulkEditColumn.PreferredSupplier or BulkEditColumn.SupplierCode or BulkEditColumn.AgreedCost => BulkEditColumnGroup.Supplier,

        BulkEditColumn.GenericName or BulkEditColumn.SaltComposition or BulkEditColumn.Strength or BulkEditColumn.DosageForm
            or BulkEditColumn.StorageConditions or BulkEditColumn.Medicine => BulkEditColumnGroup.Medicine,

        BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked => BulkEditColumnGroup.Tracking,

        _ => throw new ArgumentOutOfRangeException(nameof(column), column, "Unknown bulk edit column."),
    };

    /// <summary>
    /// TakesFormula depends on this mapping: any column marked Money and not derived becomes
    /// formula-settable.
    /// </summary>
    public static BulkEditValueKind KindOf(BulkEditColumn column) => column switch
    {
        BulkEditColumn.Name or BulkEditColumn.ReceiptName or BulkEditColumn.Sku or BulkEditColumn.Description
            or BulkEditColumn.ShelfLocation or BulkEditColumn.SupplierCode or BulkEditColumn.GenericName
            or BulkEditColumn.SaltComposition or BulkEditColumn.Strength or BulkEditColumn.DosageForm
            or BulkEditColumn.StorageConditions or BulkEditColumn.Barcode => BulkEditValueKind.Text,

        BulkEditColumn.Category or BulkEditColumn.Brand or BulkEditColumn.TaxGroup or BulkEditColumn.PreferredSupplier
            => BulkEditValueKind.Reference,

        BulkEditColumn.Unit or BulkEditColumn.Kind => BulkEditValueKind.Code,

        BulkEditColumn.Status => BulkEditValueKind.State,

        BulkEditColumn.SalePrice or BulkEditColumn.Cost or BulkEditColumn.MinPrice or BulkEditColumn.Mrp
            or BulkEditColumn.GroupPrice or BulkEditColumn.PackPrice or BulkEditColumn.AgreedCost
            or BulkEditColumn.AverageCost or BulkEditColumn.StockValue or BulkEditColumn.Profit
            => BulkEditValueKind.Money,

        BulkEditColumn.PriceIncludesTax or BulkEditColumn.NoDiscount or BulkEditColumn.PriceChangeAllowed
            or BulkEditColumn.Medicine or BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked => BulkEditValueKind.Flag,

        BulkEditColumn.PackSize or BulkEditColumn.OnHand or BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt
            or BulkEditColumn.ReorderQuantity or BulkEditColumn.PackStock => BulkEditValueKind.Quantity,

        BulkEditColumn.Markup => BulkEditValueKind.Percent,

        _ => throw new ArgumentOutOfRangeException(nameof(column), column, "Unknown bulk edit column."),
    };

    /// <summary>Profit and the two stock-value columns are computed, never written.</summary>
    public static bool IsDerived(BulkEditColumn column) => column is BulkEditColumn.Profit or BulkEditColumn.AverageCost or BulkEditColumn.StockValue;

    /// <summary>True for the pack stock column, which is written as a stock change.</summary>
    public static bool IsWrittenAsStock(BulkEditColumn column) => column == BulkEditColumn.PackStock;

    /// <summary>True for the markup, which is written as the price it implies.</summary>
    public static bool IsWrittenAsPrice(BulkEditColumn column) => column == BulkEditColumn.Markup;

    /// <summary>The figures a formula may reference.</summary>
    public static bool CanBeReferenced(BulkEditColumn column) => column switch
    {
        BulkEditColumn.SalePrice or BulkEditColumn.Cost or BulkEditColumn.MinPrice or BulkEditColumn.Mrp
            or BulkEditColumn.GroupPrice or BulkEditColumn.PackPrice or BulkEditColumn.PackSize
            or BulkEditColumn.AgreedCost or BulkEditColumn.AverageCost => true,
        _ => false,
    };

    /// <summary>A money column that is written rather than derived, and so a formula may set instead of a figure.</summary>
    public static bool TakesFormula(BulkEditColumn column) => KindOf(column) == BulkEditValueKind.Money && !IsDerived(column);

    /// <summary>True where the value is one figure on the product and every variation shows it — so editing it on one row of a family edits them all.</summary>
    public static bool IsFamilyShared(BulkEditColumn column) => column is BulkEditColumn.Description or BulkEditColumn.Category or BulkEditColumn.Brand
        or BulkEditColumn.Unit or BulkEditColumn.Status or BulkEditColumn.PriceIncludesTax or BulkEditColumn.TaxGroup
        or BulkEditColumn.NoDiscount or BulkEditColumn.PriceChangeAllowed or BulkEditColumn.PreferredSupplier
        or BulkEditColumn.GenericName or BulkEditColumn.SaltComposition or BulkEditColumn.Strength or BulkEditColumn.DosageForm
        or BulkEditColumn.StorageConditions or BulkEditColumn.Medicine
        or BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked;

    /// <summary>The permission a reader needs before the column is shown, or null where no extra permission is needed.</summary>
    public static PermissionKey? ViewGrant(BulkEditColumn column) => column switch
    {
        BulkEditColumn.Cost or BulkEditColumn.MinPrice or BulkEditColumn.AgreedCost or BulkEditColumn.Markup
            or BulkEditColumn.AverageCost or BulkEditColumn.StockValue or BulkEditColumn.Profit => Permissions.ProductViewCost,
        BulkEditColumn.OnHand or BulkEditColumn.PackStock => Permissions.InventoryView,
        _ => null,
    };

    /// <summary>The permission that lets a column be written, or null for a derived column, which is never written.</summary>
    public static PermissionKey? EditGrant(BulkEditColumn column)
    {
        // This is checked before the switch so Profit, AverageCost and StockValue return null
        // instead of falling through to ProductEdit. Markup is not derived, so it gets ProductEdit
        // to write, while ViewGrant still asks ProductViewCost just to see it.
        if (IsDerived(column))
            return null;

        // Anything not listed, including Cost, MinPrice and Markup, needs only ProductEdit to
        // write. Any extra view permission is applied separately by ViewGrant.
        return column switch
        {
            BulkEditColumn.Status => Permissions.ProductArchive,
            BulkEditColumn.GroupPrice => Permissions.PricingManage,
            BulkEditColumn.OnHand or BulkEditColumn.PackStock => Permissions.InventoryAdjust,
            BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt or BulkEditColumn.ReorderQuantity => Permissions.InventoryReplenishmentManage,
            BulkEditColumn.PreferredSupplier or BulkEditColumn.SupplierCode or BulkEditColumn.AgreedCost => Permissions.ProductSupplierManage,
            _ => Permissions.ProductEdit,
        };
    }

    /// <summary>The edition feature a column needs, or null where every edition has it.</summary>
    public static Feature? EditionFeature(BulkEditColumn column) => column switch
    {
        BulkEditColumn.GroupPrice => Feature.PriceLists,
        BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt or BulkEditColumn.ReorderQuantity => Feature.InventoryMovement,
        BulkEditColumn.PreferredSupplier or BulkEditColumn.SupplierCode or BulkEditColumn.AgreedCost => Feature.PurchasingPayables,
        BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked => Feature.BatchTracking,
        _ => null,
    };
}
