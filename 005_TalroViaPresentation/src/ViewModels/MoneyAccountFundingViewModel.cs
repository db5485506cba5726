using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TalroVia.Application.Finance;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The account to fund: its identity for the store, its display name and remaining balance for the read.</summary>
public readonly record struct FundingAccountView(Guid Uid, string Name, Money Balance, bool IsActive);

/// <summary>
/// The operator's move of value across the boundary: put money in from outside, or take it out. This view model resolves that location's format, the day,
/// an optional plain note, and the one request key for this attempt, and maps the store's verdict to a sentence. Closing raises <see cref="Closed"/> so the
/// host returns the operator to the Money summary beneath.
/// <para>The open reads the coordinator's read-ownership query off the dispatcher first.</para>
/// </summary>
public sealed partial class MoneyAccountFundingViewModel : LocalisedViewModel
{
    /// <summary>
    /// Kept to resolve every label and refusal sentence again when the language changes.
    /// </summary>
    private readonly ILocaliser localiser;
    /// <summary>
    /// A factory rather than one formatter, so each open picks up the location format in force at
    /// that moment.
    /// </summary>
    private readonly Func<IValueFormatter> formatterOf;
    private IValueFormatter formatter;
    private readonly IActorSource actors;
    private readonly FundAccountOperation operation;
    private readonly Func<Guid, FundingAccountView?> readAccount;
    private readonly Func<DateOnly> today;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly IIdGenerator ids;
    private readonly INotifier? notifier;

    private FundingAccountView account;
    private AccountFundingDirection direction = AccountFundingDirection.In;
    private string amountText = string.Empty;
    private DateOnly? day;
    private string note = string.Empty;
    private Guid requestKey;
    private string refusal = string.Empty;
    private bool isOpen;
    private bool busy;
    private bool recorded;

    public MoneyAccountFundingViewModel(
        ILocaliser localiser,
        Func<IValueFormatter> formatterOf,
        IActorSource actors,
        FundAccountOperation operation,
        Func<Guid, FundingAccountView?> readAccount,
        Func<DateOnly> today,
        IIdGenerator ids,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatterOf);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(readAccount);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(ids);

        this.localiser = localiser;
        this.formatterOf = formatterOf;
        formatter = formatterOf();
        this.actors = actors;
        this.operation = operation;
        this.readAccount = readAccount;
        this.today = today;
        this.ids = ids;
        this.ownership = ownership;
        this.notifier = notifier;

        // The affix is read once here and again on each open, so a format change between opens
        // reaches the amount field.
        Affix = MoneyAffix.From(formatter);
        // Resolve runs before any open, so the account-dependent lines start empty and the account
        // name reads as the default.
        Resolve();
    }

    /// <summary>The title, wording, and account name, in the active language; republished on a language switch.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>One plain line saying what moving value here means, so the press is never read as logging a movement.</summary>
    public string Explanation { get; private set; } = string.Empty;

    /// <summary>The permanence note shown to the operator before the record goes out, in the active language.</summary>
    public string ImmutableNote { get; private set; } = string.Empty;

    public string AmountLabel { get; private set; } = string.Empty;

    public string DateLabel { get; private set; } = string.Empty;

    public string NoteLabel { get; private set; } = string.Empty;

    public string RequiredText { get; private set; } = string.Empty;

    /// <summary>The read-back line: the balance the account holds right now, in the format the operator's location specifies.</summary>
    public string BalanceNowLine { get; private set; } = string.Empty;

    /// <summary>The read-back line: the balance after the amount typed, recomputed on every change; empty while the amount does not parse.</summary>
    public string BalanceAfterLine { get; private set; } = string.Empty;

    public string SubmitLabel { get; private set; } = string.Empty;

    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The key this view treats as cancel, in the active language.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The key this view treats as its primary action, in the active language.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The standing reason beside submit; empty while the command may run right now.</summary>
    public string ReasonText { get; private set; } = string.Empty;

    /// <summary>The affix read for the amount field, in the format the operator's location specifies.</summary>
    public MoneyAffix Affix { get; private set; }

    /// <summary>The rule the day field's committed text must satisfy before the command may run: the day typed as the interface speaks it, or absent.</summary>
    public IInputRule DateRule => InputRules.Date(formatter.Profile, null, null);

    public bool IsOpen => isOpen;

    public Guid AccountUid => account.Uid;

    public AccountFundingDirection Direction => direction;

    /// <summary>Whether this operation puts value in; the title, wording, and one-key choices in the row read this.</summary>
    public bool IsPutIn => direction == AccountFundingDirection.In;

    /// <summary>Whether the balance-after read is being shown as owing rather than held; the display colours the read from this.</summary>
    public bool BalanceAfterIsNegative { get; private set; }

    /// <summary>Whether there is a balance-after read to show; an unparseable amount shows none.</summary>
    public bool HasBalanceAfter => BalanceAfterLine.Length > 0;

    public string AmountText
    {
        get => amountText;
        set
        {
            // An unchanged value returns early, so a rebind with the same text keeps a standing
            // refusal.
            if (string.Equals(amountText, value, StringComparison.Ordinal)) return;
            // Null is stored as empty, so the amount parse and the length checks never see null.
            amountText = value ?? string.Empty;
            // Any edit clears the store's last refusal, since it spoke about the previous figures.
            refusal = string.Empty;
            Refresh();
        }
    }

    /// <summary>The day the operator is telling us the money moved, or absent when they have cleared it.</summary>
    public DateOnly? Day
    {
        get => day;
        set
        {
            // Nullable equality: clearing an already absent day, or setting the same day, changes
            // nothing.
            if (day == value) return;
            day = value;
            refusal = string.Empty;
            Refresh();
        }
    }

    public string Note
    {
        get => note;
        set
        {
            // No equality guard here, so every set refreshes, and a note edit leaves a standing
            // refusal in place.
            note = value ?? string.Empty;
            Refresh();
        }
    }

    /// <summary>The message shown on the view when the store said no, in the active language; empty while nothing is refused.</summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether submit may run right now: the row is open, nothing is in flight, and no reason stands against the command.</summary>
    public bool CanSubmit => isOpen && !busy && ReasonText.Length == 0;

    /// <summary>
    /// Hidden while busy so the reason line does not flicker during a submit in flight.
    /// </summary>
    public bool HasReason => ReasonText.Length > 0 && !busy;

    public bool IsBusy => busy;

    /// <summary>
    /// Opens the row on the account's own terms and resolves today to the day in this place. Refused without the finance-account permission
    /// before the account is read; refused on a terminal that is not the main computer before the row opens, and warned once through the
    /// notifier; refused when the account cannot be read, or is archived, said to the operator.
    /// </summary>
    public async Task<bool> BeginAsync(Guid accountUid, AccountFundingDirection which)
    {
        // A second open while one is showing is refused, so the live request key and typed figures
        // are never replaced.
        if (isOpen) return false;

        // Refused before any account is read: the operator who may not manage accounts does not learn whether the account still exists.
        if (!actors.BeginActionAs().Permissions.Has(Permissions.FinanceAccountManage))
        {
            notifier?.Warning(localiser.Text(MoneyFundingStringKeys.RefusedPermission));
            return false;
        }

        // The standing query starts first and runs alongside the account read, so both waits
        // overlap.
        Task<CoordinatorStanding> standingRead = OffThreadStanding.ReadAsync(ownership);
        // The account read runs on the thread pool to keep the dispatcher free while it loads.
        FundingAccountView? read = await Task.Run(() => readAccount(accountUid));

        // Refused on a terminal that is not the main computer, before the row opens.
        if (!(await standingRead).ThisTerminalOriginates)
        {
            notifier?.Warning(localiser.Text(MoneyFundingStringKeys.RefusedMainComputer));
            return false;
        }

        // A null read means the account could not be found or read; it is refused without opening.
        if (read is not FundingAccountView found)
        {
            notifier?.Warning(localiser.Text(MoneyFundingStringKeys.RefusedUnknown));
            return false;
        }

        if (!found.IsActive)
        {
            notifier?.Warning(localiser.Text(MoneyFundingStringKeys.RefusedArchived,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["account"] = found.Name }));
            return false;
        }

        // Everything from here resets the row, so a new open never inherits the last attempt's
        // amount, note, refusal or busy flag.
        formatter = formatterOf();
        Affix = MoneyAffix.From(formatter);
        account = found;
        direction = which;
        amountText = string.Empty;
        note = string.Empty;
        // The day defaults to today from the supplied clock, and the operator may change or clear
        // it.
        day = today();
        refusal = string.Empty;
        busy = false;
        recorded = false;

        // One key for this attempt, drawn behind the refusals above, so a refused open consumes no key.
        requestKey = ids.NewId();
        isOpen = true;

        // Refresh follows isOpen being set, so the balance lines and reason are computed for the
        // open row.
        Refresh();
        Opened?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Raised when the row opens; the host swaps its activity region to it on this event, the way it does for the other money views.</summary>
    public event EventHandler? Opened;

    /// <summary>Raised when the row closes, with whether value was recorded; a cancel is the quiet, unchanged close.</summary>
    public event EventHandler<bool>? Closed;

    /// <summary>Cancels the row unchanged, back to the money summary, which reads the figures fresh on its own.</summary>
    public void Cancel()
    {
        // A cancel during submit is ignored, so the row cannot close while the store's answer is
        // pending.
        if (!isOpen || busy) return;
        Close();
    }

    protected override void Resolve()
    {
        string accountName = account.Name;
        Dictionary<string, string> accountValue = new(StringComparer.Ordinal) { ["account"] = accountName };

        Title = localiser.Text(IsPutIn ? MoneyFundingStringKeys.TitleIn : MoneyFundingStringKeys.TitleOut, accountValue);
        Explanation = localiser.Text(IsPutIn ? MoneyFundingStringKeys.ExplainIn : MoneyFundingStringKeys.ExplainOut);
        ImmutableNote = localiser.Text(MoneyFundingStringKeys.Immutable);

        AmountLabel = localiser.Text(MoneyFundingStringKeys.FieldAmount);
        DateLabel = localiser.Text(MoneyFundingStringKeys.FieldDate);
        NoteLabel = localiser.Text(MoneyFundingStringKeys.FieldNote);
        RequiredText = localiser.Text(CommonStringKeys.Required);

        SubmitLabel = localiser.Text(IsPutIn ? MoneyFundingStringKeys.SubmitIn : MoneyFundingStringKeys.SubmitOut);
        CancelLabel = localiser.Text(MoneyFundingStringKeys.Cancel);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        EnterKey = localiser.Text(StringKeys.SalesKeyEnter);

        // Closed rows show no balance, so a stale figure from the last account never lingers.
        BalanceNowLine = isOpen
            ? localiser.Text(MoneyFundingStringKeys.BalanceNow, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = formatter.Amount(account.Balance)
            })
            : string.Empty;

        // Parsed regardless of open state, because ReasonFor below receives the parse result.
        bool parsed = TryReadAmount(out Money amount);
        if (isOpen && parsed)
        {
            // Out subtracts; with a balance of 100.00 and 150.00 typed out, after is -50.00 and
            // shows as owing.
            Money after = IsPutIn ? account.Balance + amount : account.Balance - amount;
            // Drives the display colour; reset to false whenever no after line is shown.
            BalanceAfterIsNegative = after.IsNegative;
            BalanceAfterLine = localiser.Text(MoneyFundingStringKeys.BalanceAfter, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = formatter.Amount(after)
            });
        }
        else
        {
            BalanceAfterIsNegative = false;
            BalanceAfterLine = string.Empty;
        }

        // A closed row carries no reason, so nothing is shown against submit after close.
        ReasonText = isOpen ? ReasonFor(parsed, amount) : string.Empty;
    }

    /// <summary>
    /// Records the movement as typed — the amount, the day (today when none), the note — under this attempt's one
    /// request key, so a second press cannot move the money twice. A refusal stays on the row; a recorded movement
    /// is said and the row closes.
    /// </summary>
    public async Task SubmitAsync(CancellationToken cancellationToken = default)
    {
        if (!CanSubmit || !TryReadAmount(out Money amount)) return;
        busy = true;
        refusal = string.Empty;
        Refresh();
        try
        {
            var request = new FundAccount(requestKey, account.Uid, direction, amount, day, note.Trim());
            var outcome = await Task.Run(() => operation.InvokeAsync(actors.BeginActionAs(), request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                refusal = localiser.Text(outcome.Verdict switch
                {
                    GuardVerdict.NotCoordinator => MoneyFundingStringKeys.RefusedMainComputer,
                    GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
                    _ => MoneyFundingStringKeys.RefusedPermission,
                });
                return;
            }
            var result = outcome.Result;
            if (result.Verdict != AccountFundingVerdict.Applied)
            {
                refusal = SentenceFor(result) is { Length: > 0 } sentence ? sentence : localiser.Text(MoneyFundingStringKeys.RefusedFailed);
                return;
            }
            recorded = true;
            notifier?.Info(localiser.Text(IsPutIn ? MoneyFundingStringKeys.DoneIn : MoneyFundingStringKeys.DoneOut,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = formatter.Amount(amount),
                    ["account"] = account.Name,
                }));
            if (result.BalanceAfter.IsNegative) notifier?.Warning(localiser.Text(MoneyFundingStringKeys.BelowZero,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["account"] = account.Name }));
        }
        finally
        {
            busy = false;
            if (recorded) Close();
            else Refresh();
        }
    }

    /// <summary>Reads the typed amount in the location's number format.</summary>
    private bool TryReadAmount(out Money amount) => formatter.TryParseAmount(amountText, out amount);

    /// <summary>
    /// Why the move cannot be submitted as typed, or empty when it can: no amount, an unreadable or
    /// non-positive one, a day in the future, or taking out more than the account holds.
    /// </summary>
    private string ReasonFor(bool parsed, Money amount)
    {
        if (amountText.Trim().Length == 0) return localiser.Text(MoneyFundingStringKeys.ReasonAmount);
        if (!parsed) return localiser.Text(MoneyFundingStringKeys.ReasonUnreadable);
        if (amount.IsZero || amount.IsNegative) return localiser.Text(MoneyFundingStringKeys.ReasonAmount);
        if (day is { } chosen && chosen > today()) return localiser.Text(MoneyFundingStringKeys.ReasonDay);
        if (!IsPutIn && amount.Currency == account.Balance.Currency && amount > account.Balance)
            return InsufficientSentence(account.Balance);
        return string.Empty;
    }

    /// <summary>The figure the refusal sentences name as their maximum, digits in the invariant form.</summary>
    private static string MaxNote => 500.ToString(CultureInfo.InvariantCulture);

    private string InsufficientSentence(Money available)
    {
        Dictionary<string, string> accountValue = new(StringComparer.Ordinal) { ["account"] = account.Name };

        // Only a positive available figure is named; zero or below uses the empty-account sentence
        // instead.
        return available.ScaledUnits > 0
            ? localiser.Text(MoneyFundingStringKeys.ReasonInsufficient, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = formatter.Amount(available),
                ["account"] = account.Name
            })
            : localiser.Text(MoneyFundingStringKeys.ReasonEmpty, accountValue);
    }

    /// <summary>The refusal sentence the operator reads for the store's verdict, in the active language; empty for a verdict that has none.</summary>
    private string SentenceFor(AccountFundingOutcome result)
    {
        // Insufficient funds is handled first, because its sentence carries the available figure,
        // which the other verdicts lack.
        if (result.Verdict == AccountFundingVerdict.InsufficientBalance) return InsufficientSentence(result.Available);

        // A verdict with no mapped key yields an empty string, which reads as no refusal.
        return MoneyFundingStringKeys.RefusalFor(result.Verdict) is { } key
            ? localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["account"] = account.Name,
                ["max"] = MaxNote
            })
            : string.Empty;
    }

    private void Close()
    {
        // Cleared first, so the Refresh below empties the open-only lines.
        isOpen = false;

        // Captured before recorded is reset, so Closed reports whether this attempt moved value.
        bool moved = recorded;
        amountText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        recorded = false;

        Refresh();
        // Raised last, after the state is reset, so a handler that reopens the row finds it
        // closed.
        Closed?.Invoke(this, moved);
    }
}
