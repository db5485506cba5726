using System.ComponentModel;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
///     One row of the history dialog, fixed with every word it shows.
///     A row has to repaint when it opens or undoes, and a summary is the
///     record alone — it cannot hold the half that changes.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed class BulkEditHistoryRow : INotifyPropertyChanged
{
    /// <summary>
    /// This is the only row state that raises its own event. The words are set and then announced
    /// together through Redraw.
    /// </summary>
    private bool isOpen;

    internal BulkEditHistoryRow(BulkEditSummary summary) => Summary = summary;

    /// <summary>The heading — what was done and how many changed.</summary>
    public string Heading { get; internal set; } = string.Empty;

    /// <summary>When, who, and where from.</summary>
    public string When { get; internal set; } = string.Empty;

    /// <summary>The column the change reached.</summary>
    public string Line { get; internal set; } = string.Empty;

    /// <summary>The promise this change was made under.</summary>
    public string Until { get; internal set; } = string.Empty;

    /// <summary>Empty until the change is undone, then "Undone".</summary>
    public string UndoneText { get; internal set; } = string.Empty;

    /// <summary>
    ///     "Undoing":
    ///     what this change is for. Empty on a normal change.
    /// </summary>
    public string IsUndoText { get; internal set; } = string.Empty;

    /// <summary>The link to the changes, and its other side.</summary>
    public string SeeText { get; internal set; } = string.Empty;

    /// <summary>The button.</summary>
    public string UndoText { get; internal set; } = string.Empty;

    /// <summary>A word in its place when the promise has run out.</summary>
    public string TooLateText { get; internal set; } = string.Empty;

    /// <summary>
    ///     Bulk because the list grows as the operator asks, and paints
    ///     once rather than once per line.
    /// </summary>
    public BatchCollection<BulkEditHistoryChange> Changes { get; } = new();

    /// <summary>The label of the control that shows the next page of changes.</summary>
    public string ShowMoreText { get; internal set; } = string.Empty;

    /// <summary>How many changes are shown, or that all of them are.</summary>
    public string ChangesNote { get; internal set; } = string.Empty;

    /// <summary>The summary itself, for the place that asks it to do something.</summary>
    public BulkEditSummary Summary { get; }

    /// <summary>Whether the button is live. Decided once, with the rest.</summary>
    public bool CanUndo { get; internal set; }

    /// <summary>Whether the promise had run out when the list was drawn.</summary>
    public bool IsTooLate { get; internal set; }

    /// <summary>Whether this change has since been undone.</summary>
    public bool IsUndone => UndoneText.Length > 0;

    /// <summary>Whether this change is itself an undo.</summary>
    public bool IsAnUndo => IsUndoText.Length > 0;

    /// <summary>Whether the list holds the whole change, or only its first page.</summary>
    public bool HasMoreChanges { get; internal set; }

    /// <summary>Whether the line's changes are listed below it.</summary>
    public bool IsOpen
    {
        get => isOpen;
        internal set
        {
            // The event is raised only on a real change, so setting the same value does not
            // repaint the row.
            if (isOpen == value)
            {
                return;
            }

            isOpen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>This row's own words changed, with nothing else to say.</summary>
    internal void Redraw() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>
///     The bulk-edit history dialog's words and its list,
///     answerable without a window open.
///     The latest changes are listed with whether each can still be undone.
///     A change's own lines are loaded when the operator opens it, and
///     <see cref="ChangesPage" /> changes at a time.
///     An undo that meets products changed since, or stock that would go
///     below zero, asks the operator before it is tried again.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed partial class BulkEditHistoryModel : INotifyPropertyChanged
{
    /// <summary>How many changes are listed.</summary>
    private const int Listed = 20;

    /// <summary>
    ///     How many changes a line's detail asks for at once, and how many more
    ///     it loads when "show the next page" is pressed.
    /// </summary>
    internal const int ChangesPage = 200;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly BulkEditGridViewModel grid;
    private readonly BulkEditPageServices services;
    private readonly Func<string, string, string, Task<bool>> ask;

    private bool isOpen;
    private bool isBusy;

    /// <summary>The list shown. The whole list is one notification.</summary>
    public BatchCollection<BulkEditHistoryRow> Rows { get; } = new();

    /// <summary>The words the dialog is drawn with, by name.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The hint for the key that closes the dialog.</summary>
    public string CloseKeyHint { get; internal set; } = string.Empty;

    /// <summary>Fires when a change was undone, so the host can reload what is behind it.</summary>
    public event EventHandler? Undone;

    /// <summary>Notifies any listeners that a property has changed.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the dialog is on screen.</summary>
    public bool IsOpen
    {
        get => isOpen;
        set
        {
            // The event is raised only on a real change, so closing a dialog that is already shut
            // notifies nobody.
            if (isOpen == value)
            {
                return;
            }

            isOpen = value;
            Notify(nameof(IsOpen));
        }
    }

    /// <summary>Whether there is anything to say — the empty note follows this.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Whether an undo is being waited on.</summary>
    public bool IsBusy => isBusy;

    internal BulkEditHistoryModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        BulkEditGridViewModel grid,
        BulkEditPageServices services,
        Func<string, string, string, Task<bool>> ask)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ask);
        this.localiser = localiser;
        this.formatter = formatter;
        this.grid = grid;
        this.services = services;
        this.ask = ask;
        // The words are resolved in the constructor, so Words is filled before the dialog is first
        // drawn.
        Resolve();
    }

    /// <summary>Shows the dialog, with the list as it stands now.</summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        IsOpen = true;
        // ConfigureAwait(true) is used throughout so that work after the await runs back on the UI
        // context. The rows and collections changed after an await are bound to the view.
        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Closes the dialog.</summary>
    public void Close() => IsOpen = false;

    /// <summary>
    ///     Loads the latest changes, newest first, and
    ///     says whether each one can still be taken back.
    /// </summary>
    /// <remarks>
    ///     The list is read when the window opens and again each time a change
    ///     is undone.
    /// </remarks>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The history is read off the UI thread. The rows are then built back on it.
        IReadOnlyList<BulkEditSummary> summaries = await Task.Run(
            () => services.History.Recent(Listed),
            cancellationToken).ConfigureAwait(true);

        // A single instant is taken for every row, so "today", "yesterday" and "tomorrow" agree
        // across the whole list, even if the rows are built across midnight.
        DateTimeOffset now = services.Clock.GetUtcNow();
        Rows.ReplaceAll(summaries.Select(summary => RowOf(summary, now)));
        // IsEmpty is computed from Rows, so it has to be raised by hand after the rows are
        // replaced.
        Notify(nameof(IsEmpty));
    }

    /// <summary>
    ///     Opens or shuts one change's detail.
    ///     Opening loads the first page of the change again.
    /// </summary>
    public async Task ToggleChangesAsync(BulkEditHistoryRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (row.IsOpen)
        {
            row.IsOpen = false;
            row.SeeText = localiser.Text(BulkEditPageStringKeys.HistorySee);
            row.Redraw();
            return;
        }

        // The list is cleared so that reopening a row reloads from the first page instead of
        // appending to what was shown before.
        row.Changes.Clear();
        await LoadChangesAsync(row, cancellationToken).ConfigureAwait(true);

        row.IsOpen = true;
        // SeeText has no notification of its own. Redraw makes the row repaint it, along with the
        // other words.
        row.SeeText = localiser.Text(BulkEditPageStringKeys.HistoryHide);
        row.Redraw();
    }

    /// <summary>
    ///     Shows the next page of a change that was cut short.
    ///     The page already shown stays and the next one is added under it.
    /// </summary>
    public async Task ShowMoreChangesAsync(BulkEditHistoryRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row that is shut, or already fully loaded, asks for nothing.
        if (!row.IsOpen || !row.HasMoreChanges)
        {
            return;
        }

        await LoadChangesAsync(row, cancellationToken).ConfigureAwait(true);
        row.Redraw();
    }

    private async Task LoadChangesAsync(BulkEditHistoryRow row, CancellationToken cancellationToken)
    {
        // The offset is how many changes are already held. Opening a row clears the list first, so
        // it starts at zero, and each later page continues from where the last one ended.
        int offset = row.Changes.Count;
        IReadOnlyList<BulkEditChangeRecord> records = await Task.Run(
            () => services.History.ChangesOf(row.Summary.Uid, offset, ChangesPage),
            cancellationToken).ConfigureAwait(true);

        row.Changes.AppendAll(records.Select(DescribeChange));
        // A full page is taken to mean more may follow. If a change has exactly 200 lines, one
        // more load returns nothing and only then does the note say the end is reached.
        row.HasMoreChanges = records.Count >= ChangesPage;

        // The label holding the "show the rest" control has to be refreshed so
        // it stops saying the whole of a change is shown.
        row.ShowMoreText = localiser.Text(BulkEditPageStringKeys.HistoryShowMore);
        row.ChangesNote = row.HasMoreChanges
            ? localiser.Text(
                BulkEditPageStringKeys.HistoryChangesShown,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(row.Changes.Count),
                })
            : localiser.Text(BulkEditPageStringKeys.HistoryChangesEnd);
    }

    private BulkEditHistoryChange DescribeChange(BulkEditChangeRecord change)
    {
        string line = localiser.Text(
            BulkEditPageStringKeys.HistoryChangeLine,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = change.ProductName,
                ["column"] = grid.ColumnTitleOf(change.Key),
            });

        return new BulkEditHistoryChange(
            line,
            localiser.Text(
                BulkEditPageStringKeys.HistoryChangeValues,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["before"] = ValueText(change.Key, change.Before),
                    ["after"] = ValueText(change.Key, change.After),
                }));
    }

    /// <summary>
    ///     Takes the change back on this word.
    ///     A change of stock that would take a product below zero is put back
    ///     anyway only once the operator has said to — and the question names the
    ///     products, because "3 changes can't be undone" is not an answer to
    ///     "can't be undone because what?".
    /// </summary>
    public async Task UndoAsync(BulkEditHistoryRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A second press while an undo is in flight is ignored rather than queued. This keeps two
        // undos of the same edit from running at once.
        if (isBusy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // Every attempt is sent with a new Guid and with neither permission set. The first try
            // lets the service report what it would refuse, without the operator having agreed to
            // anything yet.
            var firstRequest = new UndoBulkEditRequest(row.Summary.Uid, Guid.NewGuid(), false, false);
            BulkEditCall call = await Task.Run(
                () => services.Undo(firstRequest, cancellationToken),
                cancellationToken).ConfigureAwait(true);

            bool putBack = false;
            // The operator is asked only when every refusal is about a product changed since. A
            // mix of reasons goes straight to the warning from Say.
            if (call.Outcome is { Saved: false } firstOutcome &&
                firstOutcome.Refusals.All(each => each.Reason == BulkEditRefusalReason.Conflict))
            {
                // One product can be refused more than once, so products are counted after
                // Distinct. The count in the question is products, not refusals.
                Guid[] uids = firstOutcome.Refusals
                    .Select(each => each.ProductUid)
                    .Distinct()
                    .ToArray();

                // Only three names are fetched. Naming every product would make the question as
                // long as the list.
                IReadOnlyList<string> names = await Task.Run(
                    () => services.NamesOf(uids.Take(3).ToArray()),
                    cancellationToken).ConfigureAwait(true);

                if (!await ask(
                        localiser.Text(BulkEditPageStringKeys.HistoryQuestionTitle),
                        localiser.Plural(BulkEditPageStringKeys.HistoryChangedSince, uids.Length, new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["count"] = formatter.Count(uids.Length),
                            ["names"] = string.Join(", ", names) + (uids.Length > names.Count ? ", …" : string.Empty),
                        }),
                        localiser.Text(BulkEditPageStringKeys.HistoryPutBackAnyway)).ConfigureAwait(true))
                {
                    // Declining leaves the edit as it was. The finally block still clears the busy
                    // flag.
                    return;
                }

                // The operator chose to put the products changed since back anyway.
                putBack = true;
                // Only the put-back permission is set here. Stock below zero is asked about
                // separately, after this.
                var secondRequest = new UndoBulkEditRequest(row.Summary.Uid, Guid.NewGuid(), true, false);
                call = await Task.Run(
                    () => services.Undo(secondRequest, cancellationToken),
                    cancellationToken).ConfigureAwait(true);
            }

            // The Count check is needed because All is true on an empty list. Without it, a
            // refusal that lists no reasons would be taken for a below-zero one.
            if (call.Outcome is { Saved: false } secondOutcome && secondOutcome.Refusals.Count > 0 &&
                secondOutcome.Refusals.All(each => each.Reason == BulkEditRefusalReason.UndoWouldTakeStockBelowZero))
            {
                if (!await ask(
                        localiser.Text(BulkEditPageStringKeys.HistoryQuestionTitle),
                        await BelowZeroQuestionAsync(secondOutcome.Refusals, cancellationToken).ConfigureAwait(true),
                        localiser.Text(BulkEditPageStringKeys.HistoryUndoAnyway)).ConfigureAwait(true))
                {
                    return;
                }

                // putBack carries the first answer forward. Without it, this request would drop
                // the permission the operator already gave, and the changed-since products would
                // be refused again.
                var anywayRequest = new UndoBulkEditRequest(
                    row.Summary.Uid,
                    Guid.NewGuid(),
                    putBack,
                    true);
                call = await Task.Run(
                    () => services.Undo(anywayRequest, cancellationToken),
                    cancellationToken).ConfigureAwait(true);
            }

            // A refusal or a guard verdict ends the undo here with a warning. The list is not
            // refreshed and Undone does not fire.
            string? reason = Say(call);
            if (reason is not null)
            {
                services.Notifier.Warning(reason);
                return;
            }

            if (call.Outcome is { Saved: true } outcome)
            {
                services.Notifier.Info(localiser.Plural(
                    BulkEditPageStringKeys.HistoryUndoneToast,
                    outcome.ChangeCount,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = formatter.Count(outcome.ChangeCount),
                    }));
                // The list is reloaded before Undone fires, so the host reloads against a dialog
                // that already shows the edit as undone.
                await RefreshAsync(cancellationToken).ConfigureAwait(true);
                Undone?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            // Busy is cleared in finally, so it is cleared on every return, on a declined question
            // and on a thrown exception.
            SetBusy(false);
        }
    }

    /// <summary>
    ///     Asks about the stock that would go below zero: named a few at a time, because naming forty
    ///     would push the button off the dialog and the operator would have nothing to press.
    /// </summary>
    private async Task<string> BelowZeroQuestionAsync(
        IReadOnlyList<BulkEditRefusal> refusals,
        CancellationToken cancellationToken)
    {
        // Five lines at most. Any refusals past the fifth are shown as a single "…" line.
        BulkEditRefusal[] listed = refusals.Take(5).ToArray();
        Guid[] uids = listed.Select(each => each.ProductUid).ToArray();
        IReadOnlyList<string> names = await Task.Run(() => services.NamesOf(uids), cancellationToken)
            .ConfigureAwait(true);

        var lines = new List<string>();
        for (int index = 0; index < listed.Length; index++)
        {
            lines.Add(localiser.Text(
                BulkEditPageStringKeys.HistoryBelowZeroLine,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = index < names.Count ? names[index] : string.Empty,
                    ["now"] = listed[index].Current?.Quantity is Quantity current
                        ? formatter.QuantityPlain(current)
                        : string.Empty,
                    ["after"] = listed[index].After?.Quantity is Quantity after
                        ? formatter.QuantityPlain(after)
                        : string.Empty,
                }));
        }

        if (refusals.Count > listed.Length)
        {
            lines.Add("…");
        }

        // The plural form follows the full refusal count, not the five listed. Eight refusals with
        // five lines still read as eight.
        return localiser.Plural(
            BulkEditPageStringKeys.HistoryBelowZero,
            refusals.Count,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(refusals.Count),
                ["lines"] = string.Join(Environment.NewLine, lines),
            });
    }

    /// <summary>Redraws the dialog's words and every row, for a culture change.</summary>
    public void Refresh()
    {
        Resolve();

        // Rebuilt rather than patched: a row's "who made it" and "until when"
        // are sentences holding a time, and there are at most twenty of them.
        DateTimeOffset now = services.Clock.GetUtcNow();
        // The rows are rebuilt from the summaries already held rather than read again, so a
        // culture change makes no call to the history service.
        BulkEditSummary[] kept = Rows.Select(row => row.Summary).ToArray();
        Rows.ReplaceAll(kept.Select(summary => RowOf(summary, now)));
        // An empty property name tells bindings that every property of the model may have changed,
        // including Words and IsEmpty.
        Notify(string.Empty);
    }

    /// <summary>
    ///     One word for a refusal, or <see langword="null" /> when none is due.
    /// </summary>
    private string? Say(BulkEditCall call)
    {
        // A guard verdict other than Proceed, or a call with no outcome, is reported before any
        // refusal is looked at.
        if (call.Verdict != GuardVerdict.Executed || call.Outcome is null)
        {
            return AdjustmentsPageText.Guard(localiser, call.Verdict);
        }

        if (call.Outcome.Saved)
        {
            return null;
        }

        // Only the first refusal chooses the message. When there are no refusals, the default text
        // is used.
        BulkEditRefusalReason? reason = call.Outcome.Refusals.Count > 0
            ? call.Outcome.Refusals[0].Reason
            : null;

        ResourceKey key;
        switch (reason)
        {
            case BulkEditRefusalReason.TooLateToUndo:
                key = BulkEditPageStringKeys.HistoryTooLateToast;
                break;

            case BulkEditRefusalReason.AlreadyUndone:
                key = BulkEditPageStringKeys.HistoryAlreadyUndone;
                break;

            case BulkEditRefusalReason.ApprovalNeeded:
                key = BulkEditPageStringKeys.HistoryNeedsManager;
                break;

            case BulkEditRefusalReason.NotPermitted:
                key = BulkEditPageStringKeys.HistoryNotAllowed;
                break;

            case BulkEditRefusalReason.StockWouldGoNegative:
                key = BulkEditPageStringKeys.HistoryStockWouldGoNegative;
                break;

            default:
                key = BulkEditPageStringKeys.HistoryUndoFailed;
                break;
        }

        // Every message is given the hours value, whether or not its text uses it.
        return localiser.Text(
            key,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["hours"] = HoursText(),
            });
    }

    /// <summary>
    /// The cast truncates. An undo window of 47.9 hours is shown as 47.
    /// </summary>
    private string HoursText() =>
        formatter.Count((long)BulkEditPolicy.UndoWindow.TotalHours);

    /// <summary>
    ///     A change as a person reads it — "Pack of 12", "R 50.00",
    ///     "Inclusive" — and not the decimal that is written to a file.
    /// </summary>
    private string ValueText(BulkEditColumnKey key, BulkEditValue value)
    {
        // When the grid has no text for a value, or returns an empty string, the bare value is
        // shown instead.
        string? displayed = grid.ValueText(Guid.Empty, key, value);
        return displayed is { Length: > 0 }
            ? displayed
            : Plain(value);
    }

    /// <summary>
    ///     The bare words a value holds, with no unit on it.
    /// </summary>
    private string Plain(BulkEditValue value) =>
        value.Money is Money money ? formatter.AmountPlain(money)
        : value.Quantity is { IsSpecified: true } quantity ? formatter.QuantityPlain(quantity)
        : value.Text ?? value.Code ?? value.Flag?.ToString() ?? string.Empty;

    /// <summary>
    ///     One change's row, its words decided against a single instant: a change past its
    ///     promise or already undone offers no Undo.
    /// </summary>
    private BulkEditHistoryRow RowOf(BulkEditSummary summary, DateTimeOffset now)
    {
        bool tooLate = summary.UndoUntil <= now;
        bool undone = summary.UndoneAt is not null;
        var row = new BulkEditHistoryRow(summary)
        {
            Heading = localiser.Text(
                BulkEditPageStringKeys.HistoryCounts,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["changes"] = formatter.Count(summary.ChangeCount),
                    ["products"] = formatter.Count(summary.ProductCount),
                }),
            When = WhenText(summary.MadeAt, now),
            Line = LineOf(summary),
            Until = localiser.Text(
                BulkEditPageStringKeys.HistoryUntil,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["until"] = UntilText(summary.UndoUntil, now) }),
            UndoneText = undone
                ? localiser.Text(
                    BulkEditPageStringKeys.HistoryUndone,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["who"] = summary.UndoneBy ?? string.Empty,
                        ["when"] = WhenText(summary.UndoneAt!.Value, now),
                    })
                : string.Empty,
            IsUndoText = summary.Undoes is not null ? localiser.Text(BulkEditPageStringKeys.HistoryIsUndo) : string.Empty,
            SeeText = localiser.Text(BulkEditPageStringKeys.HistorySee),
            UndoText = localiser.Text(BulkEditPageStringKeys.HistoryUndo),
            TooLateText = tooLate && !undone ? localiser.Text(BulkEditPageStringKeys.HistoryTooLate) : string.Empty,
            IsTooLate = tooLate,
            CanUndo = !tooLate && !undone,
        };
        return row;
    }

    private string LineOf(BulkEditSummary summary)
    {
        string whoWhere = localiser.Text(
            BulkEditPageStringKeys.HistoryWho,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["who"] = summary.MadeBy,
                ["source"] = summary.SourceSummary,
            });

        // The adjustment part is added only when there are adjustment numbers, so no bare
        // separator is shown.
        return summary.AdjustmentNumbers.Count == 0
            ? whoWhere
            : whoWhere + " · " + localiser.Text(
                BulkEditPageStringKeys.HistoryAdjustments,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["numbers"] = string.Join(", ", summary.AdjustmentNumbers),
                });
    }

    private string WhenText(DateTimeOffset at, DateTimeOffset now)
    {
        string time = formatter.TimeOf(at);
        // Days are compared as formatted dates, so "today" follows the formatter's own calendar
        // and time zone.
        if (formatter.DateOf(at) == formatter.DateOf(now))
        {
            return localiser.Text(
                BulkEditPageStringKeys.HistoryToday,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        }

        if (formatter.DateOf(at) == formatter.DateOf(now.AddDays(-1)))
        {
            return localiser.Text(
                BulkEditPageStringKeys.HistoryYesterday,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        }

        // An edit older than yesterday shows its date with no time.
        return formatter.DateOf(at);
    }

    private string UntilText(DateTimeOffset until, DateTimeOffset now)
    {
        string time = formatter.TimeOf(until);
        if (formatter.DateOf(until) == formatter.DateOf(now))
        {
            return localiser.Text(
                BulkEditPageStringKeys.ReviewPromiseToday,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        }

        // The deadline is described as today, tomorrow, or a full date and time. A past deadline
        // falls to the full form.
        if (formatter.DateOf(until) == formatter.DateOf(now.AddDays(1)))
        {
            return localiser.Text(
                BulkEditPageStringKeys.ReviewPromiseTomorrow,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        }

        return formatter.DateAndTime(until);
    }

    private void Resolve()
    {
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = localiser.Text(BulkEditPageStringKeys.HistoryTitle),
            ["close"] = localiser.Text(BulkEditPageStringKeys.HistoryClose),
            ["lead"] = localiser.Text(
                BulkEditPageStringKeys.HistoryLead,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["hours"] = HoursText(),
                }),
            ["empty"] = localiser.Text(BulkEditPageStringKeys.HistoryEmpty),
            ["undo"] = localiser.Text(BulkEditPageStringKeys.HistoryUndo),
        };
    }

    private void SetBusy(bool busy)
    {
        isBusy = busy;
        Notify(nameof(IsBusy));
    }

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
