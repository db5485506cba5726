using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate
{
    /// <summary>
    /// The workbook's columns: the item's own fields, then its pricing, stock, tracking, medicine
    /// details, codes and the packs above the item. The ids are the import's column names, kept as the
    /// spreadsheet shows them, so the import reads a row of this sheet unchanged. "options"
    /// and "profit" are columns of their own — a size matrix and a margin — that the import does not read.
    /// </summary>
    [EditionFeature(Feature.InterchangeBulkCreate)]
    public static class BulkCreateColumns
    {
        /// <summary>
        /// The pack unit words that mark which shop pack a pack column belongs to; every pack
        /// column's packUnit is one of these three.
        /// </summary>
        public const string BoxUnit = "box";
        public const string CartonUnit = "carton";
        public const string StripUnit = "strip";

        /// <summary>The ids of the columns the pack rules name; each is the id its Make call below gives.</summary>
        public const string Type = "type";
        public const string StripSize = "strip_size";
        public const string StripPrice = "strip_price";
        public const string StripBarcode = "strip_barcode";
        public const string StripStock = "strip_stock";
        public const string BoxSize = "box_size";
        public const string CartonSize = "carton_size";
        public const string CartonPrice = "carton_price";
        public const string CartonBarcode = "carton_barcode";
        public const string CartonStock = "carton_stock";

        /// <summary>
        /// Built before ById, which reads it; static fields initialise in textual order, so moving
        /// ById above this line would see a null array.
        /// </summary>
        private static readonly BulkCreateColumn[] AllColumns = Build();

        /// <summary>
        /// Ordinal and case-sensitive, so "SKU" or "Name" does not find a column. ToDictionary
        /// throws on a duplicate id, so two Make calls sharing an id fail the type's initialiser.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BulkCreateColumn> ById =
            AllColumns.ToDictionary(column => column.Id, StringComparer.Ordinal);

        /// <summary>Every column in the order of the sheet.</summary>
        public static System.Collections.Generic.IReadOnlyList<BulkCreateColumn> All => AllColumns;

        /// <summary>The title column, the item's name.</summary>
        public static BulkCreateColumn Title => AllColumns[0];

        /// <summary>One column by the id the import names it by, or null for an id the book does not carry.</summary>
        public static BulkCreateColumn? Find(string id) => id is not null && ById.TryGetValue(id, out var column) ? column : null;

        /// <summary>
        /// The role a cell of <paramref name="columnId"/> plays across its item's rows in a
        /// family paste. The per-unit codes and quantities are <see cref="BulkCreateFamilyRole.OptionOwn"/>
        /// (each unit of a family carries its own), the head's sku names the family; a pack column is
        /// <see cref="BulkCreateFamilyRole.Locked"/>, every other column <see cref="BulkCreateFamilyRole.FamilyOwn"/>;
        /// a unit's own money and reorder values seed the item's other units
        /// (<see cref="BulkCreateFamilyRole.StartingValue"/>); the derived columns are recomputed, never pasted.
        /// </summary>
        public static BulkCreateFamilyRole FamilyRoleOf(string columnId, bool isHead)
        {
            // A null id would otherwise fall through to the default branch and be read as a plain
            // family column.
            System.ArgumentNullException.ThrowIfNull(columnId);
            switch (columnId)
            {
                // The sku is the only column whose role depends on whether the row is the head.
                case "sku":
                    // the head's code names the family; each unit codes its own
                    return isHead ? BulkCreateFamilyRole.ItemKey : BulkCreateFamilyRole.OptionOwn;
                case "opening_qty":
                case "bought_qty":
                case "barcode":
                    return BulkCreateFamilyRole.OptionOwn;      // each unit counts and codes its own
                case "mrp":
                case "cost":
                case "min_selling_price":
                case "price":
                case "reorder_minimum":
                case "reorder_point":
                case "reorder_quantity":
                    return BulkCreateFamilyRole.StartingValue;  // a unit's own value seeds the blank of another unit
                case "options":
                case "profit":
                    return BulkCreateFamilyRole.Derived;        // recomputed from the units and the money, never pasted
                // An unknown id finds no column, so the null-coalescing yields false and the
                // column counts as FamilyOwn rather than Locked.
                default:
                    // a pack column lives on its pack, not on its unit
                    return Find(columnId)?.IsPack ?? false ? BulkCreateFamilyRole.Locked : BulkCreateFamilyRole.FamilyOwn;
            }
        }

        /// <summary>
        /// The columns <paramref name="access"/> opens, in sheet order — the head's shape. There is
        /// no per-operator column access: every permitted operator sees every usable column (idea
        /// 360-790 retired the column-narrowing person model); the only narrowing left is the
        /// per-kind need already on each column.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<BulkCreateColumn> Available(BulkCreateAccess access)
        {
            // A fresh list wrapped read-only, so a caller cannot add to or reorder the shared
            // AllColumns array.
            var shown = new System.Collections.Generic.List<BulkCreateColumn>();
            // Filtering AllColumns keeps sheet order; a column with BulkCreateNeed.None passes
            // only if Allows admits None.
            shown.AddRange(AllColumns.Where(column => access.Allows(column.Need)));
            return shown.AsReadOnly();
        }

        /// <summary>
        /// The columns one new item of the chosen type opens — the starting shape of that type's
        /// start workbook (<see cref="BulkCreateStartColumns"/>), kept to the columns this book carries
        /// and <paramref name="access"/> allows, for the head of a sheet fresh from Add products.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Starting(BulkCreateAccess access)
        {
            // Ids come in the start-column order for the type, not sheet order. An id this book
            // does not carry is dropped rather than thrown on.
            var ids = new System.Collections.Generic.List<string>();
            ids.AddRange(BulkCreateStartColumns.For(access.Type)
                .Where(id => Find(id) is { } column && access.Allows(column.Need)));
            return ids.AsReadOnly();
        }

        /// <summary>
        /// Whether the column is one of the item's settings — its unit, type, tax-inclusive price,
        /// serial capture, device type, medicine flag and price-change allowance.
        /// </summary>
        public static bool IsDefaultOnly(string id) => id is "unit" or "type" or "price_tax_inclusive"
            or "serial_capture" or "device_type" or "medicine" or "price_change_allowed";

        /// <summary>
        /// Whether the serial-capture cell reads as yes — the workbook shows a tick as the word "yes",
        /// while a person or another system may type "true"/"1"/a tick glyph.
        /// </summary>
        public static bool IsSerialOn(string cell) => BulkCreateCellText.IsYes(cell);

        /// <summary>The serial-capture mode a cell reads as — "one" for "yes", "off" for "no", any other text unchanged.</summary>
        public static string SerialCaptureWord(string cell) => cell switch
        {
            "yes" => "one",            // a boolean column's tick
            "no" => "off",
            _ => cell,                 // any mode passes through unchanged
        };

        /// <summary>Whether a row typed as <paramref name="kindText"/> carries no stock at all.</summary>
        public static bool IsNotStocked(string kindText)
        {
            // A null or blank type is never treated as non-stocked, so a row with no type keeps
            // its stock columns.
            var kind = (kindText ?? string.Empty).Trim();
            return kind.Length > 0
                && ProductImportVocabulary.TypeMeaning(ProductImportVocabulary.Compact(kind))
                    is "non_stocked" or "service";
        }

        /// <summary>
        /// The columns working stock, its thresholds,
        /// the batch lines and the batch-tracked choice take — the columns a non-stocked row sends blank,
        /// pack stock included.
        /// A service divides by nothing; a non-stocked good has no physical units or packs to count.
        /// Costing, pricing and the barcode a service prints are untouched.
        /// </summary>
        public static bool NeedsStock(BulkCreateColumn column)
        {
            System.ArgumentNullException.ThrowIfNull(column);
            // Every pack column counts, not only the stock ones: box_size, box_price and
            // box_barcode blank on a non-stocked row as well as box_stock. The barcode, cost and
            // price columns are left out, so a service keeps them.
            return column.IsPack || column.Id is "opening_qty"
                or "bought_qty" or "reorder_minimum" or "reorder_point"
                or "batch_tracked" or "reorder_quantity" or "expiry_tracked";
        }

        /// <summary>
        /// Order here is the sheet's column order, and Title relies on "name" staying first.
        /// Several columns share an import name: every pack's size writes "pack_factor", and each
        /// pack's stock writes "opening_qty" like the item's own stock, told apart by packUnit and
        /// part. A column with an empty import name ("options", "profit", "bought_qty") has no
        /// import column of its own.
        /// </summary>
        private static BulkCreateColumn[] Build() =>
        [
            // the item's own columns — its name, options, description, category, shelf and unit
            Make("name", "name", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 260),
            Make("options", string.Empty, BulkCreateColumnGroup.Basics, BulkCreateCellKind.Options, width: 104, need: BulkCreateNeed.Variants, derived: true),
            Make("receipt_name", "receipt_name", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 180),
            Make("sku", "sku", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Code, 130),
            Make("description", "description", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 220),
            Make("shelf_location", "shelf_location", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 130),
            Make("category", "category", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 170),
            Make("brand", "brand", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 150),
            Make("unit", "unit", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 100),
            Make("type", "type", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 120),
            Make("serial_capture", "serial_capture", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Tick, 140, need: BulkCreateNeed.Serials),
            Make("device_type", "device_type", BulkCreateColumnGroup.Basics, BulkCreateCellKind.Text, 140, need: BulkCreateNeed.Serials),

            // the item's pricing
            Make("cost", "cost", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Amount, 110, need: BulkCreateNeed.ViewCost),
            Make("min_selling_price", "min_selling_price", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Amount, 120),
            Make("price", "price", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Amount, 110),
            Make("mrp", "mrp", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Amount, 100),
            Make("profit", string.Empty, BulkCreateColumnGroup.Prices, BulkCreateCellKind.Amount, 100, need: BulkCreateNeed.ViewCost, derived: true),
            Make("price_tax_inclusive", "price_tax_inclusive", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Tick, 120),
            Make("tax_group", "tax_group", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Percent, 110),
            Make("discount_prohibited", "discount_prohibited", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Tick, 110),
            Make("price_change_allowed", "price_change_allowed", BulkCreateColumnGroup.Prices, BulkCreateCellKind.Tick, 130),

            // the item's own stock and the thresholds an alert runs on
            Make("opening_qty", "opening_qty", BulkCreateColumnGroup.Stock, BulkCreateCellKind.Quantity, 120, BulkCreateNeed.AdjustStock),
            Make("bought_qty", string.Empty, BulkCreateColumnGroup.Stock, BulkCreateCellKind.Quantity, 130, BulkCreateNeed.RecordPurchase),
            Make("reorder_minimum", "reorder_minimum", BulkCreateColumnGroup.Stock, BulkCreateCellKind.Quantity, 110, BulkCreateNeed.ManageLevels),
            Make("reorder_point", "reorder_point", BulkCreateColumnGroup.Stock, BulkCreateCellKind.Quantity, 110, BulkCreateNeed.ManageLevels),
            Make("reorder_quantity", "reorder_quantity", BulkCreateColumnGroup.Stock, BulkCreateCellKind.Quantity, 110, BulkCreateNeed.ManageLevels),

            // batches and expiry, on their own permission
            Make("batch_tracked", "batch_tracked", BulkCreateColumnGroup.Tracking, BulkCreateCellKind.Tick, 110, BulkCreateNeed.Batches),
            Make("expiry_tracked", "expiry_tracked", BulkCreateColumnGroup.Tracking, BulkCreateCellKind.Tick, 110, BulkCreateNeed.Batches),

            // the medicine block, beside its column group in the sheet
            Make("medicine", "medicine", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Tick, 110),
            Make("generic_name", "generic_name", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Text, 170),
            Make("salt_composition", "salt_composition", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Text, 190),
            Make("strength", "strength", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Text, 110),
            Make("dosage_form", "dosage_form", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Text, 130),
            Make("storage_conditions", "storage_conditions", BulkCreateColumnGroup.Medicine, BulkCreateCellKind.Text, 190),

            // the item's codes, its own bare unit barcode first
            Make("barcode", "barcode", BulkCreateColumnGroup.Codes, BulkCreateCellKind.Code, 150),

            // the shop-made stacks boxes and cartons get stickers for
            Make("box_size", "pack_factor", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 100, BulkCreateNeed.Packs, BoxUnit, BulkCreatePackPart.Size),
            Make("box_price", "pack_sell_price", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Amount, 110, BulkCreateNeed.Packs, BoxUnit, BulkCreatePackPart.Price),
            Make("box_barcode", "pack_barcode", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Code, 150, BulkCreateNeed.Packs, BoxUnit, BulkCreatePackPart.Barcode),
            Make("box_stock", "opening_qty", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 100, BulkCreateNeed.PackStock, BoxUnit, BulkCreatePackPart.Stock),

            Make("carton_size", "pack_factor", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 110, BulkCreateNeed.Packs, CartonUnit, BulkCreatePackPart.Size),
            Make("carton_price", "pack_sell_price", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Amount, 120, BulkCreateNeed.Packs, CartonUnit, BulkCreatePackPart.Price),
            Make("carton_barcode", "pack_barcode", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Code, 150, BulkCreateNeed.Packs, CartonUnit, BulkCreatePackPart.Barcode),
            Make("carton_stock", "opening_qty", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 110, BulkCreateNeed.PackStock, CartonUnit, BulkCreatePackPart.Stock),

            // the third shop pack — the blister strip a pharmacy sells
            Make("strip_size", "pack_factor", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 100, BulkCreateNeed.Packs, StripUnit, BulkCreatePackPart.Size),
            Make("strip_price", "pack_sell_price", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Amount, 110, BulkCreateNeed.Packs, StripUnit, BulkCreatePackPart.Price),
            Make("strip_barcode", "pack_barcode", BulkCreateColumnGroup.Packs, BulkCreateCellKind.Code, 150, BulkCreateNeed.Packs, StripUnit, BulkCreatePackPart.Barcode),
            Make("strip_stock", "opening_qty", BulkCreateColumnGroup.Packs, BulkCreateCellKind.WholeNumber, 100, BulkCreateNeed.PackStock, StripUnit, BulkCreatePackPart.Stock),
        ];

        /// <summary>
        /// Width is the column's display width; need defaults to None, and packUnit stays empty and
        /// part None for a column that is not a pack column.
        /// </summary>
        private static BulkCreateColumn Make(string id, string importColumn, BulkCreateColumnGroup group,
            BulkCreateCellKind kind, int width, BulkCreateNeed need = BulkCreateNeed.None,
            string packUnit = "", BulkCreatePackPart part = BulkCreatePackPart.None, bool derived = false) =>
            new BulkCreateColumn(id, importColumn, group, kind, width, need, packUnit, part, derived);
    }
}
