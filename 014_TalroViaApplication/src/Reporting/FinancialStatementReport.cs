using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Результат финансового отчёта: <see cref="Verdict"/> различает выданный отчёт и
/// отказ; при отказе <see cref="Statement"/> равен <see langword="null"/>, а
/// <see cref="Required"/> называет недостающее разрешение.
/// </summary>
[EditionFeature(Feature.FiscalPeriods)]
public readonly record struct FinancialStatementReport<TStatement>(
    FinancialReportVerdict Verdict,
    PermissionKey Required,
    TStatement? Statement,
    StatementCoverage Coverage)
    where TStatement : class
{
    /// <summary>
    /// Both conditions are required, because a Reported verdict alone does not guarantee a
    /// statement.
    /// </summary>
    public bool IsReported => Verdict == FinancialReportVerdict.Reported && Statement is not null;

    /// <summary>
    /// This is null when no comparison was requested or the prior period was refused.
    /// </summary>
    public TStatement? Prior { get; init; }
}
