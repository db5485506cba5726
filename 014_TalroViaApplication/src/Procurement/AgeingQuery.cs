using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The instant an ageing report is bucketed as of, with a cap on how many rows come back.
/// </summary>
/// <remarks>
/// A payables report is read at a point in time — "what was outstanding <i>then</i>" is the whole answer — so the
/// instant travels with the request.
/// </remarks>
/// <param name="AsOfUtc">The reference instant for bucketing.</param>
/// <param name="Limit">How many rows the page returns.</param>
public readonly record struct AgeingQuery(DateTimeOffset AsOfUtc, int Limit)
{
    /// <summary>
    /// The query as of <paramref name="asOfUtc"/>, returning at most <paramref name="limit"/> rows.
    /// </summary>
    public static AgeingQuery AsOf(DateTimeOffset asOfUtc, int limit) => new(asOfUtc, limit);
}
