using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Reading the count accuracy report for the card.</summary>
public sealed partial class CountAccuracyCardViewModel
{
    /// <summary>
    /// Reads the report for the chosen grouping. A default <paramref name="range"/> means the card's own
    /// period picker decides the span; a refusal by the guard clears the rows and says so.
    /// </summary>
    public async Task RefreshAsync(UserActor who, ReportRange range, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(who);
        var asked = range == default ? CountAccuracyPeriods.Of(AccuracyPeriod.Period, today()) : range;
        var outcome = await accuracy.InvokeAsync(who, new CountAccuracyRequest(asked, AccuracyGrouping.Grouping), cancellationToken)
            .ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            AccuracyRows.Clear();
            AccuracyShowsValue = false;
            AccuracyNoCountsNotice = AccuracyNoVarianceNotice = AccuracyUniformNotice = string.Empty;
            AccuracyLegacyNotice = AccuracyTruncatedNotice = string.Empty;
            AccuracyRefusedNotice = Localiser.Text(ReportsStringKeys.AccuracyRefused);
        }
        else
        {
            RenderAccuracy(outcome.Result);
        }
        Notify(string.Empty);
    }
}
