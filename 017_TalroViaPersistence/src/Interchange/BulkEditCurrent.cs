/*
 * Reads what a bulk edit needs about one stored product and builds the changed product row. Load
 * reads a product's state once, with levels, supplier links and packs fetched only when the caller
 * asks for them. Read then takes each requested column's current value from that state. Group
 * prices and the barcode are queried on the connection at each read. Apply sets one product-row
 * column on a copy of the product, and static predicates sort columns into product-row, pack,
 * supplier and level groups so callers know which data to load and where an edit is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Reads the stored products a bulk edit changes: one product's current values for the requested
/// columns, and the product row with one edited column set.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditCurrent
{
    private readonly SqliteProductStore products;
    private readonly SqliteGroupPriceStore groupPrices;
    /// <summary>
    /// Optional pack store; when it is null, Load reads no packs, so pack price and pack size
    /// columns read empty.
    /// </summary>
    private readonly SqlitePackLevelStore? packs;
    /// <summary>
    /// Currency in which Load looks up the preferred supplier link's agreed cost.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Location whose reorder levels Load reads; levels are read per location, not per product
    /// alone.
    /// </summary>
    private readonly Guid locationUid;

    internal BulkEditCurrent(SqliteProductStore products, SqliteGroupPriceStore groupPrices, Currency currency,
        Guid locationUid, SqlitePackLevelStore? packs = null)
    {
        this.products = products;
        this.groupPrices = groupPrices;
        this.packs = packs;
        this.currency = currency;
        this.locationUid = locationUid;
    }

    /// <summary>
    /// Pack columns read from the packs in the loaded state, so callers pass needsPacks for them.
    /// </summary>
    internal static bool IsPackColumn(BulkEditColumn column) =>
        column is BulkEditColumn.PackPrice or BulkEditColumn.PackSize;

    /// <summary>
    /// Exactly the columns Apply can set; group price, barcode, pack, level and supplier columns
    /// are absent because they are stored outside the product row.
    /// </summary>
    internal static bool IsProductRowColumn(BulkEditColumn column) => column is
        BulkEditColumn.Name or BulkEditColumn.ReceiptName or BulkEditColumn.Sku or BulkEditColumn.Description or BulkEditColumn.ShelfLocation
        or BulkEditColumn.Category or BulkEditColumn.Brand or BulkEditColumn.Unit or BulkEditColumn.Status or BulkEditColumn.Kind
        or BulkEditColumn.SalePrice or BulkEditColumn.Cost or BulkEditColumn.MinPrice or BulkEditColumn.Mrp
        or BulkEditColumn.PriceIncludesTax or BulkEditColumn.TaxGroup or BulkEditColumn.NoDiscount or BulkEditColumn.PriceChangeAllowed
        or BulkEditColumn.GenericName or BulkEditColumn.SaltComposition or BulkEditColumn.Strength or BulkEditColumn.DosageForm or BulkEditColumn.StorageConditions
        or BulkEditColumn.Medicine or BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked;

    /// <summary>
    /// Supplier columns read from the preferred link and its agreed cost, which Load fills only
    /// when needsSupplier is true.
    /// </summary>
    internal static bool IsSupplierColumn(BulkEditColumn column) =>
        column is BulkEditColumn.PreferredSupplier
        or BulkEditColumn.SupplierCode or BulkEditColumn.AgreedCost;

    internal static bool IsLevelColumn(BulkEditColumn column) => BulkEditKindRules.IsLevelColumn(column);

    /// <summary>
    /// Reads the state a changed row is rebuilt from, once per product: the product row, whether it
    /// has any options, the location's quantity levels, its preferred supplier link, that link's
    /// agreed cost and its active packs. Levels, supplier links and packs are loaded only when asked for.
    /// </summary>
    internal BulkEditProductState? Load(DatastoreConnection connection, Guid productUid,
        bool needsLevels, bool needsSupplier, bool needsPacks = false)
    {
        // An unknown product uid gives null rather than a state, so no columns are read for it.
        var product = products.FindOn(connection, productUid);
        if (product is null)
            return null;

        // The product has options when at least one product row names it as parent; LIMIT 1 stops
        // at the first match.
        var hasOptions = Exists(connection, "SELECT 1 FROM product WHERE parent_uid = ?1 LIMIT 1;", productUid);
        // Levels stay null when not requested, and the level columns then read as an empty
        // quantity.
        var levels = needsLevels ? SqliteReplenishmentStore.ReadScaledOn(connection, productUid, locationUid) : null;
        // Without needsSupplier the list is empty, so preferred and agreed both end up null and
        // every supplier column reads empty.
        var suppliers = needsSupplier ? SqliteProductSupplierStore.LinksOn(connection, productUid) : Array.Empty<ProductSupplier>();
        // Only the first preferred link that is not archived counts; an archived preferred link is
        // ignored.
        var preferred = suppliers.FirstOrDefault(link => link.IsPreferred && !link.IsArchived);
        var agreed = preferred is null ? null : SqliteProductSupplierStore.CurrentAgreedOn(connection, preferred.Uid, currency);
        // Packs are read only when they are requested and a pack store was given; otherwise the
        // list is empty.
        var packLevels = needsPacks && packs is not null ? packs.ActiveOn(connection, productUid) : Array.Empty<PackLevel>();
        return new(product, hasOptions, levels, suppliers, agreed, packLevels);
    }

    /// <summary>Reads one column's current value from a loaded product.</summary>
    internal BulkEditValue Read(DatastoreConnection connection, BulkEditProductState state, BulkEditColumnKey key, Unit? baseUnit)
    {
        var product = state.Product;
        switch (key.Column)
        {
            case BulkEditColumn.Name:
                return BulkEditValue.OfText(product.Name);
            case BulkEditColumn.ReceiptName:
                return BulkEditValue.OfText(product.ReceiptName);
            case BulkEditColumn.Sku:
                return BulkEditValue.OfText(product.Sku);
            case BulkEditColumn.Description:
                return BulkEditValue.OfText(product.Description);
            case BulkEditColumn.ShelfLocation:
                return BulkEditValue.OfText(product.ShelfLocation);
            case BulkEditColumn.Category:
                return BulkEditValue.OfReference(product.CategoryUid);
            case BulkEditColumn.Brand:
                return BulkEditValue.OfReference(product.BrandUid);
            case BulkEditColumn.Unit:
                return BulkEditValue.OfCode(product.UnitCode);
            case BulkEditColumn.Kind:
                // The stored type is turned into its word through BulkEditKindRules.WordOf, and
                // Apply maps it back through TypeOf.
                return BulkEditValue.OfCode(BulkEditKindRules.WordOf(product.Type));
            case BulkEditColumn.Status:
                return BulkEditValue.OfState(product.State);
            case BulkEditColumn.SalePrice:
                return BulkEditValue.OfMoney(product.RetailPrice);
            case BulkEditColumn.Cost:
                return BulkEditValue.OfMoney(product.CostPrice);
            case BulkEditColumn.MinPrice:
                return BulkEditValue.OfMoney(product.MinSellingPrice);
            case BulkEditColumn.Mrp:
                return BulkEditValue.OfMoney(product.Mrp);
            case BulkEditColumn.PriceIncludesTax:
                return BulkEditValue.OfFlag(product.PriceIsTaxInclusive);
            case BulkEditColumn.TaxGroup:
                return BulkEditValue.OfReference(product.TaxGroupUid);
            case BulkEditColumn.NoDiscount:
                return BulkEditValue.OfFlag(product.DiscountProhibited);
            case BulkEditColumn.PriceChangeAllowed:
                return BulkEditValue.OfFlag(product.PriceChangeAllowed);
            case BulkEditColumn.GenericName:
                return BulkEditValue.OfText(product.GenericName);
            case BulkEditColumn.SaltComposition:
                return BulkEditValue.OfText(product.SaltComposition);
            case BulkEditColumn.Strength:
                return BulkEditValue.OfText(product.Strength);
            case BulkEditColumn.DosageForm:
                return BulkEditValue.OfText(product.DosageForm);
            case BulkEditColumn.StorageConditions:
                return BulkEditValue.OfText(product.StorageConditions);
            case BulkEditColumn.Medicine:
                // Either stored flag marks the product as a medicine here, while Apply sets only
                // IsMedicine, so the rules refuse clearing this column, by false or blank, while
                // medicine details stand.
                return BulkEditValue.OfFlag(product.IsMedicine || product.CarriesMedicineDetails);
            case BulkEditColumn.BatchTracked:
                return BulkEditValue.OfFlag(product.BatchTracked);
            case BulkEditColumn.ExpiryTracked:
                return BulkEditValue.OfFlag(product.ExpiryTracked);
            case BulkEditColumn.GroupPrice:
                // The qualifier names the customer group; a key without one reads as empty money
                // and no query runs.
                var groupUid = key.Qualifier;
                // Only the group's override is returned, so a group with no override of its own
                // reads empty. The store is queried on each read.
                return BulkEditValue.OfMoney(groupUid is not null
                    ? groupPrices.ReadOn(connection, groupUid.Value, product.Uid).Override : null);
            case BulkEditColumn.PackPrice:
                // The qualifier picks the pack among the loaded packs; a missing pack gives a null
                // price.
                var packSellPrice = BulkEditPackPriceKey.FindIn(state.Packs ?? Array.Empty<PackLevel>(), key.Qualifier)?.SellPrice;
                // A sell price of zero or less reads as empty, the same as an unset price.
                return BulkEditValue.OfMoney(packSellPrice is { ScaledUnits: > 0 } ? packSellPrice : null);
            case BulkEditColumn.PackSize:
                var chosen = BulkEditPackPriceKey.FindIn(state.Packs ?? Array.Empty<PackLevel>(), key.Qualifier);
                // An unknown pack reads as an empty quantity; otherwise the pack's factor is
                // turned into a count value.
                return chosen is null ? BulkEditValue.OfQuantity(null) : BulkEditPackStock.ValueOfCount(chosen.Factor);
            case BulkEditColumn.WarnAt:
                return Level(state.Levels?.Minimum, baseUnit);
            case BulkEditColumn.ReorderAt:
                return Level(state.Levels?.ReorderPoint, baseUnit);
            case BulkEditColumn.ReorderQuantity:
                return Level(state.Levels?.Quantity, baseUnit);
            case BulkEditColumn.PreferredSupplier:
                return BulkEditValue.OfReference(state.Preferred?.SupplierUid);
            case BulkEditColumn.SupplierCode:
                return BulkEditValue.OfText(state.Preferred?.SupplierCode);
            case BulkEditColumn.AgreedCost:
                // The agreed cost is read per base unit in the configured currency.
                return BulkEditValue.OfMoney(state.Agreed?.PerBaseUnit);
            case BulkEditColumn.Barcode:
                // The barcode is not held in the loaded state, so each read queries the database.
                return BulkEditValue.OfText(PrimaryBarcodeOn(connection, product.Uid));
            default:
                // Any column without a case here, such as one added later, fails loudly instead of
                // reading a default.
                throw new ArgumentOutOfRangeException(nameof(key), key.Column, "This bulk edit column is not stored for editing.");
        }
    }

    /// <summary>
    /// A product's current single barcode: its earliest product-level barcode row, one that belongs
    /// to no pack.
    /// </summary>
    internal static string? PrimaryBarcodeOn(DatastoreConnection connection, Guid productUid)
    {
        // Sorting by time first and then by value makes the choice stable when two barcodes share
        // a timestamp.
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT value FROM product_barcode WHERE product_uid = ?1 AND pack_uid IS NULL ORDER BY occurred_at_utc, value LIMIT 1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, productUid);
            // No matching row gives null, so a product without a product-level barcode reads as
            // empty text.
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_text(statement, 0).utf8_to_string() : null;
        }
        finally
        {
            // Finalizing in finally releases the statement even when binding or stepping throws.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// A product row with one column's value set. Used to build the changed product; the single
    /// barcode column is never applied here.
    /// </summary>
    internal static Product Apply(Product product, BulkEditColumn column, BulkEditValue value)
    {
        // Each case returns a new product through a with expression, and the given product is left
        // unchanged. Null text becomes an empty string. A null code, state or kind keeps the
        // current value. Null money or a null reference clears the field. A flag counts as set
        // only when it is true, so null and false both store false.
        return column switch
        {
            BulkEditColumn.Name => product with { Name = value.Text ?? string.Empty },
            BulkEditColumn.ReceiptName => product with { ReceiptName = value.Text ?? string.Empty },
            BulkEditColumn.Sku => product with { Sku = value.Text ?? string.Empty },
            BulkEditColumn.Description => product with { Description = value.Text ?? string.Empty },
            BulkEditColumn.ShelfLocation => product with { ShelfLocation = value.Text ?? string.Empty },
            BulkEditColumn.Category => product with { CategoryUid = value.Reference },
            BulkEditColumn.Brand => product with { BrandUid = value.Reference },
            BulkEditColumn.Unit => product with { UnitCode = value.Code ?? product.UnitCode },
            BulkEditColumn.Kind => product with { Type = BulkEditKindRules.TypeOf(value.Code) ?? product.Type },
            BulkEditColumn.Status => product with { State = value.State ?? product.State },
            BulkEditColumn.SalePrice => product with { RetailPrice = value.Money },
            BulkEditColumn.Cost => product with { CostPrice = value.Money },
            BulkEditColumn.MinPrice => product with { MinSellingPrice = value.Money },
            BulkEditColumn.Mrp => product with { Mrp = value.Money },
            BulkEditColumn.PriceIncludesTax => product with { PriceIsTaxInclusive = value.Flag == true },
            BulkEditColumn.TaxGroup => product with { TaxGroupUid = value.Reference },
            BulkEditColumn.NoDiscount => product with { DiscountProhibited = value.Flag == true },
            BulkEditColumn.PriceChangeAllowed => product with { PriceChangeAllowed = value.Flag == true },
            BulkEditColumn.GenericName => product with { GenericName = value.Text ?? string.Empty },
            BulkEditColumn.SaltComposition => product with { SaltComposition = value.Text ?? string.Empty },
            BulkEditColumn.Strength => product with { Strength = value.Text ?? string.Empty },
            BulkEditColumn.DosageForm => product with { DosageForm = value.Text ?? string.Empty },
            BulkEditColumn.StorageConditions => product with { StorageConditions = value.Text ?? string.Empty },
            BulkEditColumn.Medicine => product with { IsMedicine = value.Flag == true },
            BulkEditColumn.BatchTracked => product with { BatchTracked = value.Flag == true },
            BulkEditColumn.ExpiryTracked => product with { ExpiryTracked = value.Flag == true },
            _ => throw new ArgumentOutOfRangeException(nameof(column), column, "This column is not stored on the product row."),
        };
    }

    /// <summary>
    /// Built once, in the order of BulkEditColumns.All, keeping only columns that Apply can set.
    /// </summary>
    internal static IReadOnlyList<BulkEditColumn> ProductRowColumns { get; } = [.. BulkEditColumns.All.Where(IsProductRowColumn)];

    /// <summary>
    /// Both zero and null read as empty, so a level of 0 cannot be told apart from an unset one. A
    /// known base unit is needed to turn the scaled value into a quantity, and without one the
    /// value reads as empty.
    /// </summary>
    private static BulkEditValue Level(long? scaled, Unit? baseUnit) =>
        scaled is not (null or 0) && baseUnit is not null
        ? BulkEditValue.OfQuantity(Quantity.FromScaledUnits(scaled.Value, baseUnit)) : BulkEditValue.OfQuantity(null);

    /// <summary>
    /// Runs a query that takes one uid as parameter 1, and returns true when the first step yields
    /// a row.
    /// </summary>
    private static bool Exists(DatastoreConnection connection, string sql, Guid uid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}

/// <summary>
/// A stored product with the values a bulk edit sees for it, whether it has options, and its
/// preferred supplier link.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditStoredProduct(Product Product, bool HasOptions,
    IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> Values, Guid? PreferredSupplierLinkUid);
