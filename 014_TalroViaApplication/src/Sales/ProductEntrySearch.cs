using TalroVia.Application.Catalog;
using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>What the refund product dialog's search found.</summary>
/// <remarks>
/// A record rather than a bare list, so refusal cannot be confused with an empty result. The dialog shows
/// "you cannot search for products" for the first and "nothing matches" for the second, and those are very
/// different things to tell a rep.
/// 
/// <para><b>HadText.</b> Distinguishes a blank search from a typed one.
/// A query that sanitises to nothing is not the same as no query at all; it is still a read the rep asked for.</para>
/// </remarks>
public sealed record ProductEntrySearch(IReadOnlyList<ProductHit> Hits, bool Truncated, PermissionKey? Refusal, bool HadText)
{
    /// <summary>A search that found nothing and asked for nothing.</summary>
    public static ProductEntrySearch NoText { get; } = new([], Truncated: false, Refusal: null, HadText: false);

    /// <summary>The catalogue refused the read for lack of <paramref name="permission"/>.</summary>
    public static ProductEntrySearch Refused(PermissionKey permission)
        => new([], Truncated: false, Refusal: permission, HadText: true);

    /// <summary>What the catalogue was asked and answered.</summary>
    public static ProductEntrySearch Found(IReadOnlyList<ProductHit> hits, bool truncated)
        => new(hits, truncated, Refusal: null, HadText: true);

    /// <summary>What the catalogue was asked and answered, keeping its shape.</summary>
    /// <remarks>
    /// Unlike <see cref="Found(IReadOnlyList{ProductHit},bool)"/>, this keeps the families and the exact count
    /// of the search result as well as the hits.
    /// </remarks>
    public static ProductEntrySearch Found(ProductSearchResult result)
        => new(result.Hits, result.Truncated, Refusal: null, HadText: true)
        {
            Families = result.Families ?? [],
            TotalMatches = result.TotalMatches,
        };

    /// <summary>
    /// The names that share the top hit, ranked the way the product search ranks them. What the sale
    /// picker shows as the sizes under the heading.
    /// </summary>
    public IReadOnlyList<FamilySummary> Families { get; init; } = [];

    /// <summary>How many products in the whole catalogue matched, independent of how many fit in this answer.</summary>
    /// <remarks>
    /// <para>Shown as a disclosure with <see cref="Truncated"/> and <see cref="IReadOnlyList{ProductHit}.Count"/>:
    /// <i>SHOWING 10 OF 312</i>. The three numbers are different questions. <see cref="IReadOnlyList{ProductHit}.Count"/>
    /// is how many this answer holds. <see cref="Truncated"/> is whether there are more to see. This is how much
    /// catalogue lies behind that "more", which is the only number that tells a rep whether to keep scrolling or
    /// to stop and type.</para>
    ///
    /// <para>None of the three means "pages".</para>
    /// </remarks>
    public int? TotalMatches { get; init; }

    /// <summary>
    /// The one result, when the answer was a column that identifies a row: a barcode or a made code.
    /// </summary>
    /// <remarks>
    /// Empty means the answer was a set of hits to rank and list, which is what every other read returns.
    /// The scan path cares which it is, and does not get it from the list: several styles can carry the same
    /// default barcode, so the first row of the list says nothing about which one was scanned.
    /// </remarks>
    public string ExactDeviceCode { get; init; } = string.Empty;
}
