using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>What the promotion fields show: the offer, and the price they attach to.</summary>
/// <param name="Line">The promotion the label should show.</param>
/// <param name="RoundingMode">The till's rounding policy, so the shown price is the price charged.</param>
[EditionFeature(Feature.Printing)]
public readonly record struct LabelPromotion(LinePromotion Line, RoundingMode RoundingMode);

/// <summary>Turns a subject into the one value per field a label can print — the shared core of preview and print.</summary>
/// <remarks>
/// Every value is a formatted string, so the same text reaches the printer and the picture.
/// </remarks>
[EditionFeature(Feature.Printing)]
public static partial class LabelFieldResolver
{
    /// <summary>
    /// Percentages from PercentageOff are scaled so one whole percent is 10,000; dividing by this
    /// truncates, so 12.5% off (125,000) shows as 12 and anything under 1% shows nothing.
    /// </summary>
    private const long OneWholePercent = 10_000;

    /// <summary>
    /// The value of every field on a subject, showing the product's own name — the preview default.
    /// </summary>
    /// <param name="subject">The product, optionally at a level, optionally on a batch.</param>
    /// <param name="localiser">Resolves the handful of label-only words.</param>
    /// <param name="formatter">Formats money, quantities, and dates.</param>
    /// <returns>The values, plus the logo when the business set one.</returns>
    /// <exception cref="ArgumentNullException">A parameter was <see langword="null"/>.</exception>
    public static LabelFieldValues Resolve(LabelSubject subject, ILocaliser localiser, IValueFormatter formatter) =>
        Resolve(subject, localiser, formatter, LabelNameMode.FullName);

    /// <summary>
    /// Every field the subject can offer, naming it as the name mode asks; a field with no value is left out.
    /// The product's own MRP is used only for a design's format, whose MRP rows print only where the design ticks the MRP.
    /// </summary>
    public static LabelFieldValues Resolve(LabelSubject subject, ILocaliser localiser, IValueFormatter formatter, LabelNameMode nameMode, LabelFormat? format = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        // Only the product is checked here because every fallback below reads from it.
        ArgumentNullException.ThrowIfNull(subject.Product);

        var product = subject.Product;
        var text = new Dictionary<LabelFieldKind, string>();

        // The main product's name is used only in Main mode and only when it is non-empty;
        // otherwise the product's own name is shown.
        Put(text, LabelFieldKind.ProductName, nameMode == LabelNameMode.MainProduct && subject.MainProductName.Length > 0 ? subject.MainProductName : product.Name);
        Put(text, LabelFieldKind.ProductNameUrdu, product.NameUrdu);
        Put(text, LabelFieldKind.ShortName, product.ReceiptName);
        Put(text, LabelFieldKind.Sku, product.Sku);
        Put(text, LabelFieldKind.Barcode, subject.Barcode);

        // A weighed label prints its own total, a level its own price; otherwise the device's, then the product's.
        var price = subject.Weighed is { } weighed ? weighed.Price : subject.Level is { } level ? level.SellPrice : subject.Device?.Price ?? product.RetailPrice;
        // A missing or zero price leaves the Price field out rather than printing a zero.
        if (price is { } sellingPrice && !sellingPrice.IsZero)
        {
            Put(text, LabelFieldKind.SellingPrice, formatter.Amount(sellingPrice));
        }

        // The batch's own MRP; failing that, the product's, and only for a design's format.
        var mrp = subject.Batch?.Mrp ?? (format is not null ? product.Mrp : null);

        // The MRP belongs to the single unit, so a pack level's label leaves it off.
        if (subject.Level is null && mrp is { } markedMrp)
        {
            Put(text, LabelFieldKind.MaximumRetailPrice, formatter.Amount(markedMrp));
        }

        Put(text, LabelFieldKind.VariantAttributes, subject.VariantWords);
        Put(text, LabelFieldKind.SizeCode, subject.SizeCode);
        Put(text, LabelFieldKind.SizeName, subject.SizeName);
        PutPromotion(text, subject, price, localiser, formatter);
        PutDevice(text, subject, localiser, formatter);
        PutWeighed(text, subject, localiser, formatter);

        if (subject.Batch is { } batch)
        {
            Put(text, LabelFieldKind.Batch, batch.BatchNo);

            if (batch.ExpiresOn is { } expires)
            {
                Put(text, LabelFieldKind.ExpiryDate, formatter.BusinessDate(expires));
            }

            if (batch.ManufacturedOn is { } made)
            {
                Put(text, LabelFieldKind.PackedDate, formatter.BusinessDate(made));
            }
        }

        Put(text, LabelFieldKind.Unit, subject.Level?.UnitCode ?? product.UnitCode);

        Put(text, LabelFieldKind.Category, subject.CategoryName);
        Put(text, LabelFieldKind.BusinessName, subject.BusinessName);
        Put(text, LabelFieldKind.Brand, subject.Brand);
        // The Company field carries the shop's phone number.
        Put(text, LabelFieldKind.ShopPhone, subject.ShopPhone);

        // The subject's generic name, else the product's own.
        Put(text, LabelFieldKind.GenericName, subject.GenericName.Length > 0 ? subject.GenericName : product.GenericName);

        Put(text, LabelFieldKind.Warranty, WarrantyWords(subject, localiser));

        return new LabelFieldValues(text, subject.Logo);
    }

    /// <summary>
    /// The subject's own warranty words, or else what the product's first cover reads as. Stated in the cover's own
    /// unit, so a 90-day cover says 90 days and not "3 months".
    /// </summary>
    private static string WarrantyWords(LabelSubject subject, ILocaliser localiser)
    {
        if (subject.Warranty.Length > 0)
        {
            return subject.Warranty;
        }

        var covers = subject.Product.WarrantyCovers;

        // With no covers and no subject wording, the warranty is an empty string, which Put then
        // leaves out.
        if (covers is null || covers.Count <= 0)
        {
            return string.Empty;
        }

        // Only the first cover is shown even when the product has several.
        var cover = covers[0];

        // Any unit other than Day or Month falls to the years wording.
        return localiser.Plural(
            cover.Unit switch
            {
                WarrantyUnit.Day => LabelStringKeys.WarrantyDays,
                WarrantyUnit.Month => LabelStringKeys.WarrantyMonths,
                _ => LabelStringKeys.WarrantyYears,
            },
            cover.Length);
    }

    /// <summary>
    /// The promotion columns, when there is one to print: the discounted price, the date the promotion ends, and —
    /// when it comes to at least one whole percent — the percentage off. A level's label, a label with no promotion
    /// or no price, and a label whose offer no longer beats the price print nothing.
    /// </summary>
    private static void PutPromotion(Dictionary<LabelFieldKind, string> text, LabelSubject subject, Money? sellingPrice, ILocaliser localiser, IValueFormatter formatter)
    {
        // The promotion is priced against the single unit, so a pack level's label never shows it,
        // matching how the MRP is left off levels.
        if (subject.Level is not null || subject.Promotion is not { } promotion || sellingPrice is not { } price)
        {
            return;
        }

        // The same guard the bill applies, for the same reason: a promotion that rounds to nothing prints nothing.
        var after = PromotionBenefit.UnitPriceAfter(price, promotion.Line, promotion.RoundingMode, subject.Device?.MinPrice ?? subject.Product.MinSellingPrice).Item1;

        // A clamped or rounded-away offer can come out equal to the price; printing it then would
        // show a promotion that saves nothing, so all promotion fields stay empty.
        if (after >= price)
        {
            return;
        }

        Put(text, LabelFieldKind.PromotionPrice, formatter.Amount(after));
        Put(text, LabelFieldKind.PromotionUntil, formatter.BusinessDate(promotion.Line.EndsOn));

        // Integer division drops the fraction rather than rounding, so a label never claims more
        // off than the offer gives.
        var percent = PromotionBenefit.PercentageOff(price, after) / OneWholePercent;

        if (percent > 0)
        {
            Put(text, LabelFieldKind.PromotionOff, localiser.Text(LabelStringKeys.PromotionOff, new Dictionary<string, string> { ["percent"] = percent.ToString(CultureInfo.InvariantCulture) }));
        }
    }

    /// <summary>
    /// The weighed columns, when the label is for a weighed item: the net weight in kilograms, the price per kilo,
    /// the packed date and the best-before date, each only when it is known.
    /// </summary>
    private static void PutWeighed(Dictionary<LabelFieldKind, string> text, LabelSubject subject, ILocaliser localiser, IValueFormatter formatter)
    {
        if (subject.Weighed is not { } weighed)
        {
            return;
        }

        // A zero or negative weight prints no net-weight line.
        if (weighed.NetWeightKg > 0)
        {
            Put(text, LabelFieldKind.Weight, localiser.Text(LabelStringKeys.WeighedNet, new Dictionary<string, string> { ["weight"] = formatter.QuantityPlain(Quantity.FromDecimal(weighed.NetWeightKg, Kilogram)) }));
        }

        if (weighed.PricePerKg is { } rate)
        {
            Put(text, LabelFieldKind.PricePerKg, localiser.Text(LabelStringKeys.WeighedPerKg, new Dictionary<string, string> { ["price"] = formatter.Amount(rate) }));
        }

        // An unset packed date is the default value, which is treated as unknown rather than
        // printed.
        if (weighed.PackedOn != default)
        {
            Put(text, LabelFieldKind.PackedDate, localiser.Text(LabelStringKeys.WeighedPacked, new Dictionary<string, string> { ["date"] = formatter.BusinessDate(weighed.PackedOn) }));
        }

        if (weighed.BestBefore is { } bestBefore)
        {
            Put(text, LabelFieldKind.BestBefore, localiser.Text(LabelStringKeys.WeighedBestBefore, new Dictionary<string, string> { ["date"] = formatter.BusinessDate(bestBefore) }));
        }
    }

    /// <summary>
    /// A device line's own codes and facts: its IMEIs, its serial number and what the seller
    /// recorded about it.
    /// </summary>
    private static void PutDevice(Dictionary<LabelFieldKind, string> text, LabelSubject subject, ILocaliser localiser, IValueFormatter formatter)
    {
        if (subject.Device is not { } device)
        {
            return;
        }

        var codes = device.Facts.Codes;
        Put(text, LabelFieldKind.DeviceImei, DeviceCodes.Join(codes.Where(code => code.Kind == DeviceCodeKind.Imei)));
        Put(text, LabelFieldKind.DeviceSerial, DeviceCodes.Join(codes.Where(code => code.Kind == DeviceCodeKind.SerialNumber)));
        Put(text, LabelFieldKind.DeviceFacts, new DeviceFactsFormatter(localiser, formatter).PaperFacts(device.Facts));
    }

    /// <summary>
    /// Empty values are never stored, so a field absent from the dictionary means "nothing to
    /// print"; a later Put for the same kind overwrites an earlier one.
    /// </summary>
    private static void Put(Dictionary<LabelFieldKind, string> text, LabelFieldKind kind, string value)
    {
        if (value.Length > 0)
        {
            text[kind] = value;
        }
    }

    /// <summary>
    /// The kilogram unit is built once and shared; the weight is formatted as a plain quantity in
    /// it.
    /// </summary>
    private static readonly Unit Kilogram = Unit.CreateBase("kg", 3);
}
