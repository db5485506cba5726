using TalroVia.Application.Updates;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Status;

/// <summary>
/// Announces the result of an update attempt as a toast, once.
///
/// <para>Announces only a complete report that the viewer would be offered
/// (<see cref="UpdateReport.IsVisibleTo"/>), and never while the sale is on screen.</para>
/// </summary>
public sealed class UpdateReportAnnouncer
{
    private readonly IUpdateFlow flow;
    private readonly ILocaliser localiser;
    private readonly INotifier notifier;
    private readonly Action<Action> postToUi;

    /// <summary>Ticks of the last announced report; guards against announcing it twice.</summary>
    private long announced;

    public UpdateReportAnnouncer(IUpdateFlow flow, ILocaliser localiser, INotifier notifier, Action<Action> postToUi)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(postToUi);

        this.flow = flow;
        this.localiser = localiser;
        this.notifier = notifier;
        this.postToUi = postToUi;
    }

    /// <returns>Whether anything was announced.</returns>
    /// <remarks>
    /// Reads the live sale-surface predicate rather than the snapshot, so a report is never
    /// announced onto the sale surface.
    /// </remarks>
    public bool TryAnnounce()
    {
        var snapshot = flow.Snapshot;

        // SaleIsOnScreen is checked last and is live, so a report held back during a sale is
        // announced on a later call once the sale leaves the screen.
        if (snapshot.Report is not { IsComplete: true } report || !report.IsVisibleTo(snapshot.MayInstall)
            || flow.SaleIsOnScreen)
        {
            return false;
        }

        // The exchange records the report's ticks and checks them in one step, so two concurrent
        // calls for the same report announce it only once. A new report with different ticks is
        // announced again.
        if (Interlocked.Exchange(ref announced, report.WrittenUtc.UtcTicks) == report.WrittenUtc.UtcTicks)
        {
            return false;
        }

        var vars = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["version"] = report.ToVersion.ToString()
        };

        // The order matters: an installer refusal is tested before the general problem case, and
        // any report that needs attention is still announced but never consumed.
        if (!report.NeedsAttention)
        {
            notifier.Info(localiser.Text(UpdateStringKeys.ReportOk, vars));

            // Only a clean report is consumed, and only after it has been announced.
            ConsumeCleanReport();
        }
        else if (report.Outcome == UpdateReportOutcome.NotInstalled)
        {
            notifier.Warning(localiser.Text(UpdateStringKeys.NoticeNotInstalled, vars));
        }
        else if (report.HasProblem)
        {
            notifier.Danger(localiser.Text(UpdateStringKeys.NoticeProblem, vars));
        }
        else
        {
            notifier.Warning(localiser.Text(UpdateStringKeys.NoticeUnchecked, vars));
        }

        return true;
    }

    private void ConsumeCleanReport()
    {
        // Marking the report seen is posted to the UI thread and not awaited, so TryAnnounce
        // returns before the report is actually consumed.
        postToUi(() => ViewTasks.ObserveAndDrop(
            flow.MarkReportSeenAsync(CancellationToken.None)));
    }
}
