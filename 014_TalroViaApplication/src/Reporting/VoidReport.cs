using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>One void in the period — the bill, when, why, who, and who approved.</summary>
/// <param name="ApproverName">Carried here because it is part of the evidence a police report
/// asks for, and because the table of these has no other way to know it.</param>
[EditionFeature(Feature.LossControl)]
public readonly record struct VoidRow(
    Guid SaleUid,
    string SaleNumber,
    DateOnly BusinessDay,
    DateTimeOffset OccurredAtUtc,
    string Reason,
    Guid UserUid,
    string UserName,
    Guid ApproverUid,
    string ApproverName,
    bool WasClosedSession,
    Money Total);

/// <summary>The report a manager files, and the one a cashier fears — every void in the
/// period, with who ran it, who approved it, the customer, and the reason.</summary>
/// <param name="Total">What the period's voids were worth the day they were run. Honest as of
/// the void, because a voided sale's current total is zero — read it from the row.</param>
/// <param name="VoidsInWholeSet">How many voids the period had — set before the result was
/// clipped to its place, so a long list can say it is longer than it is shown.</param>
/// <param name="AfterCloseCount">Of those, how many were run after the day's cash was agreed —
/// the void that turns the take down once the books are already correct.</param>
[EditionFeature(Feature.LossControl)]
public readonly record struct VoidReport(
    SalesSuiteVerdict Verdict,
    ReportRange Range,
    IReadOnlyList<VoidRow>? Rows,
    Money Total,
    int VoidsInWholeSet,
    int AfterCloseCount,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Rows may be null, as a default-constructed struct leaves it; this gives callers an empty
    /// list instead, so Count and loops never need a null check.
    /// </summary>
    public IReadOnlyList<VoidRow> Voids => Rows ?? [];

    /// <summary>The result is a place of a larger set — the caption still has to name the
    /// total, because the first voids are the ordinary, not the worrying.</summary>
    public bool Truncated => Voids.Count < VoidsInWholeSet;

    /// <summary>The store voided nothing in the window — and that is worth saying, because
    /// "the report is empty" and "fraud is impossible here" are not the same field.</summary>
    public bool NothingHappened => Verdict == SalesSuiteVerdict.Reported && VoidsInWholeSet == 0;

    /// <summary>
    /// A refused report has no rows, a zero count and a default total, time and currency, so
    /// NothingHappened stays false because the verdict is not Reported, and Truncated stays false
    /// because zero shown is not fewer than zero in the set. Read the verdict before the numbers,
    /// since the defaults are not a real period's figures.
    /// </summary>
    public static VoidReport Refused(SalesSuiteVerdict verdict, ReportRange range) =>
        new(verdict, range, [], default, 0, 0, default, default);
}
