using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// All external services of the reports host: the report runners, the
/// export operations per report family, the filter lookup sources, the
/// localiser, formatter, actor and permission set, the data-freshness
/// source, today/first-day/now, and the navigation, file and notifier
/// adapters the view uses.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed record ReportHostServices(
    ReportRunners Runs,
    IReadOnlyDictionary<ReportFamily, ExportReportOperation> Exports,
    IReportFilterSources Sources,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Func<UserActor> Actor,
    IPermissionSet Permissions,
    IDataFreshnessSource Freshness,
    Func<DateOnly> Today,
    Func<DayOfWeek> FirstDayOfWeek,
    Func<DateTimeOffset> Now,
    IReportNavigation Navigation,
    IReportFiles Files,
    INotifier Notifier);
