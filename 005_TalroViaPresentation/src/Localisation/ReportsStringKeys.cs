namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Reports' own keys, held apart from <see cref="PrintingStringKeys"/> for one reason: its
/// uniqueness guard compares every wording that shares a file, and a key the catalogue never
/// sends cannot collide with one it did - the file boundary is how a key that is never printed
/// is kept out of the printed catalogue's way.
///
/// <para>The English and the Urdu catalogue draw on the same keys.</para>
/// </summary>
public static class ReportsStringKeys
{
    /// <summary>The Transfers screen's page heading.</summary>
    public static readonly ResourceKey Transfers = ResourceKey.For("reports.transfers");

    /// <summary>The in-transit panel's heading - stock a shipment has taken out of one place and not yet put into another.</summary>
    public static readonly ResourceKey OnTheRoad = ResourceKey.For("reports.transfers.on-the-road");

    /// <summary>The dispatch-to-receipt list's heading.</summary>
    public static readonly ResourceKey ByRoute = ResourceKey.For("reports.transfers.by-route");

    /// <summary>All clear, said once for nothing out and nothing received.</summary>
    public static readonly ResourceKey NoTransfers = ResourceKey.For("reports.transfers.none");

    /// <summary>Days between the taking-out and the putting-in, in whole days.</summary>
    public static readonly ResourceKey TransitDays = ResourceKey.For("reports.transfers.transit-days");

    /// <summary>One direction in the from -&gt; to arrow.</summary>
    public static readonly ResourceKey TransferRoute = ResourceKey.For("reports.transfers.route");

    /// <summary>
    /// The accuracy tab's own words - they say on their own terms what a count, a short and a
    /// rate of shorts mean.
    /// </summary>
    public static readonly ResourceKey Accuracy = ResourceKey.For("reports.accuracy");

    /// <summary>
    /// The accuracy tab's intro line and the labels for its two choices, period and grouping.
    /// </summary>
    public static readonly ResourceKey AccuracyIntro = ResourceKey.For("reports.accuracy.intro");
    public static readonly ResourceKey AccuracyPeriodLabel = ResourceKey.For("reports.accuracy.period.label");
    public static readonly ResourceKey AccuracyGroupingLabel = ResourceKey.For("reports.accuracy.grouping.label");

    /// <summary>Named for the whole months the counts fall in.</summary>
    public static readonly ResourceKey AccuracyPeriodThisMonth = ResourceKey.For("reports.accuracy.period.this-month");

    /// <summary>
    /// The longer period choices, also named for whole months.
    /// </summary>
    public static readonly ResourceKey AccuracyPeriodThreeMonths = ResourceKey.For("reports.accuracy.period.three-months");
    public static readonly ResourceKey AccuracyPeriodSixMonths = ResourceKey.For("reports.accuracy.period.six-months");
    public static readonly ResourceKey AccuracyPeriodTwelveMonths = ResourceKey.For("reports.accuracy.period.twelve-months");
    /// <summary>
    /// The grouping choices, one per way counts can be grouped.
    /// </summary>
    public static readonly ResourceKey AccuracyByCategory = ResourceKey.For("reports.accuracy.by.category");
    public static readonly ResourceKey AccuracyByLocation = ResourceKey.For("reports.accuracy.by.location");
    public static readonly ResourceKey AccuracyByPeriod = ResourceKey.For("reports.accuracy.by.period");
    public static readonly ResourceKey AccuracyByCounter = ResourceKey.For("reports.accuracy.by.counter");
    /// <summary>
    /// Group names for counts that have no category, or no counter recorded.
    /// </summary>
    public static readonly ResourceKey AccuracyUncategorised = ResourceKey.For("reports.accuracy.uncategorised");
    public static readonly ResourceKey AccuracyNobody = ResourceKey.For("reports.accuracy.nobody");
    /// <summary>
    /// Empty states: one for no counts in the period, and one for counts that found no variance.
    /// </summary>
    public static readonly ResourceKey AccuracyNoCounts = ResourceKey.For("reports.accuracy.no-counts");
    public static readonly ResourceKey AccuracyNoVariance = ResourceKey.For("reports.accuracy.no-variance");

    /// <summary>Said once where every count falls in the same group.</summary>
    public static readonly ResourceKey AccuracyUniform = ResourceKey.For("reports.accuracy.uniform");

    /// <summary>
    /// Notes that some counts were left out of the figures, or that the table was cut short.
    /// </summary>
    public static readonly ResourceKey AccuracyLegacyExcluded = ResourceKey.For("reports.accuracy.legacy-excluded");
    public static readonly ResourceKey AccuracyTruncated = ResourceKey.For("reports.accuracy.truncated");

    /// <summary>Shown, named, where the query was refused - never a fabricated empty table.</summary>
    public static readonly ResourceKey AccuracyRefused = ResourceKey.For("reports.accuracy.refused");

    /// <summary>
    /// The table's column headings in display order: group, counts, short, value, rate.
    /// </summary>
    public static readonly ResourceKey AccuracyGroupHeading = ResourceKey.For("reports.accuracy.column.group");
    public static readonly ResourceKey AccuracyCountsHeading = ResourceKey.For("reports.accuracy.column.counts");
    public static readonly ResourceKey AccuracyShortHeading = ResourceKey.For("reports.accuracy.column.short");
    public static readonly ResourceKey AccuracyValueHeading = ResourceKey.For("reports.accuracy.column.value");
    public static readonly ResourceKey AccuracyRateHeading = ResourceKey.For("reports.accuracy.column.rate");

    /// <summary>
    /// The batch-trace tab's own words - a shop checking one lot reads these, so they say where
    /// stock came from, where it went, and what is left, on their own terms.
    /// </summary>
    public static readonly ResourceKey BatchTrace = ResourceKey.For("reports.batch-trace");

    /// <summary>
    /// Lot lookup controls and the empty-state message when no stock carries the lot.
    /// </summary>
    public static readonly ResourceKey BatchTraceLotNumber = ResourceKey.For("reports.batch-trace.batch-number");
    public static readonly ResourceKey BatchTraceHint = ResourceKey.For("reports.batch-trace.hint");
    public static readonly ResourceKey BatchTraceFind = ResourceKey.For("reports.batch-trace.find");
    public static readonly ResourceKey BatchTraceShowMore = ResourceKey.For("reports.batch-trace.show-more");
    public static readonly ResourceKey BatchTraceNothingCarriesIt = ResourceKey.For("reports.batch-trace.none");
    public static readonly ResourceKey BatchTraceChoose = ResourceKey.For("reports.batch-trace.choose");
    /// <summary>
    /// The section headings for the lot's trace: where it came from, where it went, what remains
    /// and any overrides.
    /// </summary>
    public static readonly ResourceKey BatchTraceCameFrom = ResourceKey.For("reports.batch-trace.came-from");
    public static readonly ResourceKey BatchTraceWentTo = ResourceKey.For("reports.batch-trace.went-to");
    public static readonly ResourceKey BatchTraceRemains = ResourceKey.For("reports.batch-trace.remains");
    public static readonly ResourceKey BatchTraceOverrides = ResourceKey.For("reports.batch-trace.overrides");
    /// <summary>
    /// The empty state for each section, and the note for a lot whose origin is unknown.
    /// </summary>
    public static readonly ResourceKey BatchTraceOriginUnknown = ResourceKey.For("reports.batch-trace.origin-unknown");
    public static readonly ResourceKey BatchTraceNoMovements = ResourceKey.For("reports.batch-trace.no-movements");
    public static readonly ResourceKey BatchTraceNoneLeft = ResourceKey.For("reports.batch-trace.no-remaining");
    public static readonly ResourceKey BatchTraceNoOverrides = ResourceKey.For("reports.batch-trace.no-overrides");

    /// <summary>The facts the lot's detail line and the origin card print as text.</summary>
    public static readonly ResourceKey BatchTraceConsignment = ResourceKey.For("reports.batch-trace.consignment");

    /// <summary>
    /// The lot's expiry, or a note that it has none.
    /// </summary>
    public static readonly ResourceKey BatchTraceExpires = ResourceKey.For("reports.batch-trace.expires");
    public static readonly ResourceKey BatchTraceNoExpiry = ResourceKey.For("reports.batch-trace.no-expiry");

    /// <summary>
    /// The origin card's facts: supplier, receipt, and the day it was received.
    /// </summary>
    public static readonly ResourceKey BatchTraceSupplier = ResourceKey.For("reports.batch-trace.supplier");
    public static readonly ResourceKey BatchTraceReceipt = ResourceKey.For("reports.batch-trace.receipt");
    public static readonly ResourceKey BatchTraceReceivedOn = ResourceKey.For("reports.batch-trace.received-on");

    /// <summary>The override note's own words.</summary>
    public static readonly ResourceKey BatchTraceOverrideFefo = ResourceKey.For("reports.batch-trace.override.fefo");

    /// <summary>
    /// The parts an override note is built from: the expiry, who authorised it, the lot it replaced
    /// and when that lot expired.
    /// </summary>
    public static readonly ResourceKey BatchTraceOverrideExpiry = ResourceKey.For("reports.batch-trace.override.expiry");
    public static readonly ResourceKey BatchTraceOverrideAuthorisedBy = ResourceKey.For("reports.batch-trace.override.authorised-by");
    public static readonly ResourceKey BatchTraceOverrideInsteadOf = ResourceKey.For("reports.batch-trace.override.instead-of");
    public static readonly ResourceKey BatchTraceOverrideExpiredOn = ResourceKey.For("reports.batch-trace.override.expired-on");
}
