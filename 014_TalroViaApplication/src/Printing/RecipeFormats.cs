/*
 * Maps each ready label format to a RecipeSpec whose row builder turns a RecipeInclusion (the set
 * of ticked fields) into an ordered list of recipe rows. All specs are built once into a static
 * dictionary when the class is first used, and For is the only public way to read them. Each
 * format's lambda lists its rows from top to bottom, using conditional expressions that yield null
 * for unticked fields. Compact drops those nulls and flattens the lists returned by DeviceLines
 * and Extras. Shared helpers such as NameRow, PriceRow, ShopRow and MrpPair keep the common rows
 * the same across formats, and none of the lambdas reads its RecipeContext argument.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

// The ready label formats, each as a recipe of rows.
[EditionFeature(Feature.Certification)]
internal static class RecipeFormats
{
    // The ready formats, keyed as the page keys them.
    private static readonly Dictionary<LabelFormat, RecipeSpec> Specs = Build();

    /// <summary>
    /// These are compile-time constants, so Build can use them from the Specs initializer even
    /// though they are declared after it. A static readonly field declared here would still be zero
    /// when Build runs. They are the default priorities for each row kind, from price at 100 down
    /// to shop at 30, and the foot lines from Extras start below them at 20.
    /// </summary>
    private const int Price = 100;
    /// <summary>
    /// Name rows also carry a multiplier, which ranges from 850 to 1350 across the formats and
    /// which NameRow passes through unchanged.
    /// </summary>
    private const int Name = 90;
    /// <summary>
    /// Every barcode row and the QR row in this class use this priority.
    /// </summary>
    private const int Code = 80;
    /// <summary>
    /// Shop is also reused as the priority of the Pharmacy generic-name line.
    /// </summary>
    private const int Shop = 30;
    /// <summary>
    /// VariantRow uses this priority. Formats that want a stronger variant line build their own row
    /// at 87 or 45 instead.
    /// </summary>
    private const int Variant = 40;
    /// <summary>
    /// MrpPair uses this priority. Several formats build their own MRP pair with priority 89 or 40,
    /// some with a non-zero last argument.
    /// </summary>
    private const int MrpRow = 50;

    /// <summary>
    /// Looks the format up in the prebuilt table. Any LabelFormat value not registered in Build,
    /// including an integer cast outside the enum, throws ArgumentOutOfRangeException carrying that
    /// value rather than returning null.
    /// </summary>
    public static RecipeSpec For(LabelFormat format) =>
        Specs.TryGetValue(format, out var spec)
            ? spec
            : throw new ArgumentOutOfRangeException(
                nameof(format), format, "Not one of the ready formats.");

    /// <summary>
    /// The row lambdas are stored, not run, so the inclusion checks and any throw from Extras
    /// happen only when a stored lambda is later invoked.
    /// </summary>
    private static Dictionary<LabelFormat, RecipeSpec> Build()
    {
        var specs = new Dictionary<LabelFormat, RecipeSpec>();
        // Writes through the indexer, so registering the same format twice keeps the later spec
        // instead of throwing. alwaysStack defaults to false, and BigBox is the only format here
        // that passes true.
        void Add(LabelFormat format,
            Func<RecipeContext, RecipeInclusion, List<RecipeRow>> rows,
            bool alwaysStack = false) =>
            specs[format] = new RecipeSpec(LabelFormatCatalogue.Of(format), alwaysStack, rows);

        // Common — the everyday labels.
        Add(LabelFormat.Classic, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Brand,
                LabelShownField.Unit)));
        // Has the same kinds of rows as Classic, but the price moves above the name at HeroXl
        // size, the name is not bold and uses 900, the MRP pair comes before the barcode, and
        // Brand is not a foot line.
        Add(LabelFormat.PriceFirst, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.HeroXl) : null,
            inc[LabelShownField.Name] ? NameRow(false, 900) : null, VariantRow(inc), MrpPair(inc),
            new BarcodeRecipeRow(Code, 420, 22000),
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Unit)));
        // The shop line is a band whenever the shop name or the logo is ticked, and the logo flag
        // is passed into it, so unlike ShopRow a band appears even without a logo. The shop phone
        // pair sits at priority 10.
        Add(LabelFormat.ShopName, (_, inc) => Compact(
            inc[LabelShownField.ShopName] || inc[LabelShownField.Logo]
                ? new BandRecipeRow(60, inc[LabelShownField.Logo]) : null,
            inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            inc[LabelShownField.ShopPhone]
                ? new PairsRecipeRow(LabelLeftOutKind.ShopPhone, 10, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.ShopPhone, LabelFieldKind.ShopPhone) },
                    1000, 0)
                : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // With no price row, the SKU takes the price slot with the Price priority and hero size.
        // Sku is left out of Extras so it cannot appear twice, and Brand, Category and Unit get
        // 20, 10 and 0 when all are ticked.
        Add(LabelFormat.NoPrice, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Sku]
                ? new TextRecipeRow(LabelLeftOutKind.Sku, Price, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.Sku }, true, 1, 620, false)
                : null,
            Extras(inc, 20, LabelShownField.Brand, LabelShownField.Category,
                LabelShownField.Unit)));

        // Medical.
        Add(LabelFormat.MrpAndPrice, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Mrp] && inc[LabelShownField.Price] ? new DuoRecipeRow(Price)
                : !inc[LabelShownField.Price] ? MrpPair(inc)
                : PriceRow(RecipeTextSize.Hero),
            Extras(inc, 20, LabelShownField.Sku)));
        // MrpAndPrice above uses one DuoRecipeRow only when MRP and price are both ticked. With
        // price unticked it falls back to MrpPair, which is null if MRP is unticked too. With only
        // price ticked it uses PriceRow. Pharmacy keeps the two prices as separate rows. The batch
        // and expiry pair is built only if at least one is ticked, so its Items array holds one or
        // two entries, with batch first. The MRP pair's last argument is 1000 when price is shown
        // and 1900 when it is not.
        Add(LabelFormat.Pharmacy, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null,
            inc[LabelShownField.GenericName]
                ? new TextRecipeRow(LabelLeftOutKind.GenericName, Shop, RecipeTextSize.Small,
                    new[] { LabelFieldKind.GenericName }, false, 1, 1000, false)
                : null,
            inc[LabelShownField.Batch] || inc[LabelShownField.Expiry]
                ? new PairsRecipeRow(LabelLeftOutKind.Batch, 86, RecipeTextSize.Small,
                    Items(inc[LabelShownField.Batch], LabelLeftOutKind.Batch, LabelFieldKind.Batch)
                        .Concat(Items(inc[LabelShownField.Expiry], LabelLeftOutKind.Expiry,
                            LabelFieldKind.ExpiryDate)).ToArray(),
                    1100, 0)
                : null,
            inc[LabelShownField.Manufactured]
                ? new PairsRecipeRow(LabelLeftOutKind.Manufactured, 25, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Manufactured, LabelFieldKind.ManufactureDate) },
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Price]
                ? new TextRecipeRow(LabelLeftOutKind.Price, 88, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.SellingPrice }, true, 1, 800, false)
                : null,
            inc[LabelShownField.Mrp]
                ? new PairsRecipeRow(LabelLeftOutKind.Mrp, 89, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Mrp, LabelFieldKind.MaximumRetailPrice) },
                    1000, inc[LabelShownField.Price] ? 1000 : 1900)
                : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Unit)));

        // Devices — brand and device details first.
        Add(LabelFormat.Electronics, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 45, RecipeTextSize.Small,
                    new[] { LabelFieldKind.Brand }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            DeviceLines(inc, serialPriority: 72, imeiPriority: 70),
            inc[LabelShownField.Warranty]
                ? new PairsRecipeRow(LabelLeftOutKind.Warranty, 60, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Warranty, LabelFieldKind.Warranty) },
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // Compared with Electronics above, the device-line priorities are swapped. Here IMEI at 75
        // outranks serial at 70, while there serial at 72 outranks IMEI at 70, though DeviceLines
        // always lists IMEI first. Phone also builds its own bold Big variant row at 87 in place
        // of VariantRow, and puts warranty at 55 instead of 60.
        Add(LabelFormat.Phone, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 45, RecipeTextSize.Small,
                    new[] { LabelFieldKind.Brand }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name] ? NameRow(true, 900) : null,
            inc[LabelShownField.Variant]
                ? new TextRecipeRow(LabelLeftOutKind.Variant, 87, RecipeTextSize.Big,
                    new[] { LabelFieldKind.VariantAttributes }, true, 1, 1000, false)
                : null,
            DeviceLines(inc, serialPriority: 70, imeiPriority: 75),
            inc[LabelShownField.Warranty]
                ? new PairsRecipeRow(LabelLeftOutKind.Warranty, 55, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Warranty, LabelFieldKind.Warranty) },
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku)));

        // Grocery — by weight.
        Add(LabelFormat.WeighedItem, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null,
            inc[LabelShownField.NetWeight]
                ? new TextRecipeRow(LabelLeftOutKind.NetWeight, 92, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.Weight }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.PricePerKg]
                ? new TextRecipeRow(LabelLeftOutKind.PricePerKg, 70, RecipeTextSize.Small,
                    new[] { LabelFieldKind.PricePerKg }, false, 1, 1000, false)
                : null,
            inc[LabelShownField.PackedOn]
                ? new TextRecipeRow(LabelLeftOutKind.PackedOn, 56, RecipeTextSize.Small,
                    new[] { LabelFieldKind.PackedDate }, false, 1, 1000, false)
                : null,
            inc[LabelShownField.BestBefore]
                ? new TextRecipeRow(LabelLeftOutKind.BestBefore, 58, RecipeTextSize.Small,
                    new[] { LabelFieldKind.BestBefore }, true, 1, 1000, false)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Brand, LabelShownField.Unit)));
        // Uses the same batch and expiry pair as Pharmacy, with 1150 in place of 1100. Its MRP
        // pair always carries 1300 as the last argument, whether or not price is ticked. Brand
        // leads the Extras, so Brand, Sku and Unit get 20, 10 and 0 when all are ticked.
        Add(LabelFormat.BatchExpiry, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            inc[LabelShownField.Batch] || inc[LabelShownField.Expiry]
                ? new PairsRecipeRow(LabelLeftOutKind.Batch, 86, RecipeTextSize.Small,
                    Items(inc[LabelShownField.Batch], LabelLeftOutKind.Batch, LabelFieldKind.Batch)
                        .Concat(Items(inc[LabelShownField.Expiry], LabelLeftOutKind.Expiry,
                            LabelFieldKind.ExpiryDate)).ToArray(),
                    1150, 0)
                : null,
            inc[LabelShownField.Manufactured]
                ? new PairsRecipeRow(LabelLeftOutKind.Manufactured, 25, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Manufactured, LabelFieldKind.ManufactureDate) },
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Mrp]
                ? new PairsRecipeRow(LabelLeftOutKind.Mrp, 89, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Mrp, LabelFieldKind.MaximumRetailPrice) },
                    1000, 1300)
                : null,
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Brand, LabelShownField.Sku, LabelShownField.Unit)));

        // Clothing and sizes.
        Add(LabelFormat.Garment, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(false, 900) : null,
            inc[LabelShownField.Variant]
                ? new TextRecipeRow(LabelLeftOutKind.Variant, 87, RecipeTextSize.Big,
                    new[] { LabelFieldKind.VariantAttributes }, true, 1, 1000, false)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Brand)));
        // When the logo is ticked, ShopRow returns the band. Otherwise a ticked shop name gets its
        // own text row whose last flag is true, unlike the row ShopRow builds. A ticked size
        // replaces the name row with a SizeTitleRecipeRow that is told whether the name is ticked.
        // With size unticked, a plain name row at 850 is used.
        Add(LabelFormat.SizeCode, (_, inc) => Compact(
            inc[LabelShownField.Logo] ? ShopRow(inc, Shop)
                : inc[LabelShownField.ShopName]
                ? new TextRecipeRow(LabelLeftOutKind.ShopName, Shop, RecipeTextSize.Small,
                    new[] { LabelFieldKind.BusinessName }, true, 1, 1000, true)
                : null,
            inc[LabelShownField.Size] ? new SizeTitleRecipeRow(95, inc[LabelShownField.Name], 0)
                : inc[LabelShownField.Name] ? NameRow(false, 850) : null,
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Brand)));
        // Unlike SizeCode, the size here is a separate Mid text line at 55 under a bold name, and
        // the shop line comes straight from ShopRow.
        Add(LabelFormat.SizeWords, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null,
            inc[LabelShownField.Size]
                ? new TextRecipeRow(LabelLeftOutKind.Size, 55, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.SizeName }, false, 1, 1000, false)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Brand)));

        // Shelf and price tags.
        Add(LabelFormat.ShelfEdge, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1100) : null, VariantRow(inc), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.HeroXl) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Unit, LabelShownField.Brand)));
        // Like ShelfEdge just above, this format has no barcode row. Unit comes before Sku in
        // Extras, so a ticked Unit gets 20 and Sku gets 10.
        Add(LabelFormat.PriceTag, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.HeroXl) : null,
            inc[LabelShownField.Name] ? NameRow(false, 950) : null, VariantRow(inc), MrpPair(inc),
            Extras(inc, 20, LabelShownField.Unit, LabelShownField.Sku)));
        // The promo price row is built when either the price or the promo price is ticked, and it
        // receives both flags, so it can be created with only one of them set. This format has no
        // separate PriceRow or MrpPair.
        Add(LabelFormat.Promotion, (_, inc) => Compact(
            ShopRow(inc, Shop), inc[LabelShownField.Name] ? NameRow(true, 1000) : null,
            inc[LabelShownField.Price] || inc[LabelShownField.PromoPrice]
                ? new PromoPriceRecipeRow(Price,
                    inc[LabelShownField.Price], inc[LabelShownField.PromoPrice])
                : null,
            inc[LabelShownField.PromoOff] ? new PromoBadgeRecipeRow(60) : null,
            inc[LabelShownField.PromoUntil]
                ? new PairsRecipeRow(LabelLeftOutKind.PromoUntil, 25, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.PromoUntil, LabelFieldKind.PromotionUntil) },
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            Extras(inc, 20, LabelShownField.Sku)));

        // Barcode only — a wide barcode with small lines around it.
        Add(LabelFormat.BarcodeOnly, (_, inc) => Compact(
            inc[LabelShownField.ShopName]
                ? new TextRecipeRow(LabelLeftOutKind.ShopName, 30, RecipeTextSize.Small,
                    new[] { LabelFieldKind.BusinessName }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name]
                ? new TextRecipeRow(LabelLeftOutKind.Name, 50, RecipeTextSize.Small,
                    new[] { LabelFieldKind.ProductName, LabelFieldKind.ShortName },
                    true, 1, 1000, false)
                : null,
            new BarcodeRecipeRow(Code, 720, 32000),
            inc[LabelShownField.Price]
                ? new TextRecipeRow(LabelLeftOutKind.Price, 40, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.SellingPrice }, true, 1, 1000, false)
                : null,
            Extras(inc, 20, LabelShownField.Sku)));

        // Expiry, warranty, brand and large-box labels.
        Add(LabelFormat.ExpiryFirst, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Expiry]
                ? new PairsRecipeRow(LabelLeftOutKind.Expiry, 95, RecipeTextSize.Mid,
                    new[] { new PairItem(LabelLeftOutKind.Expiry, LabelFieldKind.ExpiryDate) },
                    1000, 1450)
                : null,
            inc[LabelShownField.Name] ? NameRow(false, 850) : null,
            inc[LabelShownField.Batch] || inc[LabelShownField.Manufactured]
                ? new PairsRecipeRow(LabelLeftOutKind.Batch, 50, RecipeTextSize.Small,
                    Items(inc[LabelShownField.Batch], LabelLeftOutKind.Batch, LabelFieldKind.Batch)
                        .Concat(Items(inc[LabelShownField.Manufactured],
                            LabelLeftOutKind.Manufactured, LabelFieldKind.ManufactureDate)).ToArray(),
                    1000, 0)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Price]
                ? new TextRecipeRow(LabelLeftOutKind.Price, 88, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.SellingPrice }, true, 1, 750, false)
                : null,
            inc[LabelShownField.Mrp]
                ? new PairsRecipeRow(LabelLeftOutKind.Mrp, 40, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Mrp, LabelFieldKind.MaximumRetailPrice) },
                    1000, 0)
                : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // Puts the warranty pair at 86 with a last argument of 1500, and builds its own price row
        // at priority 100 with an 850 multiplier instead of PriceRow's 1000. ExpiryFirst above
        // likewise leads with its key fact, putting the expiry pair at 95 ahead of the name.
        Add(LabelFormat.Warranty, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 45, RecipeTextSize.Small,
                    new[] { LabelFieldKind.Brand }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name] ? NameRow(true, 1000) : null, VariantRow(inc),
            inc[LabelShownField.Warranty]
                ? new PairsRecipeRow(LabelLeftOutKind.Warranty, 86, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.Warranty, LabelFieldKind.Warranty) },
                    1000, 1500)
                : null,
            new BarcodeRecipeRow(Code, 420, 22000),
            inc[LabelShownField.Price]
                ? new TextRecipeRow(LabelLeftOutKind.Price, 100, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.SellingPrice }, true, 1, 850, false)
                : null,
            inc[LabelShownField.ShopPhone]
                ? new PairsRecipeRow(LabelLeftOutKind.ShopPhone, 10, RecipeTextSize.Small,
                    new[] { new PairItem(LabelLeftOutKind.ShopPhone, LabelFieldKind.ShopPhone) },
                    1000, 0)
                : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // Brand is the lead line, bold and Big at 92, above a non-bold name at 850. Brand is
        // therefore left out of Extras.
        Add(LabelFormat.BrandFirst, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 92, RecipeTextSize.Big,
                    new[] { LabelFieldKind.Brand }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name] ? NameRow(false, 850) : null,
            VariantRow(inc),
            new BarcodeRecipeRow(Code, 420, 22000), MrpPair(inc),
            inc[LabelShownField.Price]
                ? new TextRecipeRow(LabelLeftOutKind.Price, 100, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.SellingPrice }, true, 1, 850, false)
                : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // Its barcode gets 360 and 30000 instead of the usual 420 and 22000, and its name row uses
        // 1350, the largest multiplier in this class. As in the ShopName format, the band appears
        // when either the shop name or the logo is ticked.
        Add(LabelFormat.BigBox, (_, inc) => Compact(
            inc[LabelShownField.ShopName] || inc[LabelShownField.Logo]
                ? new BandRecipeRow(60, inc[LabelShownField.Logo]) : null,
            inc[LabelShownField.Name] ? NameRow(true, 1350) : null,
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 50, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.Brand }, false, 1, 1000, false)
                : null,
            inc[LabelShownField.Variant]
                ? new TextRecipeRow(LabelLeftOutKind.Variant, 45, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.VariantAttributes }, true, 1, 1000, false)
                : null,
            new BarcodeRecipeRow(Code, 360, 30000), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku, LabelShownField.Unit)),
            alwaysStack: true);

        // QR stickers.
        Add(LabelFormat.QrCode, (_, inc) => Compact(
            ShopRow(inc, Shop),
            inc[LabelShownField.Brand]
                ? new TextRecipeRow(LabelLeftOutKind.Brand, 40, RecipeTextSize.Small,
                    new[] { LabelFieldKind.Brand }, true, 1, 1000, false)
                : null,
            inc[LabelShownField.Name] ? NameRow(true, 1000) : null,
            inc[LabelShownField.Variant]
                ? new TextRecipeRow(LabelLeftOutKind.Variant, 45, RecipeTextSize.Mid,
                    new[] { LabelFieldKind.VariantAttributes }, false, 1, 1000, false)
                : null,
            new QrMainRecipeRow(Code), MrpPair(inc),
            inc[LabelShownField.Price] ? PriceRow(RecipeTextSize.Hero) : null,
            Extras(inc, 20, LabelShownField.Sku)));
        // Not every format has a barcode row. ShelfEdge and PriceTag leave it out, QrCode uses
        // QrMainRecipeRow at the same Code priority, and only BarcodeOnly uses 720 and 32000.
        return specs;
    }

    // IMEI, serial and device facts, each only when ticked.
    private static List<RecipeRow> DeviceLines(
        RecipeInclusion inc, int serialPriority, int imeiPriority)
    {
        // Rows are listed in IMEI, serial, facts order. Callers vary only the IMEI and serial
        // priorities, and facts stays at 65.
        var rows = new List<RecipeRow>();
        if (inc[LabelShownField.Imei])
            rows.Add(new TextRecipeRow(LabelLeftOutKind.Imei, imeiPriority, RecipeTextSize.Small,
                new[] { LabelFieldKind.DeviceImei }, false, 1, 1000, false));
        if (inc[LabelShownField.Serial])
            rows.Add(new TextRecipeRow(LabelLeftOutKind.Serial, serialPriority, RecipeTextSize.Small,
                new[] { LabelFieldKind.DeviceSerial }, false, 1, 1000, false));
        if (inc[LabelShownField.DeviceFacts])
            rows.Add(new TextRecipeRow(LabelLeftOutKind.DeviceFacts, 65, RecipeTextSize.Small,
                new[] { LabelFieldKind.DeviceFacts }, false, 1, 1000, false));
        // With nothing ticked the list is empty, and Compact adds nothing for it.
        return rows;
    }

    // Null parts drop out; groups of rows are flattened in.
    private static List<RecipeRow> Compact(params object?[] parts)
    {
        var rows = new List<RecipeRow>();
        // Parts are taken in argument order, so the order written in each format is the order of
        // the returned rows.
        foreach (var part in parts)
        {
            // A single row is added as it is, and a list from DeviceLines or Extras is spliced in.
            // Null, or any object matching neither pattern, is skipped without error.
            if (part is RecipeRow row)
                rows.Add(row);
            else if (part is IEnumerable<RecipeRow> group)
                rows.AddRange(group);
        }
        return rows;
    }

    // The product name, bold or not, over as many lines as it needs.
    private static TextRecipeRow NameRow(bool bold, int multiplier = 1000) =>
        new(LabelLeftOutKind.Name, Name, RecipeTextSize.Name,
            new[] { LabelFieldKind.ProductName, LabelFieldKind.ShortName },
            bold, -1, multiplier, false);

    // The selling price at the given size.
    private static TextRecipeRow PriceRow(RecipeTextSize size) =>
        new(LabelLeftOutKind.Price, Price, size,
            new[] { LabelFieldKind.SellingPrice }, true, 1, 1000, false);

    // The variant line, when ticked.
    private static TextRecipeRow? VariantRow(RecipeInclusion inc)
    {
        // Returns null rather than a row so that Compact drops it.
        if (!inc[LabelShownField.Variant])
            return null;
        return new TextRecipeRow(LabelLeftOutKind.Variant, Variant, RecipeTextSize.Mid,
            new[] { LabelFieldKind.VariantAttributes }, false, 1, 1000, false);
    }

    // The MRP pair, when ticked.
    private static PairsRecipeRow? MrpPair(RecipeInclusion inc) =>
        inc[LabelShownField.Mrp]
            ? new PairsRecipeRow(LabelLeftOutKind.Mrp, MrpRow, RecipeTextSize.Small,
                new[] { new PairItem(LabelLeftOutKind.Mrp, LabelFieldKind.MaximumRetailPrice) },
                1000, 0)
            : null;

    // The business's own line: the logo band when the logo is ticked,
    // otherwise the business name.
    private static RecipeRow? ShopRow(RecipeInclusion inc, int priority)
    {
        // The logo wins: when both logo and shop name are ticked, only the band is returned. Null
        // is returned when neither is ticked.
        if (inc[LabelShownField.Logo])
            return new BandRecipeRow(priority, true);
        return inc[LabelShownField.ShopName]
            ? new TextRecipeRow(LabelLeftOutKind.ShopName, priority, RecipeTextSize.Small,
                new[] { LabelFieldKind.BusinessName }, true, 1, 1000, false) : null;
    }

    // One pair item, present only when its field is ticked.
    private static IEnumerable<PairItem> Items(
        bool ticked, LabelLeftOutKind key, LabelFieldKind field) =>
        !ticked ? Array.Empty<PairItem>() : [new PairItem(key, field)];

    // The ticked small foot lines, each ten below the one before it.
    private static List<RecipeRow> Extras(RecipeInclusion inc, int startPriority,
        params LabelShownField[] fields)
    {
        var rows = new List<RecipeRow>();
        // The priority comes from the field's position in the argument list, not from how many
        // ticked fields came before it. For example, Classic passes Sku, Brand, Unit. With Sku
        // unticked, Brand still gets 20 - 1 * 10 = 10 and Unit gets 20 - 2 * 10 = 0.
        for (var i = 0; i < fields.Length; i++)
        {
            // Unticked fields are skipped before the mapping, so a field with no mapping throws
            // only when it is ticked.
            if (!inc[fields[i]])
                continue;
            // Only Sku, Brand, Unit and Category map to a key and a field. Any other shown field
            // raises InvalidOperationException when its rows are built.
            var (key, field) = fields[i] switch
            {
                LabelShownField.Sku => (LabelLeftOutKind.Sku, LabelFieldKind.Sku),
                LabelShownField.Brand => (LabelLeftOutKind.Brand, LabelFieldKind.Brand),
                LabelShownField.Unit => (LabelLeftOutKind.Unit, LabelFieldKind.Unit),
                LabelShownField.Category => (LabelLeftOutKind.Category, LabelFieldKind.Category),
                _ => throw new InvalidOperationException($"{fields[i]} is not a small foot line."),
            };
            // Every foot line is small, not bold, one line, with the 1000 multiplier. A fourth
            // field would get 20 - 3 * 10 = -10, since nothing clamps the value.
            rows.Add(new TextRecipeRow(key, startPriority - i * 10, RecipeTextSize.Small,
                new[] { field }, false, 1, 1000, false));
        }
        // Returns an empty list when none of the fields is ticked.
        return rows;
    }
}
