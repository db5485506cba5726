/*
 * Holds one sales detail report: the verdict, range, listed rows, total and counts of sales in the
 * whole set or excluded. Refused builds the empty form used when no report is produced.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

[EditionFeature(Feature.Reporting)]
public readonly record struct SalesDetailReport(
    SalesSuiteVerdict Verdict,
    ReportRange Range,
    IReadOnlyList<SaleDetailRow> Rows,
    SalesGroupRow Total,
    int SalesInWholeSet,
    int VoidedExcluded,
    int SupersededExcluded,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    public IReadOnlyList<SaleDetailRow> Sales => Rows ?? Array.Empty<SaleDetailRow>();
    /// <summary>
    /// Compares shown rows against the whole set. For example, 5000 rows of 7200 sales gives true.
    /// </summary>
    public bool Truncated => Sales.Count < SalesInWholeSet;
    /// <summary>
    /// Excluded voided or superseded sales still count as activity, so a reported range with only
    /// voids is not empty.
    /// </summary>
    public bool NothingHappened => Verdict == SalesSuiteVerdict.Reported
        && SalesInWholeSet == 0 && VoidedExcluded == 0 && SupersededExcluded == 0;

    /// <summary>
    /// Zero counts and empty rows make Truncated false, while the total, timestamp and currency
    /// stay default.
    /// </summary>
    public static SalesDetailReport Refused(SalesSuiteVerdict verdict, ReportRange range) =>
        new(verdict, range, Array.Empty<SaleDetailRow>(), default, 0, 0, 0, default, default);
}

/// <param name="TenderMethods">The tender methods the sale recorded (<c>"cash"</c>, <c>"card"</c>, …).</param>
[EditionFeature(Feature.Reporting)]
public readonly record struct SaleDetailRow(
    Guid SaleUid,
    string Number,
    DateOnly BusinessDay,
    DateTimeOffset OccurredAtUtc,
    Guid CustomerUid,
    string CustomerName,
    Guid CashierUid,
    string CashierName,
    Guid RegisterUid,
    int Items,
    Money Gross,
    Money Discounts,
    Money Tax,
    Money Net,
    IReadOnlyList<string> TenderMethods)
{
    /// <summary>
    /// Falls back to an empty list when the tenders are null, for example on a default row.
    /// </summary>
    public IReadOnlyList<string> Methods => TenderMethods ?? Array.Empty<string>();
}
