namespace TalroVia.Application.Reporting;

/// <summary>
/// How a financial-report run ended.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum FinancialReportVerdict
{
    /// <summary>A true answer.</summary>
    Reported = 1,

    /// <summary>The user may not see this statement.</summary>
    StatementRefused = 2,

    /// <summary>The report needs a subject — an account — and none was chosen; nothing was read.</summary>
    SubjectNotChosen = 3,
}
#pragma warning restore CA1040
