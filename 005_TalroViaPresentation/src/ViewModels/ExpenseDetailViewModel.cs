using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One expense, read whole: what it was, what the money became, and the void
/// that puts the money back in the account it came out of.
/// </summary>
[EditionFeature(Feature.Expenses)]
public sealed partial class ExpenseDetailViewModel : LocalisedViewModel
{
    private readonly ExpensesServices services;

    private ExpenseDetailView? shown;
    private bool isOpen;
    private bool isVoidOpen;
    private bool isBusy;
    private string voidRefusal = string.Empty;
    private string voidReasonKey = string.Empty;

    /// <summary>The page's words.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The key that steps out, shown beside its glyph.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The number beside the title.</summary>
    public string Number { get; private set; } = string.Empty;

    /// <summary>The status beside the number.</summary>
    public string Status { get; private set; } = string.Empty;

    /// <summary>The tone the status speaks in.</summary>
    public StatusTone StatusTone { get; private set; } = StatusTone.Positive;

    /// <summary>Who entered it and when, in the head's own quiet line.</summary>
    public string Aside { get; private set; } = string.Empty;

    /// <summary>The reading-only facts.</summary>
    public IReadOnlyList<IdentityCell> Facts { get; private set; } = Array.Empty<IdentityCell>();

    /// <summary>What the money became — taken out, put back, and now.</summary>
    public IReadOnlyList<IdentityCell> Did { get; private set; } = Array.Empty<IdentityCell>();

    /// <summary>Who entered it and when, on the foot above the keys.</summary>
    public string FooterText { get; private set; } = string.Empty;

    /// <summary>The note the foot carries besides the key.</summary>
    public string FooterNote { get; private set; } = string.Empty;

    /// <summary>True when the shown expense may be voided.</summary>
    public bool CanVoid => shown?.Expense is { IsVoided: false } && services.Permissions.Has(Permissions.ExpenseVoid);

    /// <summary>True while the confirmation stands in the page.</summary>
    public bool IsVoidOpen => isVoidOpen;

    public ReasonChoice? SelectedVoidReason
    {
        // The choice is kept as a key, not as the object, so it survives Resolve rebuilding
        // VoidReasons with fresh labels. It reads as null while no expense is shown (the list is
        // empty) or before any reason is picked.
        get => VoidReasons.FirstOrDefault(reason => reason.Key == voidReasonKey);
        set
        {
            // A null value is ignored, so a list that briefly empties cannot wipe the pick.
            // Choosing the same key again raises no notifications.
            if (value is null || value.Key == voidReasonKey) return;
            voidReasonKey = value.Key;
            Notify(nameof(SelectedVoidReason));
            Notify(nameof(CanConfirmVoid));
            Notify(nameof(VoidNeedsReason));
        }
    }

    public bool CanConfirmVoid => isVoidOpen && !isBusy && SelectedVoidReason is not null;

    /// <summary>
    /// The prompt shows whenever confirming is not possible, including while busy, not only when no
    /// reason is chosen.
    /// </summary>
    public string VoidNeedsReason => CanConfirmVoid ? string.Empty : services.Localiser.Text(ExpensesStringKeys.VoidRefuseReason);

    public Task<bool> ConfirmSelectedVoidAsync(CancellationToken cancellationToken = default) =>
        SelectedVoidReason is { } reason ? ConfirmVoidAsync(reason, cancellationToken) : Task.FromResult(false);

    /// <summary>The fixed words a void arrives with — the cashier does not type one.</summary>
    public IReadOnlyList<ReasonChoice> VoidReasons { get; private set; } = Array.Empty<ReasonChoice>();

    /// <summary>The void question, spoken for the named expense.</summary>
    public string VoidTitle { get; private set; } = string.Empty;

    /// <summary>The question the confirmation asks.</summary>
    public string VoidQuestion { get; private set; } = string.Empty;

    /// <summary>The one consequence a void has — it puts the money back.</summary>
    public string VoidConsequence { get; private set; } = string.Empty;

    /// <summary>The key that keeps it, shown beside its glyph.</summary>
    public string VoidKeep { get; private set; } = string.Empty;

    /// <summary>What the keep key does.</summary>
    public string VoidKeepLine { get; private set; } = string.Empty;

    /// <summary>What the confirm key does, or the reason it waits.</summary>
    public string VoidHint { get; private set; } = string.Empty;

    /// <summary>What a refused void had to say.</summary>
    public string VoidRefusal => voidRefusal;

    /// <summary>True when a refused void has something to say.</summary>
    public bool HasVoidRefusal => voidRefusal.Length > 0;

    public ExpenseDetailViewModel(ExpensesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        this.services = services;
        // Resolve runs once here with nothing shown, so the words and fixed texts are ready before
        // the first open.
        Resolve();
    }

    /// <summary>Raised once a void lands, so the book behind can take the account's new balance.</summary>
    public event EventHandler<ExpenseVoided>? Voided;

    /// <summary>True while the child stands over its page.</summary>
    public bool IsOpen
    {
        get => isOpen;
        private set
        {
            if (isOpen == value) return;
            isOpen = value;
            Notify(nameof(IsOpen));
        }
    }

    /// <summary>What went wrong when the open could not be done.</summary>
    public string Refusal => refusal;

    private string refusal = string.Empty;

    /// <summary>True when there is a refusal to show.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Shows one expense by its stable identity.</summary>
    public async Task<bool> OpenAsync(Guid expenseUid, CancellationToken cancellationToken = default)
    {
        UserActor actor;
        try
        {
            // The acting user is fixed before the work leaves this thread, and the same actor is
            // passed to the lookup.
            actor = services.Actors.BeginActionAs();
            // The lookup runs off the calling thread. ConfigureAwait(true) resumes on the captured
            // context, so the state below is set back there.
            GuardedOutcome<ExpenseDetailView?> outcome = await Task.Run(
                () => services.One.InvokeAsync(actor, expenseUid, cancellationToken),
                cancellationToken).ConfigureAwait(true);

            // A refused verdict or an empty result returns false before anything is touched, so
            // whatever page was showing stays as it was.
            if (outcome.Verdict is not GuardVerdict.Executed || outcome.Result?.Expense is null) return false;

            shown = outcome.Result;
            refusal = string.Empty;
            voidRefusal = string.Empty;
            // A fresh open always starts with the confirmation shut and no refusal from an earlier
            // expense.
            isVoidOpen = false;
            IsOpen = true;
            Refresh();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }

    /// <summary>Steps back to the book, keeping the place.</summary>
    public void Close()
    {
        // Closing is refused while busy, so the expense stays shown under a void that is still in
        // flight.
        if (!isOpen || isBusy) return;

        // The confirmation is dropped along with the expense, so the next open does not start
        // inside it.
        isVoidOpen = false;
        shown = null;
        IsOpen = false;
        Refresh();
    }

    /// <summary>Opens the confirmation over the page.</summary>
    public void BeginVoid()
    {
        // The confirmation opens only for an unvoided expense and a user holding the void
        // permission. A second call while it is open does nothing, so a chosen reason is not
        // cleared.
        if (!CanVoid || isVoidOpen) return;

        voidRefusal = string.Empty;
        // Each confirmation starts with no reason chosen, so CanConfirmVoid stays false until the
        // cashier picks one.
        voidReasonKey = string.Empty;
        isVoidOpen = true;
        Refresh();
    }

    /// <summary>Closes the confirmation and keeps the expense.</summary>
    public void KeepExpense()
    {
        if (!isVoidOpen || isBusy) return;

        isVoidOpen = false;
        voidRefusal = string.Empty;
        voidReasonKey = string.Empty;
        Refresh();
    }

    protected override void Resolve()
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter format = services.Formatter;

        Words = ExpensesStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);

        // Every per-expense field is cleared first, so with nothing shown no text from a previous
        // expense lingers.
        Number = string.Empty;
        Status = string.Empty;
        Aside = string.Empty;
        Facts = Array.Empty<IdentityCell>();
        Did = Array.Empty<IdentityCell>();
        FooterText = string.Empty;
        FooterNote = string.Empty;
        VoidTitle = string.Empty;
        VoidQuestion = string.Empty;
        VoidReasons = Array.Empty<ReasonChoice>();

        // These texts do not depend on the expense, so they are loaded even when nothing is shown.
        VoidConsequence = localiser.Text(ExpensesStringKeys.VoidConsequence);
        VoidKeep = localiser.Text(ExpensesStringKeys.VoidKeep);
        VoidKeepLine = localiser.Text(ExpensesStringKeys.VoidKeepLine);
        VoidHint = localiser.Text(ExpensesStringKeys.VoidHint);

        // With no expense, only the page words and the fixed void texts above stay filled.
        if (shown?.Expense is not { } expense) return;

        string when = format.DateAndTime(expense.OccurredAtUtc);
        var tokens = new Dictionary<string, string>
        {
            ["number"] = expense.DocumentNumber,
            ["amount"] = format.Amount(expense.Amount),
            ["account"] = expense.AccountName
        };

        Number = expense.DocumentNumber;
        // A voided expense reads in the danger tone. Anything else reads as posted and positive.
        if (!expense.IsVoided)
        {
            string status = localiser.Text(ExpensesStringKeys.StatusPosted);
            Status = status;
            StatusTone = StatusTone.Positive;
        }
        else
        {
            string status = localiser.Text(ExpensesStringKeys.StatusVoided);
            Status = status;
            StatusTone = StatusTone.Danger;
        }

        // Without a recorded name the line falls back to the time alone, with no empty name slot.
        Aside = expense.ByName.Length > 0
            ? localiser.Text(ExpensesStringKeys.DetailAside, new Dictionary<string, string>
            {
                ["name"] = expense.ByName,
                ["when"] = when
            })
            : when;

        FooterText = PostedFooter.Compose(localiser, PostedFooterKind.Posted, expense.ByName, when);
        FooterNote = localiser.Text(
            expense.IsVoided ? ExpensesStringKeys.DetailNoteVoided : ExpensesStringKeys.DetailNote,
            tokens);

        // Six is only a starting size. A voided expense with a note, a name and a voider can reach
        // nine rows.
        var facts = new List<IdentityCell>(6)
        {
            new(localiser.Text(ExpensesStringKeys.FactAmount), format.Amount(expense.Amount), true),
            new(localiser.Text(ExpensesStringKeys.FactWhat), expense.CategoryName, false)
        };

        // Optional facts are left out when empty rather than shown as blank rows.
        if (expense.Note.Length > 0)
            facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactNote), expense.Note, false));

        facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactFrom), expense.AccountName, false));
        facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactWhen), when, true));

        if (expense.ByName.Length > 0)
            facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactBy), expense.ByName, false));

        if (expense.IsVoided)
        {
            if (expense.VoidedAtUtc is { } voidedAt) facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactVoidedOn), format.DateAndTime(voidedAt), true));

            if (expense.VoidedByName.Length > 0) facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactVoidedBy), expense.VoidedByName, false));

            // The void reason row is added for every voided expense, even when the reason text is
            // empty.
            facts.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.FactVoidReason), expense.VoidReason, false));
        }

        Facts = facts;

        // The money rows use the plain amount form; the facts above use the full one.
        var amountTokens = new Dictionary<string, string> { ["amount"] = format.AmountPlain(expense.Amount) };
        var did = new List<IdentityCell>(3)
        {
            new(localiser.Text(ExpensesStringKeys.DidTakenOut), localiser.Text(ExpensesStringKeys.DidOut, amountTokens), true)
        };

        // The put-back row appears only after a void, mirroring the taken-out row with the same
        // amount.
        if (expense.IsVoided) did.Add(new IdentityCell(localiser.Text(ExpensesStringKeys.DidPutBack), localiser.Text(ExpensesStringKeys.DidIn, amountTokens), true));

        // The balance row appears only when the balance came back with the expense.
        if (shown.AccountBalance is { } balance)
            did.Add(new IdentityCell(
                localiser.Text(ExpensesStringKeys.DidNow, new Dictionary<string, string> { ["account"] = expense.AccountName }),
                format.AmountPlain(balance),
                true));

        Did = did;

        VoidTitle = localiser.Text(ExpensesStringKeys.VoidTitle, tokens);
        VoidQuestion = localiser.Text(ExpensesStringKeys.VoidQuestion, tokens);

        // The keys are fixed and only the labels are localised. SelectedVoidReason matches on
        // these keys, so renaming one drops a pick that is in progress.
        VoidReasons =
        [
            new("amount", localiser.Text(ExpensesStringKeys.VoidReasonAmount), string.Empty),
            new("account", localiser.Text(ExpensesStringKeys.VoidReasonAccount), string.Empty),
            new("mistake", localiser.Text(ExpensesStringKeys.VoidReasonMistake), string.Empty)
        ];
    }
}
