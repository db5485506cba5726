using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Stock report drill identities, decoded by the stock operations.</summary>
/// <remarks>
/// `shelf:{productUid}:{locationUid}` carries the pair a shelf-level ledger entry needs; the prefix
/// distinguishes a shelf from a category, which carries only a category uid. The decode lives beside
/// the encode so the two cannot drift on separator or order.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public static class StockDrill
{
    private const string ShelfPrefix = "shelf:";
    private const string CategoryPrefix = "category:";

    /// <summary>
    /// Guids are written in "N" form, with no hyphens, so the colon separators cannot occur inside
    /// a uid, and the parse below splits cleanly.
    /// </summary>
    public static ReportRowDrill ForShelf(Guid productUid, Guid locationUid)
        => new(ReportTarget.Stock, ShelfPrefix + productUid.ToString("N", CultureInfo.InvariantCulture) + ":" + locationUid.ToString("N", CultureInfo.InvariantCulture));

    public static ReportRowDrill ForCategory(Guid categoryUid)
        => new(ReportTarget.Stock, CategoryPrefix + categoryUid.ToString("N", CultureInfo.InvariantCulture));

    public static bool TryParseShelf(string? identifier, out Guid productUid, out Guid locationUid)
    {
        productUid = Guid.Empty;
        locationUid = Guid.Empty;
        // Both outputs are set to Guid.Empty before any early return, so a false result always
        // leaves them empty.
        if (identifier is null || !identifier.StartsWith(ShelfPrefix, StringComparison.Ordinal))
            return false;

        // Exactly two parts are required; an extra colon or a missing location makes the whole
        // parse fail.
        string[] parts = identifier[ShelfPrefix.Length..].Split(':');
        return parts.Length == 2
            && Guid.TryParseExact(parts[0], "N", out productUid)
            && Guid.TryParseExact(parts[1], "N", out locationUid);
    }

    public static bool TryParseCategory(string? identifier, out Guid categoryUid)
    {
        categoryUid = Guid.Empty;
        // The prefix is matched by ordinal comparison, so a shelf identifier never parses as a
        // category, and "N" parsing rejects the hyphenated form.
        return identifier is not null
            && identifier.StartsWith(CategoryPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(identifier[CategoryPrefix.Length..], "N", out categoryUid);
    }
}
