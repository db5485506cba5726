using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The immutable period the period pickers offer.
/// </summary>
/// <param name="Period">The period itself.</param>
/// <param name="Name">The period's display name.</param>
[EditionFeature(Feature.StockBalanceReport)]
public readonly record struct CountAccuracyPeriodChoiceViewModel(CountAccuracyPeriod Period, string Name);

/// <summary>
/// The immutable grouping the grouping pickers offer.
/// </summary>
/// <param name="Grouping">The grouping itself.</param>
/// <param name="Name">The grouping's display name.</param>
[EditionFeature(Feature.StockBalanceReport)]
public readonly record struct CountAccuracyGroupingChoiceViewModel(
    CountAccuracyGrouping Grouping,
    string Name);

/// <summary>
/// One grouping's comparison row, formatted for the accuracy table.
/// </summary>
[EditionFeature(Feature.StockBalanceReport)]
public readonly record struct CountAccuracyRowViewModel(
    string Group,
    string Counts,
    string Unexplained,
    string Value,
    string Rate);

/// <summary>
/// The Count accuracy report card: shrinkage per grouping in units, value,
/// and rate.
/// </summary>
[EditionFeature(Feature.StockBalanceReport)]
public sealed partial class CountAccuracyCardViewModel : LocalisedViewModel, IReportCard
{
    private readonly ViewCountAccuracyOperation accuracy;
    private readonly Func<Guid, string> locationName;
    private readonly Func<Guid, string> counterName;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly> today;

    /// <summary>
    /// Gets the panel heading.
    /// </summary>
    public string AccuracyHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the methodology note.
    /// </summary>
    public string AccuracyIntro { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the period picker label.
    /// </summary>
    public string AccuracyPeriodLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the grouping picker label.
    /// </summary>
    public string AccuracyGroupingLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the grouping column label.
    /// </summary>
    public string AccuracyGroupHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the counts column label.
    /// </summary>
    public string AccuracyCountsHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the shrinkage-short column label.
    /// </summary>
    public string AccuracyShortHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the shrinkage-value column label.
    /// </summary>
    public string AccuracyValueHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the shrinkage-rate column label.
    /// </summary>
    public string AccuracyRateHeading { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the empty-state notice when the period held no counts.
    /// </summary>
    public string AccuracyNoCountsNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the notice when the counts found no variance.
    /// </summary>
    public string AccuracyNoVarianceNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the notice when the request was refused.
    /// </summary>
    public string AccuracyRefusedNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the notice when the period's variance is uniform.
    /// </summary>
    public string AccuracyUniformNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the notice when legacy counts were excluded from the result.
    /// </summary>
    public string AccuracyLegacyNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the notice when the rows were truncated.
    /// </summary>
    public string AccuracyTruncatedNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Initialises a new instance of the <see cref="CountAccuracyCardViewModel"/> class.
    /// </summary>
    /// <param name="localiser">The string localiser this view model resolves through.</param>
    /// <param name="formatter">The value formatter for counts, rates, and dates.</param>
    /// <param name="accuracy">The accuracy operation.</param>
    /// <param name="locationName">Resolves a location's display name.</param>
    /// <param name="counterName">Resolves a counter's label.</param>
    /// <param name="actor">The acting user.</param>
    /// <param name="today">Supplies the wall-clock business day.</param>
    public CountAccuracyCardViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewCountAccuracyOperation accuracy,
        Func<Guid, string> locationName,
        Func<Guid, string> counterName,
        Func<UserActor?> actor,
        Func<DateOnly> today)
    {
        // All collaborators are required; a null one fails here rather than later inside Resolve
        // or a refresh.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(accuracy);
        ArgumentNullException.ThrowIfNull(locationName);
        ArgumentNullException.ThrowIfNull(counterName);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(today);

        Localiser = localiser;
        Formatter = formatter;
        this.accuracy = accuracy;
        this.locationName = locationName;
        this.counterName = counterName;
        this.actor = actor;
        this.today = today;

        AccuracyPeriods = new ObservableCollection<CountAccuracyPeriodChoiceViewModel>();
        AccuracyGroupings = new ObservableCollection<CountAccuracyGroupingChoiceViewModel>();
        AccuracyRows = new ObservableCollection<CountAccuracyRowViewModel>();

        // Resolve fills the headings and both pickers before first use; it runs after the
        // collections exist because it clears and fills them.
        Resolve();
    }

    /// <summary>
    /// Gets the string localiser this view model resolves through.
    /// </summary>
    public ILocaliser Localiser { get; }

    /// <summary>
    /// Gets the value formatter for counts, rates, and dates.
    /// </summary>
    public IValueFormatter Formatter { get; }

    /// <summary>
    /// Gets the periods the period picker offers.
    /// </summary>
    public ObservableCollection<CountAccuracyPeriodChoiceViewModel> AccuracyPeriods { get; }

    /// <summary>
    /// Gets or sets the selected period.
    /// </summary>
    public CountAccuracyPeriodChoiceViewModel AccuracyPeriod { get; set; }

    /// <summary>
    /// Gets the groupings the grouping picker offers.
    /// </summary>
    public ObservableCollection<CountAccuracyGroupingChoiceViewModel> AccuracyGroupings { get; }

    /// <summary>
    /// Gets or sets the selected grouping.
    /// </summary>
    public CountAccuracyGroupingChoiceViewModel AccuracyGrouping { get; set; }

    /// <summary>
    /// Gets the formatted accuracy rows.
    /// </summary>
    public ObservableCollection<CountAccuracyRowViewModel> AccuracyRows { get; }

    /// <summary>
    /// Gets a value indicating whether the value column is shown.
    /// </summary>
    public bool AccuracyShowsValue { get; private set; }

    /// <summary>
    /// Gets a value indicating whether any accuracy rows are present.
    /// </summary>
    public bool HasAccuracyFigures => AccuracyRows.Count > 0;

    /// <summary>
    /// Refreshes the card for the current acting user, if any.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that completes when the refresh is done.</returns>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // With no acting user the refresh is skipped entirely and the card keeps whatever it last
        // showed.
        var who = actor();
        if (who is not null)
        {
            // Passes the default range so the report's range comes from the selected period choice
            // rather than an explicit span. The await resumes on the captured context because
            // rendering touches bound collections.
            await RefreshAsync(who, default(ReportRange), cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Rebuilds rows and every notice from one report. Each notice is set to an empty string when
    /// its condition is false, so a notice from an earlier refresh never lingers; several notices
    /// can show at once.
    /// </summary>
    private void RenderAccuracy(CountAccuracyReport report)
    {
        AccuracyRows.Clear();
        AccuracyShowsValue = report.ShowsValue;
        AccuracyRefusedNotice = report.Verdict == CountAccuracyVerdict.StaffPerformanceRefused
            ? Localiser.Text(ReportsStringKeys.AccuracyRefused)
            : string.Empty;
        AccuracyNoCountsNotice = report.NoCountsPerformed
            ? Localiser.Text(ReportsStringKeys.AccuracyNoCounts)
            : string.Empty;
        AccuracyNoVarianceNotice = report.FoundNoVariance
            ? Localiser.Text(ReportsStringKeys.AccuracyNoVariance)
            : string.Empty;
        AccuracyUniformNotice = report.VarianceIsUniform
            ? Localiser.Text(ReportsStringKeys.AccuracyUniform)
            : string.Empty;
        AccuracyLegacyNotice = report.ExcludedAnyLegacyCount
            ? Localiser.Text(
                ReportsStringKeys.AccuracyLegacyExcluded,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = Formatter.Count(report.ExcludedLegacyCounts),
                })
            : string.Empty;
        AccuracyTruncatedNotice = report.IsTruncated
            ? Localiser.Text(
                ReportsStringKeys.AccuracyTruncated,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["shown"] = Formatter.Count(report.Rows.Count),
                    ["matched"] = Formatter.Count(report.MatchedGroups),
                })
            : string.Empty;

        foreach (var group in report.Rows)
        {
            AccuracyRows.Add(new CountAccuracyRowViewModel(
                NameOf(report.Grouping, group),
                Formatter.Count(group.Counts),
                Formatter.Number(group.ShrinkageScaledUnits / 1_000_000m, 6),
                group.ShrinkageValue is { } value ? Formatter.Amount(value) : string.Empty,
                Formatter.Percent(group.ShrinkageRate)));
        }
    }

    /// <summary>
    /// The row label depends on the grouping in effect when the report was produced, taken from
    /// report.Grouping, not from the picker, which may have changed since.
    /// </summary>
    private string NameOf(CountAccuracyGrouping grouping, CountAccuracyGroup group)
    {
        return grouping switch
        {
            CountAccuracyGrouping.Category => group.IsNamed
                ? group.SubjectName
                : Localiser.Text(ReportsStringKeys.AccuracyUncategorised),
            CountAccuracyGrouping.Location => group.SubjectUid is { } location
                ? locationName(location)
                : string.Empty,
            CountAccuracyGrouping.Period => group.Period is { } day
                ? Formatter.BusinessDate(day)
                : string.Empty,
            _ => group.SubjectUid is { } counter
                ? counterName(counter)
                : Localiser.Text(ReportsStringKeys.AccuracyNobody),
        };
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        AccuracyHeading = Localiser.Text(ReportsStringKeys.Accuracy);
        AccuracyIntro = Localiser.Text(ReportsStringKeys.AccuracyIntro);
        AccuracyPeriodLabel = Localiser.Text(ReportsStringKeys.AccuracyPeriodLabel);
        AccuracyGroupingLabel = Localiser.Text(ReportsStringKeys.AccuracyGroupingLabel);
        AccuracyGroupHeading = Localiser.Text(ReportsStringKeys.AccuracyGroupHeading);
        AccuracyCountsHeading = Localiser.Text(ReportsStringKeys.AccuracyCountsHeading);
        AccuracyShortHeading = Localiser.Text(ReportsStringKeys.AccuracyShortHeading);
        AccuracyValueHeading = Localiser.Text(ReportsStringKeys.AccuracyValueHeading);
        AccuracyRateHeading = Localiser.Text(ReportsStringKeys.AccuracyRateHeading);

        // A default(struct) choice has a null Name, so an empty Name means nothing has been
        // selected yet (first call from the constructor); the card then starts on six months. Once
        // a choice exists, its Period is read before the lists are rebuilt so a language change
        // keeps the user's pick.
        var period = string.IsNullOrEmpty(AccuracyPeriod.Name)
            ? CountAccuracyPeriod.SixMonths
            : AccuracyPeriod.Period;
        // Same rule as the period: an unnamed choice means first use and falls back to
        // by-category, otherwise the selected grouping survives the rebuild.
        var grouping = string.IsNullOrEmpty(AccuracyGrouping.Name)
            ? CountAccuracyGrouping.Category
            : AccuracyGrouping.Grouping;

        // Clear and refill, not replace: the collection instance is get-only and bound by the
        // view, so a new instance would not be seen.
        AccuracyPeriods.Clear();
        AccuracyPeriods.Add(new CountAccuracyPeriodChoiceViewModel(
            CountAccuracyPeriod.ThisMonth,
            Localiser.Text(ReportsStringKeys.AccuracyPeriodThisMonth)));
        AccuracyPeriods.Add(new CountAccuracyPeriodChoiceViewModel(
            CountAccuracyPeriod.ThreeMonths,
            Localiser.Text(ReportsStringKeys.AccuracyPeriodThreeMonths)));
        AccuracyPeriods.Add(new CountAccuracyPeriodChoiceViewModel(
            CountAccuracyPeriod.SixMonths,
            Localiser.Text(ReportsStringKeys.AccuracyPeriodSixMonths)));
        AccuracyPeriods.Add(new CountAccuracyPeriodChoiceViewModel(
            CountAccuracyPeriod.TwelveMonths,
            Localiser.Text(ReportsStringKeys.AccuracyPeriodTwelveMonths)));
        // The choices are rebuilt with freshly localised names, so the old value is no longer
        // equal to any item; the selection is matched again by Period alone. If no period matches,
        // the first entry (one month) is used, so the picker never ends up holding an item outside
        // its list.
        AccuracyPeriod = AccuracyPeriods
            .FirstOrDefault(choice => choice.Period == period, AccuracyPeriods[0]);

        AccuracyGroupings.Clear();
        AccuracyGroupings.Add(new CountAccuracyGroupingChoiceViewModel(
            CountAccuracyGrouping.Category,
            Localiser.Text(ReportsStringKeys.AccuracyByCategory)));
        AccuracyGroupings.Add(new CountAccuracyGroupingChoiceViewModel(
            CountAccuracyGrouping.Location,
            Localiser.Text(ReportsStringKeys.AccuracyByLocation)));
        AccuracyGroupings.Add(new CountAccuracyGroupingChoiceViewModel(
            CountAccuracyGrouping.Period,
            Localiser.Text(ReportsStringKeys.AccuracyByPeriod)));
        AccuracyGroupings.Add(new CountAccuracyGroupingChoiceViewModel(
            CountAccuracyGrouping.Counter,
            Localiser.Text(ReportsStringKeys.AccuracyByCounter)));
        // Matched again by Grouping for the same reason as the period; an unmatched grouping falls
        // back to the first entry, by category.
        AccuracyGrouping = AccuracyGroupings
            .FirstOrDefault(choice => choice.Grouping == grouping, AccuracyGroupings[0]);
    }
}
