using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>One customer's revenue versus cost over a period.</summary>
[EditionFeature(Feature.Reports)]
public sealed record CustomerProfitRow(
    Guid CustomerUid,
    string CustomerName,
    string? CustomerCode,
    string? GroupName,
    int Sales,
    Money Net,
    Money Returns,
    Money Cost) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode)
{
    /// <summary>Net of returns less cost of the goods that were sold.</summary>
    public Money GrossProfit => Net - Cost;

    /// <summary>Gross profit as a percentage of net revenue, <see langword="null"/> where there is no revenue to margin against.</summary>
    public decimal? MarginPercent => Net.ScaledUnits == 0
        ? null
        : GrossProfit.ScaledUnits * 100m / Net.ScaledUnits;
}

/// <summary>One customer's credit exposure against the limit in force.</summary>
[EditionFeature(Feature.Reports)]
public sealed record CustomerExposureRow(
    Guid CustomerUid,
    string CustomerName,
    string? CustomerCode,
    string? GroupName,
    Guid BranchUid,
    CreditVerdict Verdict,
    bool IsUnlimited,
    bool IsManuallyBlocked,
    int ApprovedBreaches,
    Money ApprovedBreachTotal,
    Guid? LastApproverUid) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode)
{
    /// <summary>What the customer currently owes — the verdict's own reading, never re-derived here.</summary>
    public Money Outstanding => Verdict.Outstanding;

    /// <summary>Debt as a percentage of the limit, <see langword="null"/> for an unlimited account and where no limit is set.</summary>
    public decimal? UtilisationPercent => IsUnlimited || Verdict.Limit.ScaledUnits == 0
        ? null
        : Outstanding.ScaledUnits * 100m / Verdict.Limit.ScaledUnits;
}

/// <summary>One customer with a balance still owing and what part of it is past its due date.</summary>
[EditionFeature(Feature.Reports)]
public sealed record OverdueCustomerRow(
    Guid CustomerUid,
    string CustomerName,
    string? CustomerCode,
    string? GroupName,
    BillAgeing Ageing,
    string? Phone) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode)
{
    /// <summary>The part of what is owed that is past its due date — not merely unpaid.</summary>
    public Money Overdue => Ageing.Overdue;
}
