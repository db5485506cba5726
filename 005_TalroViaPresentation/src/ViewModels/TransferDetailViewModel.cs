/*
 * Shows one money transfer document in a detail window and lets a permitted user void it.
 * OpenAsync stores the record and publishes it at once, then reads both accounts' statements for
 * that day off the UI thread. It drops that result if another open or a close happened first.
 * Resolve rebuilds every shown string, fact and statement row from the current record and loaded
 * lines, and the other methods change those fields and then call Refresh. Voiding runs BeginVoid,
 * then a reason choice, then ConfirmVoidAsync, which posts through the guarded void service and
 * either stores a refusal or raises Voided.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The reactive state of the transfer detail window.
/// It is built read-only from the ledger row and from the two accounts' statements for the
/// transfer's day: the transfer line, the deposit and, where a fee was charged, the fee line.
/// Its one act is Void, offered only to a permitted user on the terminal that posted the
/// document.</summary>
public sealed class TransferDetailViewModel : LocalisedViewModel
{
    /// <summary>
    /// Supplies every collaborator used here: localiser, formatter, permissions, terminal standing,
    /// actors, the statement reader and the void command.
    /// </summary>
    private readonly MoneyTransfersServices services;

    /// <summary>
    /// The document on show, or null while the window is closed; Resolve and CanVoid both read it.
    /// </summary>
    private TransferRecord? record;
    /// <summary>
    /// True while the void confirmation is showing; BeginVoid sets it, and KeepTransfer, a posted
    /// void, a new open and Close clear it.
    /// </summary>
    private bool isVoidOpen;
    /// <summary>
    /// True only while a void is posting; it blocks confirming again and blocks KeepTransfer until
    /// the service answers.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// Counts opens and closes so a statement read that finishes late can tell it is stale.
    /// Example: opening A takes it to 1 and opening B takes it to 2. A's read then returns holding
    /// 1, sees 2 and is dropped.
    /// </summary>
    private int generation;
    /// <summary>
    /// True when the last statement read failed, which is not the same as an empty line list.
    /// </summary>
    private bool entriesUnavailable;
    /// <summary>
    /// The worded reason the last void was refused; empty when there is none.
    /// </summary>
    private string refusal = string.Empty;
    /// <summary>
    /// The key of the chosen void reason; clearing it leaves no reason selected.
    /// </summary>
    private string voidReasonKey = string.Empty;
    /// <summary>
    /// The composed statement rows from the last read. Resolve copies them into the observable
    /// Entries collection.
    /// </summary>
    private IReadOnlyList<TransferEntryRowViewModel> entries = [];

    public TransferDetailViewModel(MoneyTransfersServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // Runs once with no record, so the labels, key text and table chrome exist before any
        // document opens and the document fields start blank.
        Resolve();
    }

    /// <summary>Raised when the window closes.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when a void posts, carrying the reversal's document number.</summary>
    public event EventHandler<string>? Voided;

    /// <summary>
    /// Maps each label key in MoneyTransferStringKeys.Labels to its localised text; it is rebuilt
    /// on every Resolve.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The shown document's number.</summary>
    public string Number { get; private set; } = string.Empty;

    public string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Danger for a reversal or a voided document, Positive otherwise.
    /// </summary>
    public StatusTone StatusTone { get; private set; } = StatusTone.Positive;

    /// <summary>Who made it and when, in words.</summary>
    public string Aside { get; private set; } = string.Empty;

    public string FooterText { get; private set; } = string.Empty;

    public string FooterNote { get; private set; } = string.Empty;

    public IReadOnlyList<IdentityCell> Facts { get; private set; } = [];

    public ObservableCollection<TransferEntryRowViewModel> Entries { get; } = [];

    public string EntriesSummary { get; private set; } = string.Empty;

    public string ProfitNote { get; private set; } = string.Empty;

    public string VoidTitle { get; private set; } = string.Empty;

    public string VoidQuestion { get; private set; } = string.Empty;

    public string VoidConsequence { get; private set; } = string.Empty;

    public string VoidKeep { get; private set; } = string.Empty;

    public string VoidKeepLine { get; private set; } = string.Empty;

    public string VoidHint { get; private set; } = string.Empty;

    public IReadOnlyList<ReasonChoice> VoidReasons { get; private set; } = [];

    /// <summary>Whether the window is open at all.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The document shown — empty while the window shows nothing.</summary>
    public Guid TransferUid => record?.Uid ?? Guid.Empty;

    /// <summary>
    /// Localised and formatted table text built by TableChromeText.From on every Resolve.
    /// </summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>Whether any statement lines are shown.</summary>
    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Lets the view tell a failed read apart from a document whose statements hold no matching
    /// lines.
    /// </summary>
    public bool EntriesUnavailable => entriesUnavailable;

    /// <summary>Void needs the shown document to stand, the user to hold
    /// <see cref="Permissions.FinanceTransfer"/>, and this terminal to be the one that posted
    /// the document.</summary>
    public bool CanVoid
    {
        get
        {
            // Copies the field once so every check below tests the same record.
            TransferRecord? shown = record;
            // A reversal cannot itself be voided, and a document already voided cannot be voided
            // again; the permission and terminal checks are read fresh on each call.
            return shown != null
                && !shown.IsReversal
                && !shown.IsVoided
                && services.Permissions.Has(Permissions.FinanceTransfer)
                && services.Standing.ThisTerminalOriginates;
        }
    }

    public bool IsVoidOpen => isVoidOpen;

    public ReasonChoice? SelectedVoidReason
    {
        // Finds the reason whose key matches the stored key, so the selection follows VoidReasons
        // after Resolve rebuilds the list.
        get => VoidReasons.FirstOrDefault(reason => reason.Key == voidReasonKey);
        set
        {
            // A null value is ignored, so the binding cannot clear the selection; the clearing
            // happens by resetting voidReasonKey in BeginVoid, KeepTransfer and a posted void.
            if (value == null || value.Key == voidReasonKey)
            {
                return;
            }
            voidReasonKey = value.Key;
            Notify(nameof(SelectedVoidReason));
            // Confirmation availability and the missing-reason hint both depend on the selection,
            // so they are raised together.
            Notify(nameof(CanConfirmVoid));
            Notify(nameof(VoidNeedsReason));
        }
    }

    /// <summary>
    /// Needs the dialog open, no post in flight and a reason chosen.
    /// </summary>
    public bool CanConfirmVoid => isVoidOpen && !isBusy && SelectedVoidReason != null;

    /// <summary>
    /// Returns the reason-required text whenever confirming is unavailable. That includes while
    /// posting or while the dialog is shut, not only when no reason is chosen.
    /// </summary>
    public string VoidNeedsReason => CanConfirmVoid
        ? string.Empty
        : services.Localiser.Text(MoneyTransferStringKeys.RefusedReasonRequired);

    public Task<bool> ConfirmSelectedVoidAsync(CancellationToken cancellationToken = default)
    {
        ReasonChoice? reason = SelectedVoidReason;
        // With no reason chosen it answers false without calling the void service.
        return reason == null
            ? Task.FromResult(false)
            : ConfirmVoidAsync(reason, cancellationToken);
    }

    /// <summary>Why the last void was refused.</summary>
    public string Refusal => refusal;

    /// <summary>
    /// Notified explicitly on a refusal, because the other paths rely on Refresh.
    /// </summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Shows one document and reads its statement lines.</summary>
    public async Task OpenAsync(TransferRecord shown, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        // Claims a new generation before awaiting; any older read still running will then discard
        // its result.
        int mine = ++generation;
        record = shown;
        isVoidOpen = false;
        refusal = string.Empty;
        IsOpen = true;
        // Clears the previous document's rows so the first Refresh shows the new header without
        // stale statement lines.
        entries = [];
        entriesUnavailable = false;
        Refresh();

        IReadOnlyList<TransferEntryRowViewModel>? read =
            await ReadEntriesAsync(shown, cancellationToken).ConfigureAwait(true);
        // A later open or a close moved the generation on, so this result belongs to a document no
        // longer shown.
        if (mine != generation)
        {
            return;
        }
        entries = read ?? [];
        // A null read means a statement could not be read: it is shown as unavailable, with no
        // rows.
        entriesUnavailable = read == null;
        Refresh();
    }

    public void Close()
    {
        // Already closed: it returns early, so Closed is raised once per open window.
        if (!IsOpen)
        {
            return;
        }
        // Invalidates any statement read still in flight for the document being closed.
        ++generation;
        IsOpen = false;
        isVoidOpen = false;
        record = null;
        Refresh();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void BeginVoid()
    {
        // Ignored when voiding is not allowed or the dialog is already open, so a second call
        // keeps the chosen reason.
        if (!CanVoid || isVoidOpen)
        {
            return;
        }
        // Starts each void dialog with no earlier refusal and no reason chosen.
        refusal = string.Empty;
        voidReasonKey = string.Empty;
        isVoidOpen = true;
        Refresh();
    }

    public void KeepTransfer()
    {
        // Refused while a void posts, so the dialog cannot close under a running request.
        if (!isVoidOpen || isBusy)
        {
            return;
        }
        isVoidOpen = false;
        refusal = string.Empty;
        voidReasonKey = string.Empty;
        Refresh();
    }

    /// <summary>Confirms the void. True on a posted reversal; false on a refusal or when
    /// nothing can be confirmed.</summary>
    public async Task<bool> ConfirmVoidAsync(
        ReasonChoice reason,
        CancellationToken cancellationToken = default)
    {
        TransferRecord? shown = record;
        // CanConfirmVoid covers the open, busy and chosen-reason checks. The record check guards a
        // window closed since the dialog opened.
        if (!CanConfirmVoid || shown == null)
        {
            return false;
        }

        // Marks the post as running before the await, so a second confirm or a KeepTransfer
        // arriving meanwhile is refused.
        isBusy = true;
        Notify(nameof(CanConfirmVoid));
        Notify(nameof(VoidNeedsReason));
        GuardedOutcome<TransferOutcome> outcome;
        try
        {
            // A fresh actor is taken for each void.
            UserActor actor = services.Actors.BeginActionAs();
            // The void is posted on a pool thread and awaited back on the caller's context. It is
            // given the reason's worded title, not its key.
            outcome = await Task.Run(
                () => services.Void.InvokeAsync(
                    actor,
                    new VoidTransfer(shown.Uid, reason.Title),
                    cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // Runs on success, failure or cancellation, so the confirm button never stays
            // disabled; an exception still propagates to the caller.
            isBusy = false;
            Notify(nameof(CanConfirmVoid));
            Notify(nameof(VoidNeedsReason));
        }

        // A guard refusal is worded from the guard's verdict, a refused void from the service's.
        string? refused = outcome.Verdict != GuardVerdict.Executed
            ? outcome.Verdict == GuardVerdict.PermissionDenied
                ? services.Localiser.Text(MoneyTransferStringKeys.RefusedNotVoid)
                : TransferRefusals.For(outcome.Verdict, services.Localiser)
            : outcome.Result is { } done ? TransferRefusals.For(done.Verdict, services.Localiser) : null;
        // A null wording is taken as success; anything else leaves the dialog open with the
        // refusal shown.
        if (refused is not null)
        {
            refusal = refused;
            Notify(nameof(HasRefusal));
            Refresh();
            return false;
        }

        // On success the dialog shuts and its reason is cleared before Voided reports the
        // reversal's document number.
        refusal = string.Empty;
        voidReasonKey = string.Empty;
        isVoidOpen = false;
        Refresh();
        Voided?.Invoke(this, outcome.Result!.DocumentNumber);
        return true;
    }

    protected override void Resolve()
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        Words = MoneyTransferStringKeys.Labels.ToDictionary(
            pair => pair.Key,
            pair => localiser.Text(pair.Value));
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        TableChrome = TableChromeText.From(localiser, formatter);

        // The observable collection is refilled from the entries snapshot on every Resolve,
        // keeping one source of rows.
        Entries.Clear();
        foreach (TransferEntryRowViewModel entry in entries)
        {
            Entries.Add(entry);
        }
        // Builds no summary text for zero rows; otherwise the plural form is chosen by count.
        // Example: 3 rows give the ChangedCount wording with a formatted "3".
        EntriesSummary = Entries.Count == 0
            ? string.Empty
            : localiser.Plural(
                MoneyTransferStringKeys.ChangedCount,
                Entries.Count,
                new Dictionary<string, string> { ["count"] = formatter.Count(Entries.Count) });

        // Every document field is blanked first, so a closed window shows nothing. The keep and
        // hint texts below are set even without a record.
        Facts = [];
        Number = string.Empty;
        Status = string.Empty;
        Aside = string.Empty;
        FooterText = string.Empty;
        FooterNote = string.Empty;
        ProfitNote = string.Empty;
        VoidTitle = string.Empty;
        VoidQuestion = string.Empty;
        VoidConsequence = string.Empty;
        VoidReasons = [];
        VoidKeep = localiser.Text(MoneyTransferStringKeys.VoidKeep);
        VoidKeepLine = localiser.Text(MoneyTransferStringKeys.VoidKeepLine);
        VoidHint = localiser.Text(PurchasesStringKeys.ReasonHint);

        TransferRecord? shown = record;
        if (shown == null)
        {
            return;
        }
        // The date and time are formatted once and shared by the aside, the footer and the facts.
        string when = formatter.DateAndTime(shown.OccurredAt);
        Number = shown.DocumentNumber;
        (Status, StatusTone) = shown switch
        {
            { IsReversal: true } => (localiser.Text(MoneyTransferStringKeys.DetailStatusVoid), StatusTone.Danger),
            { IsVoided: true } => (localiser.Text(MoneyTransferStringKeys.DetailStatusVoided), StatusTone.Danger),
            _ => (localiser.Text(MoneyTransferStringKeys.DetailStatusPosted), StatusTone.Positive)
        };
        Aside = localiser.Text(
            MoneyTransferStringKeys.DetailAside,
            new Dictionary<string, string> { ["name"] = shown.ActorName, ["when"] = when });
        FooterText = PostedFooter.Compose(
            localiser, PostedFooterKind.Posted, shown.ActorName, when);
        Facts = FactsOf(shown, when);
        // The fee-free wording applies when the fee is zero; otherwise the formatted fee goes into
        // the note.
        ProfitNote = shown.Fee.IsZero
            ? localiser.Text(MoneyTransferStringKeys.ProfitNote)
            : localiser.Text(
                MoneyTransferStringKeys.ProfitNoteFee,
                new Dictionary<string, string> { ["fee"] = formatter.Amount(shown.Fee) });
        // Names the document this one reverses, the document that voided it, or neither.
        FooterNote = shown switch
        {
            { IsReversal: true } => localiser.Text(
                MoneyTransferStringKeys.FooterVoid,
                new Dictionary<string, string> { ["number"] = shown.ReversesNumber }),
            { IsVoided: true } => localiser.Text(
                MoneyTransferStringKeys.FooterVoided,
                new Dictionary<string, string> { ["number"] = shown.VoidedByNumber }),
            _ => localiser.Text(MoneyTransferStringKeys.FooterPosted)
        };

        // One placeholder set serves the void title, question and consequence texts.
        Dictionary<string, string> named = new()
        {
            ["amount"] = formatter.Amount(shown.Amount),
            ["fee"] = formatter.Amount(shown.Fee),
            ["from"] = shown.FromAccountName,
            ["to"] = shown.ToAccountName,
            ["number"] = shown.DocumentNumber
        };
        VoidTitle = localiser.Text(MoneyTransferStringKeys.VoidTitle, named);
        // A transfer that charged a fee gets a question worded to include the fee.
        VoidQuestion = localiser.Text(
            shown.Fee.IsZero
                ? MoneyTransferStringKeys.VoidQuestion
                : MoneyTransferStringKeys.VoidQuestionFee,
            named);
        VoidConsequence = localiser.Text(MoneyTransferStringKeys.VoidConsequence, named);
        // The three keys are fixed; only the titles are localised, so a selection made by key
        // survives a language change.
        VoidReasons =
        [
            new ReasonChoice("wrong_amount", localiser.Text(MoneyTransferStringKeys.VoidReasonWrongAmount), ""),
            new ReasonChoice("wrong_account", localiser.Text(MoneyTransferStringKeys.VoidReasonWrongAccount), ""),
            new ReasonChoice("entered_twice", localiser.Text(MoneyTransferStringKeys.VoidReasonEnteredTwice), "")
        ];
    }

    /// <summary>
    /// Facts come in a fixed order: from, to, amount, optional fee, note or settlement day, reason,
    /// when, by, then the reversal links. Example: a posted transfer with a fee and a note yields
    /// seven cells.
    /// </summary>
    private List<IdentityCell> FactsOf(TransferRecord shown, string when)
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        List<IdentityCell> facts =
        [
            new(localiser.Text(MoneyTransferStringKeys.FactFrom), shown.FromAccountName, false),
            new(localiser.Text(MoneyTransferStringKeys.FactTo), shown.ToAccountName, false),
            new(
                localiser.Text(MoneyTransferStringKeys.FactAmount),
                formatter.Amount(shown.Amount),
                true)
        ];
        // The fee fact names the source account, the account that pays the fee.
        if (!shown.Fee.IsZero)
        {
            facts.Add(new IdentityCell(
                localiser.Text(MoneyTransferStringKeys.FactFee),
                localiser.Text(
                    MoneyTransferStringKeys.FactFeeValue,
                    new Dictionary<string, string>
                    {
                        ["amount"] = formatter.Amount(shown.Fee),
                        ["account"] = shown.FromAccountName
                    }),
                false));
        }
        // Reversals never show a note or a settlement day; a non-empty note takes priority over
        // the day.
        if (!shown.IsReversal && shown.Note.Length > 0)
        {
            facts.Add(new IdentityCell(localiser.Text(MoneyTransferStringKeys.FactNote), shown.Note, false));
        }
        // Without a note, a card settlement names its day in the note's place.
        else if (!shown.IsReversal
            && shown.CardSettlementDay is DateOnly cardSettlementDay)
        {
            facts.Add(new IdentityCell(
                localiser.Text(MoneyTransferStringKeys.FactNote),
                localiser.Text(
                    MoneyCardSettlementStringKeys.RowTitle,
                    new Dictionary<string, string>
                    {
                        ["day"] = formatter.BusinessDate(cardSettlementDay)
                    }),
                false));
        }
        // Only a reversal shows its void reason, and only when one was recorded.
        if (shown.IsReversal && shown.VoidReason.Length > 0)
        {
            facts.Add(new IdentityCell(localiser.Text(MoneyTransferStringKeys.FactReason), shown.VoidReason, false));
        }
        facts.Add(new IdentityCell(localiser.Text(MoneyTransferStringKeys.FactWhen), when, false));
        facts.Add(new IdentityCell(localiser.Text(MoneyTransferStringKeys.FactBy), shown.ActorName, false));
        // A reversal links to the number it reverses, and a voided document links to the number
        // that voided it.
        if (shown.IsReversal)
        {
            facts.Add(new IdentityCell(
                localiser.Text(MoneyTransferStringKeys.FactVoids), shown.ReversesNumber, true));
        }
        if (shown.IsVoided)
        {
            facts.Add(new IdentityCell(
                localiser.Text(MoneyTransferStringKeys.FactVoidedBy), shown.VoidedByNumber, true));
        }
        return facts;
    }

    /// <summary>Both accounts' statements for the document's own day, filtered to the transfer
    /// lines carrying this document's number. Null when either statement could not be read;
    /// otherwise one composed line each: the withdrawal and the fee on the source account's
    /// statement, the deposit on the other one.</summary>
    private async Task<IReadOnlyList<TransferEntryRowViewModel>?> ReadEntriesAsync(
        TransferRecord shown,
        CancellationToken cancellationToken)
    {
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            // A one-day range on the document's business day; lines booked on other days are not
            // searched.
            DateRange day = new(shown.BusinessDay, shown.BusinessDay);
            // The two statements are read one after the other with the same actor; either failing
            // makes the whole read null.
            IReadOnlyList<AccountMovement>? from = await StatementOfAsync(
                actor, shown.FromAccountUid, day, cancellationToken).ConfigureAwait(true);
            IReadOnlyList<AccountMovement>? to = await StatementOfAsync(
                actor, shown.ToAccountUid, day, cancellationToken).ConfigureAwait(true);
            if (from == null || to == null)
            {
                return null;
            }
            // Keeps only transfer-sourced lines carrying this document's number, so other
            // movements that day are ignored.
            AccountMovement[] fromLines = from.Where(
                line => line.DocumentNumber == shown.DocumentNumber
                    && line.Source == AccountMovementSource.Transfer).ToArray();
            AccountMovement[] toLines = to.Where(
                line => line.DocumentNumber == shown.DocumentNumber
                    && line.Source == AccountMovementSource.Transfer).ToArray();
            // Lines are matched by size, not direction. Example: amount 100 and fee 2 give source
            // lines of 100 out and 2 out; the 100 line is the withdrawal and the 2 line is the
            // fee.
            AccountMovement? withdrawal = fromLines.FirstOrDefault(
                line => Moved(line) == shown.Amount);
            AccountMovement? fee = shown.Fee.IsZero
                ? null
                : fromLines.FirstOrDefault(line => Moved(line) == shown.Fee);
            AccountMovement? deposit = toLines.FirstOrDefault(
                line => Moved(line) == shown.Amount);
            ILocaliser localiser = services.Localiser;
            // At most three rows, added as withdrawal, deposit, fee; a line not found is simply
            // left out.
            List<TransferEntryRowViewModel> lines = new(capacity: 3);
            if (withdrawal is AccountMovement money)
            {
                lines.Add(EntryOf(
                    shown.FromAccountName,
                    localiser.Text(shown.IsReversal ? MoneyTransferStringKeys.EntryIn : MoneyTransferStringKeys.EntryOut),
                    money));
            }
            if (deposit is AccountMovement credit)
            {
                lines.Add(EntryOf(
                    shown.ToAccountName,
                    localiser.Text(shown.IsReversal ? MoneyTransferStringKeys.EntryOut : MoneyTransferStringKeys.EntryIn),
                    credit));
            }
            if (fee is AccountMovement charge)
            {
                lines.Add(EntryOf(
                    shown.FromAccountName,
                    localiser.Text(shown.IsReversal ? MoneyTransferStringKeys.EntryFeeBack : MoneyTransferStringKeys.EntryFee),
                    charge));
            }
            return lines;
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>One account's statement for the day, read off the UI thread; null unless the
    /// guarded read passed.</summary>
    private async Task<IReadOnlyList<AccountMovement>?> StatementOfAsync(
        UserActor actor,
        Guid account,
        DateRange day,
        CancellationToken cancellationToken)
    {
        // The guarded read runs on a pool thread and resumes on the caller's context.
        GuardedOutcome<IReadOnlyList<AccountMovement>> outcome = await Task.Run(
            () => services.Statements.InvokeAsync(
                actor, new AccountStatementRequest(account, day), cancellationToken),
            cancellationToken).ConfigureAwait(true);
        // Any verdict other than Executed yields null, whatever result came back.
        return outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
    }

    /// <summary>
    /// Returns the non-zero side of a line, so withdrawals and deposits compare with the positive
    /// document amount.
    /// </summary>
    private static TalroVia.Core.Monetary.Money Moved(AccountMovement line) =>
        line.MoneyIn.IsZero ? line.MoneyOut : line.MoneyIn;

    /// <summary>One composed line: the balance before, the change as a rise or a fall, and the
    /// balance after, under the account's name and the line's caption.</summary>
    private TransferEntryRowViewModel EntryOf(
        string account,
        string caption,
        AccountMovement line)
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        // Signed change: money in counts positive and money out negative.
        TalroVia.Core.Monetary.Money change = line.MoneyIn - line.MoneyOut;
        // The prior balance is worked back from the balance after. Example: 400 after a 100
        // withdrawal gives change -100 and prior 500; 700 after a 100 deposit gives prior 600.
        TalroVia.Core.Monetary.Money prior = line.BalanceAfter - change;
        // True when the balance fell; it picks the falling wording and is passed to the row.
        bool credit = change.IsNegative;
        string money = localiser.Text(
            credit ? MoneyTransferStringKeys.ChangeDown : MoneyTransferStringKeys.ChangeUp,
            new Dictionary<string, string> { ["amount"] = formatter.AmountPlain(credit ? -change : change) });
        return new TransferEntryRowViewModel(
            account, caption, formatter.AmountPlain(prior), money,
            formatter.AmountPlain(line.BalanceAfter), credit);
    }
}
