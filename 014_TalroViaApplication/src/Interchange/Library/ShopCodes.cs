namespace TalroVia.Application.Interchange.Library;

using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

/// <summary>The shop's lookup codes — every <c>ProductSku.Code</c> and featured barcode mapped to the
/// owning product, for one scan.</summary>
/// <remarks>Barcode lookup also matches through the canonical GTIN form of the scanned code.</remarks>
[EditionFeature(Feature.LibraryCatalog)]
public sealed record ShopCodes(IReadOnlyDictionary<string, Guid> Skus, IReadOnlyDictionary<string, Guid> Barcodes)
{
    /// <summary>The GTIN-folded barcode map, built once per barcode dictionary and released with it.</summary>
    private static readonly ConditionalWeakTable<IReadOnlyDictionary<string, Guid>,
        Dictionary<string, Guid?>> ByGtin = new();

    /// <summary>The product a barcode names, branded forms accepted — a GTIN that two products share
    /// matches neither.</summary>
    public Guid? FindBarcode(string barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        // A barcode found exactly returns its own product even when its GTIN is ambiguous.
        if (Barcodes.TryGetValue(barcode, out Guid id))
            return id;

        string? canonical = GtinForms.Canonical(barcode);
        // Exact keys are tried first, so a stored form wins before GTIN folding; the folded map is
        // only built on the first miss for this barcode dictionary.
        return canonical is not null && ByGtin.GetValue(Barcodes, BuildByGtin).TryGetValue(canonical, out Guid? product)
            ? product
            : null;
    }

    /// <summary>The barcodes folded by <see cref="GtinForms.Canonical"/> — built once per barcode map, ambiguous
    /// GTINs mapped to null.</summary>
    private static Dictionary<string, Guid?> BuildByGtin(IReadOnlyDictionary<string, Guid> barcodes)
    {
        var folded = new Dictionary<string, Guid?>(StringComparer.Ordinal);
        foreach ((string code, Guid id) in barcodes)
        {
            // Codes with no canonical GTIN form stay reachable only by exact lookup.
            string? gtin = GtinForms.Canonical(code);
            // TryAdd fails on a second code folding to the same GTIN; a different product turns
            // the entry null, so later scans of that GTIN find nothing rather than guess.
            if (gtin is not null && !folded.TryAdd(gtin, id) && folded[gtin] != id)
                folded[gtin] = null;
        }

        return folded;
    }

    /// <summary>The shop carrying nothing — the no-context default for callers without a shop to reconcile
    /// against (every row reads as not in shop, no shop code reads as taken).</summary>
    public static ShopCodes None { get; } = new(new Dictionary<string, Guid>(), new Dictionary<string, Guid>());
}
