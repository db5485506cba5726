using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The printer's stored names for each format. <b>Persisted - do not rename.</b> A renamed
/// key would no longer be recognised when a stored design is read back.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelFormats
{
    /// <summary>
    /// These strings are written into stored designs; changing one orphans every design saved with
    /// the old key, and two formats sharing a key would make TryParse return whichever it meets
    /// first.
    /// </summary>
    private static readonly ReadOnlyDictionary<LabelFormat, string> Codes =
        new(new Dictionary<LabelFormat, string>
        {
            [LabelFormat.Classic] = "classic",
            [LabelFormat.PriceFirst] = "pricefirst",
            [LabelFormat.ShopName] = "shopname",
            [LabelFormat.BrandFirst] = "brandfirst",
            [LabelFormat.MrpAndPrice] = "mrp",
            [LabelFormat.BarcodeOnly] = "barcodeonly",
            [LabelFormat.NoPrice] = "noprice",
            [LabelFormat.QrCode] = "qr",
            [LabelFormat.Pharmacy] = "pharmacy",
            [LabelFormat.ExpiryFirst] = "expiry",
            [LabelFormat.Warranty] = "warranty",
            [LabelFormat.Garment] = "garment",
            [LabelFormat.BigBox] = "bigbox",
            [LabelFormat.ShelfEdge] = "shelf",
            [LabelFormat.PriceTag] = "pricetag",
            [LabelFormat.SizeCode] = "sizecode",
            [LabelFormat.SizeWords] = "sizewords",
            [LabelFormat.Promotion] = "promo",
            [LabelFormat.Electronics] = "electronics",
            [LabelFormat.Phone] = "phone",
            [LabelFormat.WeighedItem] = "weighed",
            [LabelFormat.BatchExpiry] = "batchexpiry"
        });

    /// <summary>The order the designer offers the formats in.</summary>
    public static IReadOnlyList<LabelFormat> InOrder { get; } = new ReadOnlyCollection<LabelFormat>(
    [
        LabelFormat.Classic, LabelFormat.PriceFirst, LabelFormat.ShopName, LabelFormat.BrandFirst,
        LabelFormat.MrpAndPrice, LabelFormat.BarcodeOnly, LabelFormat.NoPrice, LabelFormat.QrCode,
        LabelFormat.Pharmacy, LabelFormat.BatchExpiry, LabelFormat.ExpiryFirst, LabelFormat.WeighedItem,
        LabelFormat.Warranty, LabelFormat.Electronics, LabelFormat.Phone,
        LabelFormat.Garment, LabelFormat.SizeCode, LabelFormat.SizeWords, LabelFormat.BigBox,
        LabelFormat.ShelfEdge, LabelFormat.PriceTag, LabelFormat.Promotion
    ]);

    /// <summary>The stored key for a format.</summary>
    public static string Code(LabelFormat format)
        => Codes[format];

    /// <summary>The format a stored key names, or false when the key is unrecognised - a
    /// design written by a newer build, or a hand-edit.</summary>
    public static bool TryParse(string code, out LabelFormat format)
    {
        // A linear scan is enough for this small map and keeps a single source of truth for both
        // directions.
        foreach (var (known, text) in Codes)
        {
            // Ordinal comparison means case matters: a stored key must match exactly, so a
            // differently cased key is treated as unrecognised.
            if (string.Equals(text, code, StringComparison.Ordinal))
            {
                format = known;
                return true;
            }
        }

        // On failure the out value is the enum default, so callers must check the result rather
        // than use the format.
        format = default;
        return false;
    }
}
