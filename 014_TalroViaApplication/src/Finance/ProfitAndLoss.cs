using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>A profit and loss statement over a report range. The margin percentages are taken
/// against net revenue and rounded to one decimal; they are null when the figure is missing or
/// net revenue is zero.</summary>

[EditionFeature(Feature.FinanceReports)]
public sealed record ProfitAndLoss(
    ReportRange Range,
    IReadOnlyList<StatementLine> Lines,
    Money GrossRevenue,
    Money NetRevenue,
    Money? CostOfGoodsSold,
    Money? GrossProfit,
    Money OtherIncome,
    Money OperatingExpenses,
    Money? NetProfit,
    bool CostWithheld)
{
    public decimal? GrossMarginPercent => Percent(GrossProfit, NetRevenue);
    public decimal? NetMarginPercent => Percent(NetProfit, NetRevenue);

    /// <summary>
    /// A zero net revenue yields null instead of dividing by zero.
    /// </summary>
    private static decimal? Percent(Money? part, Money whole) =>
        part is null || whole.ScaledUnits == 0
            ? null
            : Math.Round(decimal.Divide(part.Value.ScaledUnits * 100m, whole.ScaledUnits), 1);
}
