using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>A column set offered by the picker: its identity, its title and whether it
/// ships.</summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
public sealed record BulkEditColumnSetChoice(string Id, string Title, bool Shipped);

/// <summary>
/// The shipped column sets: each a list of the grid's columns. A set only declares
/// its columns and how they show by default — <see cref="BulkEditGridViewModel"/>
/// materialises it and does everything from there, the panel and the manual columns
/// alike.
/// </summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
public static class BulkEditColumnSets
{
    /// <summary>Selling and cost price with the stock they value.</summary>
    public const string PricesAndStock = "prices_and_stock";

    /// <summary>Prices alone.</summary>
    public const string PricesOnly = "prices_only";

    /// <summary>Sold and purchased in more than one unit.</summary>
    public const string Packs = "packs";

    /// <summary>Stock together with its reorder point.</summary>
    public const string StockAndReorder = "stock_reorder";

    /// <summary>The supplier and its supply.</summary>
    public const string Suppliers = "suppliers";

    /// <summary>Medicine detail.</summary>
    public const string Medicine = "medicine";

    /// <summary>
    /// The Full variant's set: Name, Code, Category, the five variant columns,
    /// Cost, Price, Stock. Under the standard edition the variant columns are absent and
    /// the set resolves to standard's columns — no variant scheme to show.
    /// </summary>
    public const string Everything = "everything";

    /// <summary>
    /// The picker's last row: a new sheet whose shape the first paste fills.
    /// </summary>
    public const string FinishNew = "finish_new";

    /// <summary>
    /// How many "Pack n" columns the finish-first-paste set offers.
    /// </summary>
    public const int FinishPackColumns = 6;

    /// <summary>The picker title for <paramref name="id"/> — a resource key the view-model
    /// resolves under the document culture at activation.</summary>
    public static ResourceKey TitleOf(string id) => id switch
    {
        PricesOnly => BulkEditGridStringKeys.ColumnsSetPricesOnly,
        Packs => BulkEditGridStringKeys.ColumnsSetPacks,
        StockAndReorder => BulkEditGridStringKeys.ColumnsSetStockReorder,
        Suppliers => BulkEditGridStringKeys.ColumnsSetSuppliers,
        Medicine => BulkEditGridStringKeys.ColumnsSetMedicine,
        Everything => BulkEditGridStringKeys.ColumnsSetEverything,
        FinishNew => BulkEditGridStringKeys.ColumnsSetFinishNew,
        _ => BulkEditGridStringKeys.ColumnsSetPricesAndStock,
    };

    /// <summary>The columns of the shipped set <paramref name="id"/>, in set order; null for
    /// <see cref="Everything"/>, which shows every column. Each pack size brings its own pack
    /// price behind it, so the pack sets list sizes and stock only.</summary>
    public static IReadOnlyList<BulkEditColumn>? Columns(string id) => id switch
    {
        PricesOnly =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Cost, BulkEditColumn.MinPrice, BulkEditColumn.SalePrice,
            BulkEditColumn.Mrp, BulkEditColumn.Markup, BulkEditColumn.Profit, BulkEditColumn.TaxGroup,
            BulkEditColumn.PriceIncludesTax,
        ],
        Packs =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Unit, BulkEditColumn.SalePrice, BulkEditColumn.PackSize,
            BulkEditColumn.OnHand, BulkEditColumn.PackStock,
        ],
        StockAndReorder =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Unit, BulkEditColumn.OnHand, BulkEditColumn.WarnAt,
            BulkEditColumn.ReorderAt, BulkEditColumn.ReorderQuantity, BulkEditColumn.PreferredSupplier,
        ],
        Suppliers =>
        [
            BulkEditColumn.Sku, BulkEditColumn.PreferredSupplier, BulkEditColumn.SupplierCode,
            BulkEditColumn.AgreedCost, BulkEditColumn.Cost,
        ],
        Medicine =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Medicine, BulkEditColumn.GenericName, BulkEditColumn.SaltComposition,
            BulkEditColumn.Strength, BulkEditColumn.DosageForm, BulkEditColumn.StorageConditions,
            BulkEditColumn.BatchTracked, BulkEditColumn.ExpiryTracked,
        ],
        Everything => null,
        FinishNew =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Barcode, BulkEditColumn.Category, BulkEditColumn.Unit,
            BulkEditColumn.Cost, BulkEditColumn.SalePrice, BulkEditColumn.Mrp, BulkEditColumn.TaxGroup,
            BulkEditColumn.OnHand, BulkEditColumn.PackSize,
        ],
        _ =>
        [
            BulkEditColumn.Sku, BulkEditColumn.Category, BulkEditColumn.Cost, BulkEditColumn.SalePrice,
            BulkEditColumn.Profit, BulkEditColumn.OnHand, BulkEditColumn.StockValue,
        ],
    };

    /// <summary>The shipped set ids in picker order, the sheet's four finds first and
    /// Everything last.</summary>
    public static IReadOnlyList<string> Shipped { get; } = new[]
    {
        PricesAndStock, PricesOnly, Packs, StockAndReorder, Suppliers, Medicine, Everything,
    };
}
