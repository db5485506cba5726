using TalroVia.Application.Alerts;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The catalogue keys the dashboard reads, written once and referenced at every use.
///
/// <para>
/// A test asserts every constant here resolves in English, so a key that mistypes or is
/// never written fails the build instead of showing the operator a raw
/// <c>dashboard.card.cash</c> on a screen they actually mean to read.
/// </para>
/// </summary>
public static class DashboardStringKeys
{
    /// <summary>
    /// Every key here must resolve in English; a test fails the build otherwise.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("dashboard.title");
    public static readonly ResourceKey Intro = ResourceKey.For("dashboard.intro");

    /// <summary>
    /// The summary cards, one key each, so each card's title can be translated on its own.
    /// </summary>
    public static readonly ResourceKey Cash = ResourceKey.For("dashboard.card.cash");
    public static readonly ResourceKey StockValue = ResourceKey.For("dashboard.card.stock-value");
    public static readonly ResourceKey Receivables = ResourceKey.For("dashboard.card.receivables");
    public static readonly ResourceKey Profit = ResourceKey.For("dashboard.card.profit");
    public static readonly ResourceKey Takings = ResourceKey.For("dashboard.card.takings");
    public static readonly ResourceKey Sales = ResourceKey.For("dashboard.card.sales");

    /// <summary>
    /// The trend chart's heading and its two axes: the day and the takings on it.
    /// </summary>
    public static readonly ResourceKey TrendHeading = ResourceKey.For("dashboard.trend.heading");
    public static readonly ResourceKey TrendDay = ResourceKey.For("dashboard.trend.day");
    public static readonly ResourceKey TrendTakings = ResourceKey.For("dashboard.trend.takings");

    public static readonly ResourceKey ShelvesHeading = ResourceKey.For("dashboard.shelves.heading");
    /// <summary>
    /// Low and out of stock are counted apart; the caveat says what the shelf counts cannot show.
    /// </summary>
    public static readonly ResourceKey ShelvesLow = ResourceKey.For("dashboard.shelves.low");
    public static readonly ResourceKey ShelvesOut = ResourceKey.For("dashboard.shelves.out");
    public static readonly ResourceKey ShelvesCaveat = ResourceKey.For("dashboard.shelves.caveat");

    /// <summary>
    /// Shown when the user is allowed none of the dashboard's figures, rather than an empty board.
    /// </summary>
    public static readonly ResourceKey NothingPermitted = ResourceKey.For("dashboard.nothing-permitted");

    // The filter bar and what it did to the answer.
    public static readonly ResourceKey FilterPeriod = ResourceKey.For("dashboard.filter.period");
    /// <summary>
    /// From and to are used with the custom preset; the other presets fill the range themselves.
    /// </summary>
    public static readonly ResourceKey FilterFrom = ResourceKey.For("dashboard.filter.from");
    public static readonly ResourceKey FilterTo = ResourceKey.For("dashboard.filter.to");
    public static readonly ResourceKey FilterLocation = ResourceKey.For("dashboard.filter.location");
    public static readonly ResourceKey FilterRegister = ResourceKey.For("dashboard.filter.register");
    public static readonly ResourceKey FilterCashier = ResourceKey.For("dashboard.filter.cashier");
    public static readonly ResourceKey FilterProduct = ResourceKey.For("dashboard.filter.product");
    public static readonly ResourceKey FilterProductFind = ResourceKey.For("dashboard.filter.product.find");
    /// <summary>
    /// The all-entries choices are the unfiltered values; a filter set to all of them reads as the
    /// whole shop.
    /// </summary>
    public static readonly ResourceKey AllLocations = ResourceKey.For("dashboard.filter.all-locations");
    public static readonly ResourceKey AllRegisters = ResourceKey.For("dashboard.filter.all-registers");
    public static readonly ResourceKey AllCashiers = ResourceKey.For("dashboard.filter.all-cashiers");
    public static readonly ResourceKey AllProducts = ResourceKey.For("dashboard.filter.all-products");
    public static readonly ResourceKey PresetToday = ResourceKey.For("dashboard.preset.today");
    public static readonly ResourceKey PresetYesterday = ResourceKey.For("dashboard.preset.yesterday");
    public static readonly ResourceKey PresetThisWeek = ResourceKey.For("dashboard.preset.this-week");
    public static readonly ResourceKey PresetThisMonth = ResourceKey.For("dashboard.preset.this-month");
    public static readonly ResourceKey PresetPreviousMonth = ResourceKey.For("dashboard.preset.previous-month");
    public static readonly ResourceKey PresetCustom = ResourceKey.For("dashboard.preset.custom");
    /// <summary>
    /// Tells the operator a filter is in force, with its range, so a narrowed figure is not read as
    /// the shop's total.
    /// </summary>
    public static readonly ResourceKey FilterApplied = ResourceKey.For("dashboard.filter.applied");
    public static readonly ResourceKey FilterRangeText = ResourceKey.For("dashboard.filter.range");
    public static readonly ResourceKey FilterWholeShop = ResourceKey.For("dashboard.filter.whole-shop");

    // Where a figure came from and how sure it is of it.
    // Two undertakings, kept apart: <see cref="Provenance"/> is where a figure came from,
    // the <c>freshness.*</c> keys are how sure it is of it.
    public static readonly ResourceKey Provenance = ResourceKey.For("dashboard.provenance");
    /// <summary>
    /// This terminal, incomplete and seeding are kept apart so a partial figure is never shown as a
    /// whole one.
    /// </summary>
    public static readonly ResourceKey FreshnessThisTerminal = ResourceKey.For("dashboard.freshness.this-terminal");
    public static readonly ResourceKey FreshnessIncomplete = ResourceKey.For("dashboard.freshness.incomplete");
    public static readonly ResourceKey FreshnessSeeding = ResourceKey.For("dashboard.freshness.seeding");
    public static readonly ResourceKey ProvenanceSeeding = ResourceKey.For("dashboard.provenance.seeding");
    /// <summary>
    /// Marks a figure whose time came from a derived clock rather than one recorded with it.
    /// </summary>
    public static readonly ResourceKey ProvenanceDerivedClock = ResourceKey.For("dashboard.provenance.derived-clock");

    // Two notes, worded apart: where the parked bills are, and what a period
    // moves without moving the snapshot.
    public static readonly ResourceKey NotePosition = ResourceKey.For("dashboard.note.position");
    public static readonly ResourceKey NotePeriodOnly = ResourceKey.For("dashboard.note.period-only");
    /// <summary>
    /// Nothing matched means the filter excluded everything; the next key means the period itself
    /// had no sales.
    /// </summary>
    public static readonly ResourceKey NothingMatched = ResourceKey.For("dashboard.nothing-matched");

    // A period with nothing in it: a report over no sales reads "no data",
    // not "sales: 0.00".
    public static readonly ResourceKey NothingHappened = ResourceKey.For("dashboard.nothing-happened");

    // A fold refused rather than given a quiet empty.
    public static readonly ResourceKey StaffPerformanceRefused = ResourceKey.For("dashboard.staff-refused");

    /// <summary>
    /// Loading, failure and retry are per widget, so one failing widget does not hide the rest.
    /// </summary>
    public static readonly ResourceKey Loading = ResourceKey.For("dashboard.loading");
    public static readonly ResourceKey WidgetFailed = ResourceKey.For("dashboard.widget-failed");
    public static readonly ResourceKey Retry = ResourceKey.For("dashboard.retry");

    // Arranging the board: remove, restore, reorder, and a refusal that is said plainly.
    public static readonly ResourceKey Arrange = ResourceKey.For("dashboard.arrange");
    public static readonly ResourceKey ArrangeHeading = ResourceKey.For("dashboard.arrange.heading");
    public static readonly ResourceKey ArrangeIntro = ResourceKey.For("dashboard.arrange.intro");
    public static readonly ResourceKey ArrangeRemove = ResourceKey.For("dashboard.arrange.remove");
    public static readonly ResourceKey ArrangeRestore = ResourceKey.For("dashboard.arrange.restore");
    public static readonly ResourceKey ArrangeRemoved = ResourceKey.For("dashboard.arrange.removed");
    /// <summary>
    /// A widget that cannot be removed says so, rather than a remove button that does nothing.
    /// </summary>
    public static readonly ResourceKey ArrangeAlwaysShown = ResourceKey.For("dashboard.arrange.always-shown");
    public static readonly ResourceKey ArrangeMoveUp = ResourceKey.For("dashboard.arrange.move-up");
    public static readonly ResourceKey ArrangeMoveDown = ResourceKey.For("dashboard.arrange.move-down");
    public static readonly ResourceKey ArrangeSave = ResourceKey.For("dashboard.arrange.save");
    public static readonly ResourceKey ArrangeCancel = ResourceKey.For("dashboard.arrange.cancel");
    public static readonly ResourceKey ArrangeSaved = ResourceKey.For("dashboard.arrange.saved");
    /// <summary>
    /// A save with nothing changed is said as unchanged rather than as saved.
    /// </summary>
    public static readonly ResourceKey ArrangeUnchanged = ResourceKey.For("dashboard.arrange.unchanged");
    public static readonly ResourceKey ArrangeRefused = ResourceKey.For("dashboard.arrange.refused");
    /// <summary>
    /// Arranging is stored per user; with no signed-in user it is refused in these words.
    /// </summary>
    public static readonly ResourceKey ArrangeNoUser = ResourceKey.For("dashboard.arrange.no-user");

    // Alerts: a severity is shown in words beside its colour.
    public static readonly ResourceKey AlertAcknowledge = ResourceKey.For("dashboard.alerts.acknowledge");
    /// <summary>
    /// An acknowledged alert that got worse says so, so acknowledging once never silences a
    /// worsening condition.
    /// </summary>
    public static readonly ResourceKey AlertGotWorse = ResourceKey.For("dashboard.alerts.got-worse");
    public static readonly ResourceKey AlertAcknowledgedOnce = ResourceKey.For("dashboard.alerts.acknowledged-once");
    public static readonly ResourceKey AlertCheckAgain = ResourceKey.For("dashboard.alerts.check-again");
    public static readonly ResourceKey AlertStillTrue = ResourceKey.For("dashboard.alerts.still-true");
    public static readonly ResourceKey AlertFixed = ResourceKey.For("dashboard.alerts.fixed");
    /// <summary>
    /// Alerts stay shown until the condition is fixed; acknowledging alone never clears one.
    /// </summary>
    public static readonly ResourceKey AlertStaysUntilFixed = ResourceKey.For("dashboard.alerts.stays-until-fixed");
    public static readonly ResourceKey AlertAcknowledgeRefused = ResourceKey.For("dashboard.alerts.acknowledge-refused");

    /// <summary>
    /// Any severity other than Critical or Warning, including values added later, reads as
    /// information.
    /// </summary>
    public static ResourceKey SeverityOf(AlertSeverity severity) =>
        severity switch
        {
            AlertSeverity.Critical => SeverityCritical,
            AlertSeverity.Warning => SeverityWarning,
            _ => SeverityInformation,
        };

    public static readonly ResourceKey SeverityCritical = ResourceKey.For("alert.severity.critical");
    public static readonly ResourceKey SeverityWarning = ResourceKey.For("alert.severity.warning");
    public static readonly ResourceKey SeverityInformation = ResourceKey.For("alert.severity.information");

    // The card and widget strings added with the per-alert words.
    public static readonly ResourceKey OpenReport = ResourceKey.For("dashboard.card.open");
    /// <summary>
    /// The sales widget has its own key, kept apart from the Sales card key above.
    /// </summary>
    public static readonly ResourceKey WidgetSales = ResourceKey.For("dashboard.widget.sales");

    // Each alert's own words, addressed through the definition's written-at-the-check keys
    // (MessageKey/OpenKey) so a catalogue test can walk them all.
    public static ResourceKey MessageOf(AlertDefinition definition) => ResourceKey.For(definition.MessageKey);

    /// <summary>
    /// Open and message keys come from the alert definition, so they are not constants here; the
    /// catalogue test walks the definitions to check them.
    /// </summary>
    public static ResourceKey OpenOf(AlertDefinition definition) => ResourceKey.For(definition.OpenKey);
}
