/*
 * Builds sample label subjects for the label preview by routing invented products through the same
 * LabelSubjectBuilder the printer uses. CreateSet makes one sample for each Kind through Make,
 * then maps every LabelFormat to its family's sample through KindOf. LabelPreviewSampleSet returns
 * those samples and falls back to the General sample for any format missing from its map. Make
 * gathers the localised words and prices from WordsOf and assembles a product, a batch and the
 * optional promotion, device or weighed plan. It then overrides the barcode and descriptive fields
 * on the built subject.
 */
namespace TalroVia.Presentation.Features.Labels;

using Core.Editions;
using Core.Formatting;
using Core.Monetary;

using Application.Catalog;
using Application.Printing;

using Domain.Catalog;
using Domain.Inventory;
using Domain.Sales;

using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

/// <summary>Sample products for the label preview, built through the same builder the printer uses. Each format is rendered from the sample of its own family, because a pharmacy shelf label and a warranty ticket are not the same shape and one specimen rendered everywhere is a preview of none of them.</summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelPreviewSamples {
    public static LabelPreviewSampleSet CreateSet(LabelSubjectBuilder builder, ILocaliser localiser, IValueFormatter formatter,
        DateOnly businessDay) {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // Samples are built per family first, so formats of one family share a single instance;
        // Electronics and Phone both get the same Device object.
        var byKind = new Dictionary<Kind, LabelPreviewProduct>();

        foreach(var kind in Enum.GetValues<Kind>()) {
            byKind[kind] = Make(kind, builder, localiser, formatter, businessDay);
        }

        var byFormat = new Dictionary<LabelFormat, LabelPreviewProduct>();

        foreach(var format in Enum.GetValues<LabelFormat>()) {
            // Every format gets an entry, so For on a set from this method never reaches its
            // fallback.
            byFormat[format] = byKind[KindOf(format)];
        }

        // The General sample is passed separately so the set has something to return for formats
        // absent from its map.
        return new LabelPreviewSampleSet(byFormat, byKind[Kind.General]);
    }

    /// <summary>A single sample, for those that carry no format.</summary>
    public static LabelPreviewProduct Create(LabelSubjectBuilder builder, ILocaliser localiser, IValueFormatter formatter,
        DateOnly businessDay) {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // The result matches the General sample of CreateSet, but it is built fresh rather than
        // shared.
        return Make(Kind.General, builder, localiser, formatter, businessDay);
    }

    /// <summary>
    /// Several formats collapse into one family, and any format not named here gets the General
    /// sample.
    /// </summary>
    private static Kind KindOf(LabelFormat format) => format switch {
        LabelFormat.Pharmacy => Kind.Pharmacy,
        LabelFormat.WeighedItem => Kind.Weighed,
        LabelFormat.Warranty => Kind.Warranty,
        LabelFormat.Electronics or LabelFormat.Phone => Kind.Device,
        LabelFormat.Garment or LabelFormat.SizeCode or LabelFormat.SizeWords => Kind.Garment,
        LabelFormat.Promotion => Kind.Promotion,
        _ => Kind.General
    };

    private static LabelPreviewProduct Make(Kind kind, LabelSubjectBuilder builder, ILocaliser localiser,
        IValueFormatter formatter, DateOnly businessDay) {
        // Prices use the formatter's currency, and so does the scale template below, which depends
        // on its decimal places.
        var currency = formatter.Profile.Currency;
        var words = WordsOf(kind);

        // The identifier is empty because the sample is never stored. Only the weighed sample is
        // sold by the kilogram, and only Warranty and Device samples carry a 12-month cover.
        var product = new Product {
            Uid = Guid.Empty,
            Name = localiser.Text(words.Name),
            ReceiptName = localiser.Text(words.ShortName),
            UnitCode = kind == Kind.Weighed ? "kilogram" : "ea",
            Sku = Sku,
            RetailPrice = Money.FromDecimal(words.Price, currency),
            WarrantyCovers = kind == Kind.Warranty || kind == Kind.Device ? WarrantyCover.FromLegacyMonths(12, false) : null
        };

        // The two dates are set relative to the business day, three months before it and two years
        // after it, so the printed dates move with the day shown. The second price comes from the
        // words' Mrp.
        var batch = new Batch(Guid.Empty, Guid.Empty, localiser.Text(words.Batch), businessDay.AddMonths(-3), businessDay.AddYears(2),
            null, Money.FromDecimal(words.Mrp, currency), null, null, BatchState.Active);

        // Only the Promotion sample carries a promotion, named after the product and given a date
        // ten days past the business day.
        LinePromotion? promotion = kind != Kind.Promotion ? null : LinePromotion.OfPercentage(
            Guid.Empty, localiser.Text(words.Name), 200000, businessDay.AddDays(10));

        // The sample IMEI is both the device's identifying value and the first of its codes. A
        // second IMEI and a serial number are listed alongside it.
        var device = kind != Kind.Device ? null : new LabelDevice(Guid.Empty, SampleImei, new UnitFactsCopy(
            DeviceCondition.NewSealed, null, null, string.Empty, false, true, [
                new DeviceCode(SampleImei, DeviceCodeKind.Imei),
                new DeviceCode("356938035643874", DeviceCodeKind.Imei),
                new DeviceCode("R58X30LWQAE", DeviceCodeKind.SerialNumber)
            ]), product.RetailPrice);

        // The plan weighs 1.250 kg at the product's retail price with a three-day best-before. It
        // uses a scale barcode template chosen by the currency's decimal places.
        var weighed = kind == Kind.Weighed ? WeighedLabelPlanner.Plan(new WeighedLabelRequest(
            new LabelWeighedInput(SampleWeightKg, businessDay, SampleBestBeforeDays), product.RetailPrice,
            ShippedUnits.ByCode("kilogram"), [SampleItemCode], ScaleBarcodeTemplates.For(currency.DecimalPlaces))) : null;

        // The barcode is chosen in order: the weighed barcode if the plan can print, then the
        // device's code, then the fixed sample barcode. A weighed plan that cannot print therefore
        // falls through to the fixed one.
        var barcode = weighed is { CanPrint: true } ? weighed.Barcode : device?.Code ?? Barcode;

        // Symbology is classified from the final barcode, so it matches whichever barcode was
        // chosen above. GenericName is filled only for the pharmacy sample, and MainProductName
        // stays empty when the words carry no Main key.
        var subject = builder.Build(product, batch, localiser.Text(words.Category), null, promotion, device,
            nameMode: LabelNameMode.FullName) with {
            Barcode = barcode,
            Symbology = BarcodeGenerator.Classify(barcode),
            Weighed = weighed,
            Brand = localiser.Text(words.Brand),
            GenericName = kind == Kind.Pharmacy ? localiser.Text(BarcodeLabelsDesignsStringKeys.SamplePharmacyGeneric) : string.Empty,
            VariantWords = localiser.Text(words.Variant),
            SizeCode = localiser.Text(BarcodeLabelsDesignsStringKeys.SampleSizeCode),
            SizeName = localiser.Text(BarcodeLabelsDesignsStringKeys.SampleSizeName),
            MainProductName = words.Main is { } main ? localiser.Text(main) : string.Empty
        };

        // Every sample is wrapped with an empty identifier, the same localised sample label and a
        // flag of true.
        return new LabelPreviewProduct(Guid.Empty, localiser.Text(BarcodeLabelsDesignsStringKeys.SampleLabel), subject, true);
    }

    /// <summary>
    /// Warranty and Device share their words, and Promotion and General differ only in price. Each
    /// pair of numbers is Price then Mrp; the pharmacy sample, for example, sells at 118 against
    /// 125.
    /// </summary>
    private static SampleWords WordsOf(Kind kind) => kind switch {
        Kind.Pharmacy => new SampleWords(BarcodeLabelsDesignsStringKeys.SamplePharmacyName,
            BarcodeLabelsDesignsStringKeys.SamplePharmacyShort, BarcodeLabelsDesignsStringKeys.SamplePharmacyBrand,
            BarcodeLabelsDesignsStringKeys.SamplePharmacyCategory, BarcodeLabelsDesignsStringKeys.SamplePharmacyBatch,
            BarcodeLabelsDesignsStringKeys.SamplePharmacyVariant, 118, 125),
        Kind.Warranty or Kind.Device => new SampleWords(BarcodeLabelsDesignsStringKeys.SampleWarrantyName,
            BarcodeLabelsDesignsStringKeys.SampleWarrantyShort, BarcodeLabelsDesignsStringKeys.SampleWarrantyBrand,
            BarcodeLabelsDesignsStringKeys.SampleWarrantyCategory, BarcodeLabelsDesignsStringKeys.SampleBatch,
            BarcodeLabelsDesignsStringKeys.SampleWarrantyVariant, 45999, 49999, BarcodeLabelsDesignsStringKeys.SampleWarrantyMain),
        Kind.Garment => new SampleWords(BarcodeLabelsDesignsStringKeys.SampleGarmentName,
            BarcodeLabelsDesignsStringKeys.SampleGarmentShort, BarcodeLabelsDesignsStringKeys.SampleGarmentBrand,
            BarcodeLabelsDesignsStringKeys.SampleGarmentCategory, BarcodeLabelsDesignsStringKeys.SampleBatch,
            BarcodeLabelsDesignsStringKeys.SampleGarmentVariant, 3450, 3900, BarcodeLabelsDesignsStringKeys.SampleGarmentMain),
        Kind.Weighed => new SampleWords(BarcodeLabelsDesignsStringKeys.SampleWeighedName,
            BarcodeLabelsDesignsStringKeys.SampleWeighedShort, BarcodeLabelsDesignsStringKeys.SampleBrand,
            BarcodeLabelsDesignsStringKeys.SampleCategory, BarcodeLabelsDesignsStringKeys.SampleBatch,
            BarcodeLabelsDesignsStringKeys.SampleVariant, 450, 480),
        Kind.Promotion => new SampleWords(BarcodeLabelsDesignsStringKeys.SampleProduct,
            BarcodeLabelsWrapUpStringKeys.SampleShortName, BarcodeLabelsDesignsStringKeys.SampleBrand,
            BarcodeLabelsDesignsStringKeys.SampleCategory, BarcodeLabelsDesignsStringKeys.SampleBatch,
            BarcodeLabelsDesignsStringKeys.SampleVariant, 1250, 1400),
        _ => new SampleWords(BarcodeLabelsDesignsStringKeys.SampleProduct,
            BarcodeLabelsWrapUpStringKeys.SampleShortName, BarcodeLabelsDesignsStringKeys.SampleBrand,
            BarcodeLabelsDesignsStringKeys.SampleCategory, BarcodeLabelsDesignsStringKeys.SampleBatch,
            BarcodeLabelsDesignsStringKeys.SampleVariant, 616, 640)
    };

    public const string Barcode = "8961010500473";

    public const string Sku = "10004175";

    public const string SampleItemCode = "00123";

    public const int SampleBestBeforeDays = 3;

    public const string SampleImei = "356938035643791";

    public const decimal SampleWeightKg = 1.250m;

    /// <summary>
    /// CreateSet builds one sample for each value here, and General doubles as the fallback sample.
    /// </summary>
    private enum Kind {
        General,
        Pharmacy,
        Warranty,
        Garment,
        Promotion,
        Device,
        Weighed
    }

    /// <summary>
    /// Main is optional, and only the Warranty, Device and Garment words set it.
    /// </summary>
    private sealed record SampleWords(ResourceKey Name, ResourceKey ShortName, ResourceKey Brand, ResourceKey Category, ResourceKey Batch,
        ResourceKey Variant, decimal Price, decimal Mrp, ResourceKey? Main = null);
}

/// <summary>Each format's sample, one per family.</summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed class LabelPreviewSampleSet {
    /// <summary>
    /// The map is kept as passed, not copied.
    /// </summary>
    private readonly IReadOnlyDictionary<LabelFormat, LabelPreviewProduct> byFormat;

    public LabelPreviewSampleSet(IReadOnlyDictionary<LabelFormat, LabelPreviewProduct> byFormat, LabelPreviewProduct general) {
        ArgumentNullException.ThrowIfNull(byFormat);
        ArgumentNullException.ThrowIfNull(general);

        this.byFormat = byFormat;
        General = general;
    }

    public LabelPreviewProduct General { get; }

    /// <summary>
    /// Formats absent from the map get the General sample rather than an exception.
    /// </summary>
    public LabelPreviewProduct For(LabelFormat format) => byFormat.TryGetValue(format, out var product) ? product : General;
}
