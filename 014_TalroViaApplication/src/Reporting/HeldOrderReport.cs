using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The whole <i>Held orders</i> report, as one immutable value.
///
/// <para>
/// The managerial question is <i>what is parked, for how much, and for how
/// long</i>. The page is the set of <i>current</i> holds, each one once.
/// </para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct HeldOrderReport(
    SalesSuiteVerdict Verdict,
    IReadOnlyList<HeldOrderRow> Rows,
    Money Total,
    int HeldOrdersInWholeSet,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Rows is null in a default-constructed report, so every reader goes through this property
    /// rather than Rows; an empty page then counts as zero rows instead of throwing.
    /// </summary>
    public IReadOnlyList<HeldOrderRow> HeldOrders => Rows ?? Array.Empty<HeldOrderRow>();

    /// <summary>
    /// <c>True</c> when the page is shorter than the set.
    /// </summary>
    public bool Truncated => HeldOrders.Count < HeldOrdersInWholeSet;

    /// <summary>
    /// <c>True</c> when the read is sound (<see cref="SalesSuiteVerdict.Reported"/>)
    /// and <i>nothing</i> was currently on hold.
    /// </summary>
    public bool NothingHappened =>
        Verdict == SalesSuiteVerdict.Reported && HeldOrdersInWholeSet == 0;

    /// <summary>
    /// A refused report carries no rows, zero holds, a default total, timestamp and currency. Since
    /// the verdict is not Reported, NothingHappened stays false, and Truncated is false because 0
    /// is not less than 0.
    /// </summary>
    public static HeldOrderReport Refused(SalesSuiteVerdict verdict) => new(
        verdict,
        Array.Empty<HeldOrderRow>(),
        default,
        0,
        default,
        default);
}
