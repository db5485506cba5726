using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A report taken from the report registry, shown with the given options.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record RegistryReportTab(
    ReportId Id,
    ReportTabOptions Options) : ReportTabDefinition(Id.Value);
