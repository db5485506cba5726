/*
 * A report card that is refreshed either asynchronously for an actor and a ReportRange with
 * cancellation, or through a parameterless synchronous Refresh.
 */
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public interface IReportCard
{
    Task RefreshAsync(UserActor who, ReportRange range, CancellationToken cancellationToken);

    void Refresh();
}
