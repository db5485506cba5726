using System.Globalization;
using System.Security.Cryptography;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

/// <summary>Issues new product codes: a SKU series that continues after the
/// largest one already held, and random in-store barcodes.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed class NewProductCodes
{
    /// <summary>The leading digits every in-store barcode carries — the
    /// rest is random, not a serial.</summary>
    public const string InStoreBarcodePrefix = "29";

    public const string SkuPrefix = "SKU-";
    private const int SkuDigits = 6;
    /// <summary>How many SKUs in a row the series may find taken before it
    /// gives up, so a broken predicate is never spun on.</summary>
    public const int MostSkipped = 100_000;

    private readonly System.Threading.Lock gate = new();
    private readonly Func<string, bool> skuTaken;
    private long lastSku;

    /// <param name="existingSkus">Every SKU the store already holds — the
    /// series starts after the largest <c>SKU-NNNNNN</c>.</param>
    /// <param name="skuTaken">Tells whether a SKU is already in use.</param>
    public NewProductCodes(IEnumerable<string> existingSkus, Func<string, bool> skuTaken)
    {
        ArgumentNullException.ThrowIfNull(existingSkus);
        ArgumentNullException.ThrowIfNull(skuTaken);
        this.skuTaken = skuTaken;
        foreach (var sku in existingSkus)
        {
            // Only SKU-NNNNNN with plain digits counts; NumberStyles.None rejects signs, spaces
            // and separators, so SKU-12A or SKU- 5 leaves the series untouched.
            if (sku.StartsWith(SkuPrefix, StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(sku.AsSpan(SkuPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number) &&
                number > lastSku)
            {
                lastSku = number;
            }
        }
    }

    /// <summary>A random in-store barcode with its EAN-13 check digit. The
    /// caller rejects a number that is already in use.</summary>
    public static string NewBarcode()
    {
        Span<char> digits = stackalloc char[12];
        for (var i = 0; i < digits.Length; i++)
        {
            // Two prefix digits plus ten random ones give the twelve-digit EAN-13 body; the check
            // digit makes thirteen.
            digits[i] = i < InStoreBarcodePrefix.Length
                ? InStoreBarcodePrefix[i]
                : (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        var body = new string(digits);
        return body + BarcodeGenerator.Ean13CheckDigit(body);
    }

    /// <summary>The next free <c>SKU-NNNNNN</c>, or <c>null</c> when
    /// more than <see cref="MostSkipped"/> numbers in a row were taken.</summary>
    public string? TryNewSku()
    {
        // The lock covers both the increment and the taken check, so two callers never try the
        // same number.
        lock (gate) // a shared instance must never mint one sku twice
        {
            // The bound is inclusive, so up to MostSkipped plus one numbers are tried before
            // giving up.
            for (var tried = 0; tried <= MostSkipped; tried++)
            {
                // The counter advances even past taken numbers, so a later call continues from
                // there rather than rechecking them.
                lastSku++;
                // PadLeft only widens; past 999999 the number simply grows longer, e.g.
                // SKU-1000000.
                var sku = SkuPrefix + lastSku.ToString(CultureInfo.InvariantCulture).PadLeft(SkuDigits, '0');
                if (!skuTaken(sku))
                {
                    return sku;
                }
            }

            return null;
        }
    }

    /// <summary>The next free <c>SKU-NNNNNN</c>; throws when none could be found.</summary>
    public string NewSku() =>
        TryNewSku() ?? throw new InvalidOperationException(
            "No free SKU was found in the series (CAT-PRD-004).");
}
