using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One report family, run — the family's runner mirrors its catalog.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface IReportRunner
{
    /// <summary>
    /// The family this runner serves, matching its catalog's family.
    /// </summary>
    ReportFamily Family { get; }

    /// <summary>Whether this runner serves <paramref name="id"/> — no id appears in two family runners.</summary>
    bool Projects(ReportId id);

    /// <summary>
    /// Every refusal is a verdict a test can hold to. <paramref name="text"/> carries
    /// the pre-translated labels.
    /// </summary>
    Task<ReportRun> RunAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken);
}
#pragma warning restore CA1040
