using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Which custom items moved, and for how much, over a period.
///
/// <para>
/// The owner asks "what do my custom items earn". Not per item across the
/// whole card base — over one period, so that *last week* and *this week* are
/// different numbers and a promotion can be measured.
/// </para>
/// </summary>
[EditionFeature(Feature.SalesSuite)]
public readonly record struct CustomItemReport(
    SalesSuiteVerdict Verdict,
    ReportRange Range,
    IReadOnlyList<CustomItemRow> Rows,
    Money Total,
    int ItemsInWholeSet,
    int SalesInWholeSet,
    System.DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>Never null, whatever the verdict. A struct's constructor is not private,
    /// so whoever builds one outside <see cref="SalesSuite"/> — the page, a test, a revoke
    /// — would otherwise be able to set <see cref="Rows"/> to null and hit a
    /// NullReferenceException here instead of the loud <see cref="SalesSuiteVerdict"/>.</summary>
    public IReadOnlyList<CustomItemRow> Items => Rows ?? System.Array.Empty<CustomItemRow>();

    /// <summary>True when the set is larger than the rows: the caller drew a page.</summary>
    public bool Truncated => Items.Count < ItemsInWholeSet;

    /// <summary>The period was run, and no custom item was recorded in it.</summary>
    public bool NothingHappened => Verdict == SalesSuiteVerdict.Reported && ItemsInWholeSet == 0;

    /// <summary>
    /// A refusal carries no rows, zero counts, and default money, timestamp and currency, so it
    /// must be told apart by its verdict alone. Its zero counts do not make NothingHappened true,
    /// because that flag also requires a Reported verdict.
    /// </summary>
    public static CustomItemReport Refused(SalesSuiteVerdict verdict, ReportRange range) =>
        new(verdict, range, System.Array.Empty<CustomItemRow>(), default, 0, 0, default, default);
}
