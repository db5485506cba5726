using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// A report family's own declaration of which reports it offers — implemented once per family.
/// No database access lives here.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public interface IReportFamilyCatalog
{
    /// <summary>
    /// The family this catalog declares; one catalog per family.
    /// </summary>
    ReportFamily Family { get; }

    /// <summary>
    /// The family's report definitions.
    /// </summary>
    IReadOnlyList<ReportDefinition> Definitions { get; }
}
#pragma warning restore CA1040
