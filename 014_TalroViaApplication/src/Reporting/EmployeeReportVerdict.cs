namespace TalroVia.Application.Reporting;

/// <summary>How an employee-report request ended.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum EmployeeReportVerdict
{
    /// <summary>Reported.</summary>
    Reported = 1,

    /// <summary>The request asked for a staff list this session may not see; one detail for both kinds of refusal.</summary>
    OthersRefused = 2,
}
