namespace TalroVia.Application.Reporting;

/// <summary>How an employee-report request ended (§57.9).</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum EmployeeReportVerdict
{
    /// <summary>Reported.</summary>
    Reported = 1,

    /// <summary>The request asked for a staff list this session may not see; one detail for both kinds of refusal (§57.9).</summary>
    OthersRefused = 2,
}
