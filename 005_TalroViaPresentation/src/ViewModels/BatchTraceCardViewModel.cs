using System.Collections.ObjectModel;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What one batch put on the shelf, and how that holding changed which was not a sale at the till, tried by
/// the owner from <c>/Reports</c>.
/// </summary>
/// <remarks>
/// <para>The lot number on a note is almost never unique, two mills put up "BATCH-001" in the same month,
/// so <see cref="FindConsignmentsOperation"/> returns every consignment carrying it, maker said plainly,
/// and a shopkeeper presses the right one rather than hoping the first is. The trace reconstructs what
/// happened to that one parcel: the document it came in on and the supplier, then every entry in its
/// holding, received, sold, given away, written off, each dated, each naming the register or godown, and on
/// a consignment the customer who bought it, then what is left and in which godown, then every override
/// with who took it, who agreed, and the words.</para>
/// <para>Edition-gated alongside the consignment list that is its starting point.</para>
/// </remarks>
[EditionFeature(Feature.GeneralCatalogue)]
public sealed class BatchTraceCardViewModel : LocalisedViewModel, IReportCard
{
    /// <summary>A render that walks an unbounded history stalls the window; the rest load on request.</summary>
    public const int RowsStep = 25;

    private readonly FindConsignmentsOperation consignments;
    private readonly TraceBatchOperation traces;
    private readonly Func<Guid, string> userName;
    private readonly Func<Application.Security.UserActor?> actor;
    private readonly List<BatchMovementRowViewModel> allMovements = new List<BatchMovementRowViewModel>();
    private readonly List<BatchRemainingRowViewModel> allRemaining = new List<BatchRemainingRowViewModel>();
    private readonly List<BatchOverrideRowViewModel> allOverrides = new List<BatchOverrideRowViewModel>();

    /// <param name="userName">Names who did a thing for the row that says who, resolved apart from the card
    /// the way every card is.</param>
    /// <param name="actor">Who is in the working session, read when a search and a trace are run, so a
    /// session that ends while the card is open does not keep running on the last person's context.</param>
    public BatchTraceCardViewModel(
        ILocaliser localiser, IValueFormatter formatter, FindConsignmentsOperation consignments,
        TraceBatchOperation traces, Func<Guid, string> userName, Func<Application.Security.UserActor?> actor)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(consignments);
        ArgumentNullException.ThrowIfNull(traces);
        ArgumentNullException.ThrowIfNull(userName);
        ArgumentNullException.ThrowIfNull(actor);
        Localiser = localiser;
        Formatter = formatter;
        this.consignments = consignments;
        this.traces = traces;
        this.userName = userName;
        this.actor = actor;
        Consignments = new ObservableCollection<ConsignmentChoiceViewModel>();
        Movements = new ObservableCollection<BatchMovementRowViewModel>();
        RemainingStock = new ObservableCollection<BatchRemainingRowViewModel>();
        Overrides = new ObservableCollection<BatchOverrideRowViewModel>();
        // Resolve fills every label from the localiser at construction; the base class is expected
        // to call it again when the language changes.
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>The lot number as typed, and what a search filters on as typed.</summary>
    public string LotNumber { get; set; } = string.Empty;

    /// <summary>What the open trace follows, the product and the batch reference as read off the note.</summary>
    public string TracedConsignment { get; private set; } = string.Empty;

    /// <summary>Who supplied what the open trace follows, or empty when nothing names it.</summary>
    public string OriginSupplier { get; private set; } = string.Empty;

    /// <summary>The supplier's document the parcel arrived on.</summary>
    public string OriginReceipt { get; private set; } = string.Empty;

    /// <summary>The date the parcel was taken in, dated as every date on the card.</summary>
    public string ReceivedOnText { get; private set; } = string.Empty;

    public string BatchTraceHeading { get; private set; } = string.Empty;

    public string LotNumberLabel { get; private set; } = string.Empty;

    public string LotNumberHint { get; private set; } = string.Empty;

    public string FindLabel { get; private set; } = string.Empty;

    public string NothingCarriesItNotice { get; private set; } = string.Empty;

    public string ChooseConsignmentNotice { get; private set; } = string.Empty;

    public string CameFromHeading { get; private set; } = string.Empty;

    public string WentToHeading { get; private set; } = string.Empty;

    public string RemainsHeading { get; private set; } = string.Empty;

    public string OverridesHeading { get; private set; } = string.Empty;

    public string OriginUnknownNotice { get; private set; } = string.Empty;

    public string NoMovementsNotice { get; private set; } = string.Empty;

    public string NoneLeftNotice { get; private set; } = string.Empty;

    public string NoOverridesNotice { get; private set; } = string.Empty;

    public string SupplierLabel { get; private set; } = string.Empty;

    public string ReceiptLabel { get; private set; } = string.Empty;

    public string ReceivedOnLabel { get; private set; } = string.Empty;

    /// <summary>Whether the signed-in person may search consignments at all, so the card hides itself
    /// rather than leaving a gap where it would be.</summary>
    public bool ShowsBatchTrace { get; private set; }

    /// <summary>The batches the lot number carries, in the order nominated, the shopkeeper presses the one
    /// they mean.</summary>
    public ObservableCollection<ConsignmentChoiceViewModel> Consignments { get; }

    /// <summary>The trace's movements so far, oldest first like the item ledger, so a shopkeeper follows
    /// where the parcel went in the order it happened.</summary>
    public ObservableCollection<BatchMovementRowViewModel> Movements { get; }

    /// <summary>What is still on the shelf for it, by godown.</summary>
    public ObservableCollection<BatchRemainingRowViewModel> RemainingStock { get; }

    /// <summary>Every override over this batch, newest first.</summary>
    public ObservableCollection<BatchOverrideRowViewModel> Overrides { get; }

    /// <summary>
    /// These flags and labels are computed from the two collections, not stored, so they stay right
    /// after any page or clear as long as Notify is raised afterwards.
    /// </summary>
    public bool HasMoreMovements { get { return Movements.Count < allMovements.Count; } }

    public string ShowMoreMovementsLabel { get { return ShowMoreText(allMovements.Count - Movements.Count); } }

    public bool HasMoreRemaining { get { return RemainingStock.Count < allRemaining.Count; } }

    public string ShowMoreRemainingLabel { get { return ShowMoreText(allRemaining.Count - RemainingStock.Count); } }

    public bool HasMoreOverrides { get { return Overrides.Count < allOverrides.Count; } }

    public string ShowMoreOverridesLabel { get { return ShowMoreText(allOverrides.Count - Overrides.Count); } }

    public void ShowMoreMovements()
    {
        ShowMore(allMovements, Movements);
    }

    public void ShowMoreRemaining()
    {
        ShowMore(allRemaining, RemainingStock);
    }

    public void ShowMoreOverrides()
    {
        ShowMore(allOverrides, Overrides);
    }

    /// <summary>Whether the last search found nothing to choose between.</summary>
    public bool NothingCarriesTheNumber { get; private set; }

    /// <summary>Whether more than one batch carries the number the shopkeeper asked for.</summary>
    public bool HasChoice { get { return Consignments.Count > 1; } }

    /// <summary>Whether a batch has been traced, so the panel says what it follows instead of holding empty
    /// frames where a trace would be.</summary>
    public bool HasTrace { get; private set; }

    /// <summary>Whether the trace names a supplier or a receipt, so a trace with no known origin is not
    /// dressed as one that found one.</summary>
    public bool HasOrigin { get; private set; }

    public bool HasMovements { get { return Movements.Count > 0; } }

    public bool HasRemaining { get { return RemainingStock.Count > 0; } }

    public bool HasOverrides { get { return Overrides.Count > 0; } }

    public async Task RefreshAsync(Application.Security.UserActor who, ReportRange range, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(who);

        // Probes with an empty lot number only to learn whether the guard permits the search at
        // all; the candidates it returns are not used, and visibility follows the verdict alone.
        GuardedOutcome<IReadOnlyList<BatchTraceCandidate>> probe =
            await consignments.InvokeAsync(who, string.Empty, cancellationToken).ConfigureAwait(true);
        ShowsBatchTrace = probe.Verdict == GuardVerdict.Executed;
        Notify(string.Empty);
    }

    /// <summary>
    /// What the typed lot number reads as, every consignment that carries it and when each expires,
    /// so the shopkeeper picks the right one rather than the panel picking the oldest.
    /// </summary>
    /// <remarks>It is the panel's own action the way opening a sale is the till view's own: the panel cannot
    /// carry a user's search through the shell, so it asks the held session again, and a session that has
    /// gone so reads nothing the way every other panel action reads nothing when signed out.</remarks>
    public async Task<bool> FindConsignmentsAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the choices and the trace first means a refused or signed-out search never
        // leaves an earlier number's results on screen beside the new one.
        Consignments.Clear();
        ClearTrace();
        NothingCarriesTheNumber = false;

        // The session is read fresh on every search rather than kept from RefreshAsync, so a
        // sign-out while the card is open stops the search here.
        Application.Security.UserActor? who = actor();
        // With no one signed in, the search stops after clearing, returning false and leaving the
        // card empty.
        if (who is null)
        {
            Notify(string.Empty);
            return false;
        }

        GuardedOutcome<IReadOnlyList<BatchTraceCandidate>> outcome =
            await consignments.InvokeAsync(who, LotNumber ?? string.Empty, cancellationToken)
                .ConfigureAwait(true);
        // A refusal here hides the card as well as returning, so a permission withdrawn after
        // RefreshAsync is reflected without waiting for the next refresh.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            ShowsBatchTrace = false;
            Notify(string.Empty);
            return false;
        }

        // A null result is read as an empty list, so a permitted search with no payload behaves as
        // one that matched nothing.
        foreach (BatchTraceCandidate candidate in outcome.Result ?? Array.Empty<BatchTraceCandidate>())
        {
            Consignments.Add(new ConsignmentChoiceViewModel(
                candidate.BatchUid, candidate.ProductName, candidate.BatchNo, ExpiryText(candidate.ExpiresOn)));
        }

        // An empty or blank lot number that finds nothing is not reported as "nothing carries it",
        // so the notice only answers a number the shopkeeper actually typed.
        NothingCarriesTheNumber = Consignments.Count == 0 && !string.IsNullOrWhiteSpace(LotNumber);
        Notify(string.Empty);

        // Exactly one match is traced straight away, so no choice is offered for a lot number
        // nothing else shares; the result then reports whether that trace succeeded. With several
        // matches it reports true and waits for a press; with none it reports false.
        return Consignments.Count == 1
            ? await TraceAsync(Consignments[0].BatchUid, cancellationToken).ConfigureAwait(true)
            : Consignments.Count > 0;
    }

    /// <summary>Follows the consignment the shopkeeper picked from the list the search found.</summary>
    public Task<bool> TraceConsignmentAsync(ConsignmentChoiceViewModel choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);
        return TraceAsync(choice.BatchUid, cancellationToken);
    }

    /// <summary>
    /// Follows one batch, wherever it is and whatever was done to it, and renders the first page of each
    /// part of the trace. Called by the panel for the batch the shopkeeper chose, and after a search that
    /// found exactly one.
    /// </summary>
    /// <remarks>Not re-entrant: the caller gates while a search or a trace is running.</remarks>
    public async Task<bool> TraceAsync(Guid batchUid, CancellationToken cancellationToken = default)
    {
        // The earlier trace is cleared before the guard runs, so a failed or refused trace shows
        // an empty panel rather than the previous batch.
        ClearTrace();

        // The session is read again here because a trace can be started from a pressed choice long
        // after the search that listed it.
        Application.Security.UserActor? who = actor();
        if (who is null)
        {
            Notify(string.Empty);
            return false;
        }

        GuardedOutcome<BatchTrace> outcome = await traces.InvokeAsync(who, batchUid, cancellationToken).ConfigureAwait(true);
        // A permitted verdict with no result is treated as a failure, so RenderTrace is never
        // handed null.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            Notify(string.Empty);
            return false;
        }

        RenderTrace(outcome.Result);
        Notify(string.Empty);
        return true;
    }

    /// <summary>
    /// Lays the trace out a segment at a time: what the consignment is and where it came from, the first
    /// page of its history, what is still on the shelf, and the first page of its overrides. Each later
    /// page is the reader asking for it, so the window is never filled with line-ups nobody opened.
    /// </summary>
    private void RenderTrace(BatchTrace trace)
    {
        HasTrace = true;
        TracedConsignment = Localiser.Text(
            ReportsStringKeys.BatchTraceConsignment,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = trace.Consignment.ProductName,
                ["batch"] = trace.Consignment.BatchNo
            });

        OriginSupplier = trace.Origin.SupplierName;
        OriginReceipt = trace.Origin.ReceiptReference;
        // Origin counts as known if either the supplier or the receipt is non-empty; the received
        // date alone does not make it known. This relies on both strings being non-null, since
        // only their Length is read.
        HasOrigin = OriginSupplier.Length > 0 || OriginReceipt.Length > 0;
        // A missing received date renders as empty rather than a placeholder date, so the row can
        // stay blank.
        ReceivedOnText = trace.Origin.ReceivedOn is null ? string.Empty : Formatter.BusinessDate(trace.Origin.ReceivedOn.Value);

        // The trace arrives in the reverse of the order shown, so it is reversed here to read
        // oldest first; remaining and overrides keep the order they arrive in, the overrides
        // reading newest first.
        allMovements.AddRange(trace.Movements.Reverse().Select(each => BatchTraceRows.Movement(each, Localiser, Formatter)));
        allRemaining.AddRange(trace.Remaining.Select(each => BatchTraceRows.Remaining(each, Formatter)));
        allOverrides.AddRange(trace.Overrides.Select(each => BatchTraceRows.Override(each, Localiser, Formatter, userName)));

        // Each list starts on its first page only; the rest stay in the backing lists until the
        // matching ShowMore method is called.
        ShowMore(allMovements, Movements);
        ShowMore(allRemaining, RemainingStock);
        ShowMore(allOverrides, Overrides);
    }

    private void ShowMore<T>(List<T> all, ObservableCollection<T> shown)
    {
        // Takes the next RowsStep rows after those already shown, so each press adds at most 25:
        // with 60 rows the presses show 25, 50, then 60. ToList materialises the slice before
        // adding, because Skip reads shown.Count, which the adds change.
        foreach (T each in all.Skip(shown.Count).Take(RowsStep).ToList())
        {
            shown.Add(each);
        }

        // Notify with an empty name signals that every property may have changed, which refreshes
        // the computed HasMore and ShowMore properties along with the rows.
        Notify(string.Empty);
    }

    private string ShowMoreText(int left)
    {
        return Localiser.Text(
            ReportsStringKeys.BatchTraceShowMore,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(Math.Clamp(left, 0, RowsStep))
            });
    }

    private string ExpiryText(DateOnly? expiresOn)
    {
        return expiresOn is null
            ? Localiser.Text(ReportsStringKeys.BatchTraceNoExpiry)
            : Localiser.Text(
                ReportsStringKeys.BatchTraceExpires,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(expiresOn.Value) });
    }

    private void ClearTrace()
    {
        HasTrace = false;
        HasOrigin = false;

        TracedConsignment = string.Empty;
        OriginSupplier = string.Empty;
        OriginReceipt = string.Empty;
        ReceivedOnText = string.Empty;

        // The backing lists must be cleared with the shown collections; otherwise RenderTrace
        // would append a new trace after the old one's rows, and the HasMore flags would count
        // rows from both.
        allMovements.Clear();
        allRemaining.Clear();
        allOverrides.Clear();
        Movements.Clear();
        RemainingStock.Clear();
        Overrides.Clear();
    }

    protected override void Resolve()
    {
        BatchTraceHeading = Localiser.Text(ReportsStringKeys.BatchTrace);
        LotNumberLabel = Localiser.Text(ReportsStringKeys.BatchTraceLotNumber);
        LotNumberHint = Localiser.Text(ReportsStringKeys.BatchTraceHint);
        FindLabel = Localiser.Text(ReportsStringKeys.BatchTraceFind);
        NothingCarriesItNotice = Localiser.Text(ReportsStringKeys.BatchTraceNothingCarriesIt);
        ChooseConsignmentNotice = Localiser.Text(ReportsStringKeys.BatchTraceChoose);
        CameFromHeading = Localiser.Text(ReportsStringKeys.BatchTraceCameFrom);
        WentToHeading = Localiser.Text(ReportsStringKeys.BatchTraceWentTo);
        RemainsHeading = Localiser.Text(ReportsStringKeys.BatchTraceRemains);
        OverridesHeading = Localiser.Text(ReportsStringKeys.BatchTraceOverrides);
        OriginUnknownNotice = Localiser.Text(ReportsStringKeys.BatchTraceOriginUnknown);
        NoMovementsNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoMovements);
        NoneLeftNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoneLeft);
        NoOverridesNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoOverrides);
        SupplierLabel = Localiser.Text(ReportsStringKeys.BatchTraceSupplier);
        ReceiptLabel = Localiser.Text(ReportsStringKeys.BatchTraceReceipt);
        ReceivedOnLabel = Localiser.Text(ReportsStringKeys.BatchTraceReceivedOn);
    }
}

/// <summary>How one entry of a batch's trace reads by the time a shopkeeper is looking at it.</summary>
[EditionFeature(Feature.GeneralCatalogue)]
internal static class BatchTraceRows
{
    public static BatchMovementRowViewModel Movement(
        BatchMovement movement, ILocaliser localiser, IValueFormatter formatter)
    {
        return new BatchMovementRowViewModel(
            formatter.BusinessDate(movement.BusinessDay),
            localiser.Text(ResourceKey.For(Domain.Inventory.MovementReasons.ResourceKeyOf(movement.Reason))),
            movement.LocationName,
            formatter.Quantity(movement.QuantityDelta),
            movement.DocumentNumber,
            movement.CustomerName);
    }

    public static BatchRemainingRowViewModel Remaining(BatchRemaining remaining, IValueFormatter formatter)
    {
        return new BatchRemainingRowViewModel(remaining.LocationName, formatter.Quantity(remaining.Quantity));
    }

    public static BatchOverrideRowViewModel Override(
        BatchOverrideEntry entry, ILocaliser localiser, IValueFormatter formatter, Func<Guid, string> userName)
    {
        return new BatchOverrideRowViewModel(
            formatter.DateAndTime(entry.OccurredAtUtc),
            localiser.Text(entry.Kind == BatchOverrideKind.Fefo
                ? ReportsStringKeys.BatchTraceOverrideFefo
                : ReportsStringKeys.BatchTraceOverrideExpiry),
            WhoOverrode(entry, localiser, userName),
            entry.Reason,
            OverrideDetail(entry, localiser, formatter));
    }

    /// <summary>Who took it, and who else agreed, so a row that was agreed on reads as one rather than as if
    /// the cashier did the whole thing alone.</summary>
    private static string WhoOverrode(BatchOverrideEntry entry, ILocaliser localiser, Func<Guid, string> userName)
    {
        Guid? approver = entry.ApproverUid;
        // With no approver the row names the actor alone; with one it uses a template naming both,
        // so an agreed override is never shown as the cashier's alone.
        return approver is null
            ? userName(entry.ActorUid)
            : localiser.Text(
                ReportsStringKeys.BatchTraceOverrideAuthorisedBy,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["cashier"] = userName(entry.ActorUid),
                    ["approver"] = userName(approver.Value)
                });
    }

    /// <summary>The batch date behind the entry: the suggested one a FEFO override passed over, or the date
    /// an expired batch ran out. Empty for an entry with no date in it.</summary>
    private static string OverrideDetail(BatchOverrideEntry entry, ILocaliser localiser, IValueFormatter formatter)
    {
        switch (entry.Kind)
        {
            // The when guards send a kind whose expected date is missing to default, which returns
            // an empty detail instead of a half-formed sentence.
            case BatchOverrideKind.Fefo when entry.Facts.SuggestedExpiresOn is { } suggested:
                return localiser.Text(
                    ReportsStringKeys.BatchTraceOverrideInsteadOf,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = formatter.BusinessDate(suggested) });
            case BatchOverrideKind.Expiry when entry.Facts.ExpiredOn is { } expiredOn:
                return localiser.Text(
                    ReportsStringKeys.BatchTraceOverrideExpiredOn,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = formatter.BusinessDate(expiredOn) });
            default:
                return string.Empty;
        }
    }
}
