/*
 * Report drill-through: CanOpen tests a ReportTarget, while Open takes a drill with a filter and
 * OpenReport takes an intent, and both return a bool.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public interface IReportNavigation
{
    bool CanOpen(ReportTarget target);

    bool Open(ReportRowDrill drill, ReportFilter filter);

    bool OpenReport(ReportsIntent intent);
}
