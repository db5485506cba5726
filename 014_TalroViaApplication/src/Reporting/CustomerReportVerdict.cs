namespace TalroVia.Application.Reporting;

/// <summary>How a customer-report run ended.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum CustomerReportVerdict
{
    /// <summary>A true count.</summary>
    Reported = 1,

    /// <summary>The user may not see product profit.</summary>
    ProfitRefused = 2,

    /// <summary>The user may not see the balance.</summary>
    BalanceRefused = 3,
}
