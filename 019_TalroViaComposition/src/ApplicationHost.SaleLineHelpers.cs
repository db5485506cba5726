using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Composition;

/// <summary>
/// Barcode, picture, line and payment lookups for the counter.
/// </summary>
public sealed partial class ApplicationHost
{
    private static bool NotHeld(Dictionary<Guid, byte[]> held, Guid uid)
    {
        return !held.ContainsKey(uid);
    }

    /// <summary>
    /// The value of a product's barcode for its pack or its unit, read once per product.
    /// </summary>
    private string? ScannedBarcodeValue(
        Dictionary<Guid, IReadOnlyList<BarcodeAssignment>> seen,
        Guid productUid,
        bool inPack)
    {
        // Barcodes are read from the store at most once per product per call chain. The caller
        // owns the cache and keeps it across scans.
        if (!seen.TryGetValue(productUid, out var codes))
        {
            codes = Barcodes.ForProduct(productUid);
            seen[productUid] = codes;
        }

        // A code bound to a pack matches when inPack is true and any other code when false. If
        // nothing matches, the first code is used, and no codes gives null.
        var match = codes.FirstOrDefault(item => (item.PackUid is not null) == inPack)
                    ?? (codes.Count > 0 ? codes[0] : null);
        return match?.Value;
    }

    private static bool PaidMoreThan(FinalisedReceiptPayment payment, Money value)
    {
        // Compares raw scaled units, so both amounts are assumed to share a currency and scale.
        return payment.Amount.ScaledUnits > value.ScaledUnits;
    }

    private IReadOnlyList<CartLineInput> ReopenedLines(SaleCorrectionReopening reopening)
    {
        // Pictures are attached first, then minimums, to the reopened lines.
        return ProductEntry.WithMinimums(ProductEntry.WithPictures(reopening.Lines));
    }
}
