using TalroVia.Core.Editions;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Запрос финансового отчёта: фильтр, лимит строк, код счёта и необязательный
/// период для сравнения (<see cref="CompareWith"/>).
/// </summary>
[EditionFeature(Feature.FiscalPeriods)]
public readonly record struct FinancialReportRequest(
    ReportFilter Filter,
    int RowLimit,
    int AccountCode)
{
    /// <summary>
    /// Лимит строк по умолчанию; применяется и тогда, когда заданный лимит не
    /// положителен.
    /// </summary>
    public const int ShippedRowLimit = 500;

    /// <summary>
    /// Account code 0 is used as the "no specific account" value.
    /// </summary>
    public static FinancialReportRequest For(ReportFilter filter) =>
        new(filter, ShippedRowLimit, AccountCode: 0);

    public static FinancialReportRequest ForAccount(ReportFilter filter, int accountCode) =>
        new(filter, ShippedRowLimit, accountCode);

    public ReportRange Range => Filter.Range;

    /// <summary>
    /// A zero or negative limit falls back to the default. For example, 0 or -5 gives 500, while
    /// 200 stays 200.
    /// </summary>
    public int EffectiveRowLimit => RowLimit <= 0 ? ShippedRowLimit : RowLimit;

    /// <summary>
    /// Only the profit and loss operation reads this value; the other report operations ignore it.
    /// </summary>
    public ReportRange? CompareWith { get; init; }
}
