using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>One line that was not sold at the price its menu says it should cost.</summary>
[EditionFeature(Feature.SalesSuite)]
public readonly record struct PriceDeviationRow(
    PriceDeviationKind Kind,
    Guid SaleUid,
    string SaleNumber,
    DateOnly BusinessDay,
    Guid CashierUid,
    string CashierName,
    Guid ProductUid,
    string ProductName,
    Quantity Quantity,
    Money UnitPrice,
    Money Bound,
    Money Deviation,
    Money Net);

/// <summary>
/// Which sold lines did not carry the price their menu says they should, over a
/// period — per cashier, because the way cashiers learn the money is by being
/// counted against it.
///
/// <para>
/// <b>A line with no price for the report's currency has no bound, and
/// counts in <see cref="LinesWithNoBound"/> and nowhere else.</b> It is a line
/// the report could not check, and it is <i>declared</i>, never reported as
/// a clean menu. "There is no bound" and "the bound holds" are different facts
/// and the report keeps them apart.
/// </para>
/// </summary>
[EditionFeature(Feature.SalesSuite)]
public readonly record struct PriceDeviationReport(
    SalesSuiteVerdict Verdict,
    ReportRange Range,
    IReadOnlyList<PriceDeviationRow> Rows,
    int DeviationsInWholeSet,
    int LinesWithNoBound,
    int LinesChecked,
    System.DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>Never null. See <see cref="CustomItemReport.Items"/> for why.</summary>
    public IReadOnlyList<PriceDeviationRow> Deviations => Rows ?? System.Array.Empty<PriceDeviationRow>();

    /// <summary>
    /// Counts rows against the whole set, so a page of rows shorter than DeviationsInWholeSet reads
    /// as truncated. A null Rows counts as zero rows, so with any deviations in the set it is
    /// reported as truncated rather than throwing.
    /// </summary>
    public bool Truncated => Deviations.Count < DeviationsInWholeSet;

    /// <summary>The period was run, and no line in it had a bound to check.</summary>
    public bool NothingCouldBeChecked => Verdict == SalesSuiteVerdict.Reported && LinesChecked == 0;

    /// <summary>The period was run, lines were checked, and they all carried their prices.</summary>
    public bool NothingHappened =>
        Verdict == SalesSuiteVerdict.Reported && LinesChecked > 0 && DeviationsInWholeSet == 0;

    /// <summary>
    /// Every count is zero and the verdict is not Reported, so NothingCouldBeChecked and
    /// NothingHappened both stay false for a refusal; a refused period is never shown as an empty
    /// or clean one. Currency and GeneratedAtUtc are left at their defaults and carry no meaning
    /// here.
    /// </summary>
    public static PriceDeviationReport Refused(SalesSuiteVerdict verdict, ReportRange range) =>
        new(verdict, range, System.Array.Empty<PriceDeviationRow>(), 0, 0, 0, default, default);
}
