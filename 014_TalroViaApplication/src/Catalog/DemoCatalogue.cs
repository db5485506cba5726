/*
 * Supplies a fixed list of demo products and turns any one of them into a NewProduct request.
 * Products holds the rows. RequestFor maps one row, wrapping its decimal price as Money in the
 * caller's currency and filling Barcode through BarcodeOf. BarcodeOf builds an EAN-13 from the
 * shared prefix and the row's serial, or gives an empty string when the row has no serial.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>One product of the demo catalogue.</summary>
public readonly record struct DemoProduct(
    string Name,
    string NameUrdu,
    decimal Price,
    string UnitCode,
    int? BarcodeSerial,
    string Sku,
    bool IsWeighed);

/// <summary>
/// The opening catalogue for a freshly set up till: the goods a
/// Pakistani general store sells, with Urdu names and rupee prices.
/// </summary>
public static class DemoCatalogue
{
    // Every demo barcode is an EAN-13 built from BarcodePrefix and the
    // product's serial.
    public const string BarcodePrefix = "290000";

    /// <summary>
    /// Equals the Sku of the first row in Products, the loose basmati rice.
    /// </summary>
    public const string SentinelSku = "RICE-BAS";

    /// <summary>
    /// For example, a row with serial 101 yields BarcodeGenerator.Ean13("290000", 101), so every
    /// serial in the table shares the same leading prefix.
    /// </summary>
    public static string BarcodeOf(DemoProduct product)
    {
        // The empty property pattern both tests the nullable serial for null and unwraps it into a
        // plain int named serial.
        if (product.BarcodeSerial is not { } serial)
        {
            // The rows with a null serial, the last four in Products, get an empty barcode, and
            // RequestFor passes that empty string on as the request's Barcode.
            return string.Empty;
        }

        // Only the serial varies between demo barcodes, so serials must stay distinct for barcodes
        // to stay distinct.
        return BarcodeGenerator.Ean13(BarcodePrefix, serial);
    }

    /// <summary>
    /// The table carries no currency of its own; the same figure, such as 320m, is handed to
    /// Money.FromDecimal with whatever currency the caller supplies.
    /// </summary>
    public static NewProduct RequestFor(DemoProduct product, Currency currency) =>
        new()
        {
            Name = product.Name,
            NameUrdu = product.NameUrdu,
            Price = Money.FromDecimal(product.Price, currency),
            UnitCode = product.UnitCode,
            Sku = product.Sku,
            Barcode = BarcodeOf(product),
            IsWeighed = product.IsWeighed,
        };

    /// <summary>
    /// Built once as a static collection of 34 rows. Serials run 101 to 130 with no repeats. The
    /// last four rows have no serial and an empty Sku, so Sku is not unique across the list, and
    /// three of them also have an empty NameUrdu. Only three rows are weighed, all sold by the
    /// kilogram.
    /// </summary>
    public static IReadOnlyList<DemoProduct> Products { get; } =
    [
        new("Basmati Rice (loose)", "باسمتی چاول", 320m, "kilogram", 101, "RICE-BAS", true),
        new("Sugar (loose)", "چینی", 145m, "kilogram", 102, "SUGAR", true),
        new("Wheat Flour (Chakki Atta) 10kg", "چکی آٹا", 1250m, "pack", 103, "ATTA-10", false),
        new("Red Lentils (Masoor Dal)", "مسور دال", 265m, "kilogram", 104, "DAL-MAS", true),
        new("Cooking Oil 1L", "کھانے کا تیل", 560m, "piece", 105, "OIL-1L", false),
        new("Tea (Danedar) 950g", "دانے دار چائے", 1180m, "packet", 106, "TEA-950", false),
        new("Salt 800g", "نمک", 45m, "packet", 107, "SALT-800", false),
        new("Milk Pack 1L", "دودھ", 260m, "piece", 108, "MILK-1L", false),
        new("Soft Drink 1.5L", "کولڈ ڈرنک", 190m, "piece", 109, "SD-1500", false),
        new("Mineral Water 1.5L", "منرل واٹر", 90m, "piece", 110, "WATER-1500", false),
        new("Eggs (dozen)", "انڈے", 340m, "dozen", 111, "EGG-DZ", false),
        new("Washing Powder 1kg", "واشنگ پاؤڈر", 480m, "packet", 112, "WASH-1KG", false),
        new("Bath Soap", "صابن", 165m, "piece", 113, "SOAP", false),
        
        // Popular Pakistani FMCG Items (Surf, Ariel, Lifebuoy, Lux, Colgate, Close-up)
        new("Surf Excel Washing Powder 1kg", "سرف ایکسل واشنگ پاؤڈر 1 کلو", 380m, "packet", 114, "SURF-1KG", false),
        new("Ariel Washing Powder 1kg", "ایریل واشنگ پاؤڈر 1 کلو", 420m, "packet", 115, "ARIEL-1KG", false),
        new("Lifebuoy Soap 125g", "لائف بوائے صابن 125 گرام", 65m, "packet", 116, "LIFEBUO-125G", false),
        new("Lux Soap 125g", "لکس صابن 125 گرام", 45m, "packet", 117, "LUX-125G", false),
        new("Colgate Toothpaste 100g", "کولگیٹ ٹوتھ پیسٹ 100 گرام", 85m, "packet", 118, "COLGATE-100G", false),
        new("Close-up Toothpaste 100g", "کلوز اپ ٹوتھ پیسٹ 100 گرام", 75m, "packet", 119, "CLOSEUP-100G", false),
        new("Sunsilk Shampoo 180ml", "سن سلک شیمپو 180 ملی لیٹر", 145m, "piece", 120, "SUNSILK-180ML", false),
        new("Head & Shoulders Shampoo 180ml", "ہیڈ اینڈ شولڈرز شیمپو 180 ملی لیٹر", 195m, "piece", 121, "HEADSHOULD-180ML", false),
        new("Sufi Cooking Oil 1L", "صوفی کوکنگ آئل 1 لیٹر", 545m, "piece", 122, "SUFI-1L", false),
        new("Habib Cooking Oil 1L", "حبیب کوکنگ آئل 1 لیٹر", 520m, "piece", 123, "HABIB-1L", false),
        new("Shan Chaat Masala 50g", "شان چاٹ مصالحہ 50 گرام", 35m, "packet", 124, "SHAN-CHAAT-50G", false),
        new("National Biryani Masala 45g", "نیشنل بریانی مصالحہ 45 گرام", 45m, "packet", 125, "NATIONAL-BIRYANI-45G", false),
        new("Tapal Danedar Tea 190g", "ٹپال دانے دار چائے 190 گرام", 380m, "packet", 126, "TAPAL-DANEDAR-190G", false),
        new("Lipton Yellow Label Tea 190g", "لپٹن یلو لیبل چائے 190 گرام", 420m, "packet", 127, "LIPTON-YL-190G", false),
        new("Nido Milk Powder 390g", "نیڈو ملک پاؤڈر 390 گرام", 680m, "packet", 128, "NIDO-390G", false),
        new("Olper's UHT Milk 1L", "اولپرز دودھ 1 لیٹر", 155m, "piece", 129, "OLPERS-1L", false),
        new("Milkpak UHT Milk 1L", "ملک پاک دودھ 1 لیٹر", 165m, "piece", 130, "MILKPAK-1L", false),
        new("Jamun Mango Juice 1L", "", 180m, "piece", null, "", false),
        new("Rooh Afza 800ml", "", 85m, "piece", null, "", false),
        new("K&N's Chicken Nuggets 500g", "", 420m, "packet", null, "", false),
        new("Dawn Bread Large", "ڈان بریڈ بڑی", 35m, "piece", null, "", false),
    ];
}
