namespace TalroVia.Application.Reporting;

/// <summary>
/// How a financial-report run ended (§57.10).
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum FinancialReportVerdict
{
    /// <summary>A true answer.</summary>
    Reported = 1,

    /// <summary>The user may not see this statement (§46.2).</summary>
    StatementRefused = 2,

    /// <summary>The report needs a subject — an account — and none was chosen; nothing was read.</summary>
    SubjectNotChosen = 3,
}
#pragma warning restore CA1040
