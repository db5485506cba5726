using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The money-transfer page's whole state. Closing it, by its close button, click-away or
/// Escape, throws the two side choices and everything typed away.
///
/// It records nothing until Process is pressed. The page refuses, while it is being filled
/// in, what that commit would refuse anyway.
/// </summary>
public sealed partial class NewTransferViewModel : LocalisedViewModel
{
    private readonly MoneyTransfersServices services;
    private readonly PageKeys keys;
    private TalroVia.Presentation.Views.AccountChoice? from;
    private TalroVia.Presentation.Views.AccountChoice? to;
    private bool toChosenByPerson;
    private string amountText = string.Empty;
    private string feeText = string.Empty;
    private string note = string.Empty;
    private string refusal = string.Empty;
    private bool refusalAtAmount;
    private Guid requestKey;
    private IReadOnlyList<MoneyAccountRow> rows = Array.Empty<MoneyAccountRow>();
    private bool busy;

    /// <summary>Every rendered string of the page, by its stable ID.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>What the two account pickers offer — cash, bank, card, and every named wallet.</summary>
    public IReadOnlyList<TalroVia.Presentation.Views.AccountChoice> Accounts { get; private set; } = Array.Empty<TalroVia.Presentation.Views.AccountChoice>();

    /// <summary>The date and the time under the heading.</summary>
    public string Subtitle { get; private set; } = string.Empty;

    /// <summary>Escape's key cap — visible, and itself the button to press.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The sentence confirmation gives before anything moves.</summary>
    public string Sentence { get; private set; } = string.Empty;

    /// <summary>The polite reason the page will not move this money — while not empty.</summary>
    public string LiveRefusal { get; private set; } = string.Empty;

    /// <summary>The over-mark's explanation — distinct from <see cref="LiveRefusal"/> because it
    /// grants as well as refuses, so it is worded to both.</summary>
    public string BelowZero { get; private set; } = string.Empty;

    /// <summary>The Process button's label — its amount, or the bare word before one is read.</summary>
    public string SubmitLabel { get; private set; } = string.Empty;

    public NewTransferViewModel(MoneyTransfersServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Affix = MoneyAffix.From(services.Formatter);
        PickerText = TalroVia.Presentation.Views.AccountPickerText.From(services.Localiser);
        keys = new PageKeys(services.Localiser, null, SalesCommand.PageSave);
        Resolve();
    }

    /// <summary>Raised after the one commit, for the screen to publish into its activity list.</summary>
    public event EventHandler<MovedMoney>? Moved;

    /// <summary>Raised on every close — buttoned, click-away or Escape.</summary>
    public event EventHandler? Closed;

    public TalroVia.Core.Formatting.IValueFormatter Formatter => services.Formatter;

    public MoneyAffix Affix { get; }

    public TalroVia.Presentation.Views.AccountPickerText PickerText { get; }

    public bool IsOpen { get; private set; }

    public string SubmitKey => keys.Label(SalesCommand.PageSave);

    public TalroVia.Presentation.Views.AccountChoice? From
    {
        get => from;
        set
        {
            // A repeated pick is ignored, so it does not wipe a refusal or re-run the settlement
            // default.
            if (Equals(from, value)) return;
            from = value;
            refusal = string.Empty;
            // This must run before Refresh so the figures and the sentence already see the
            // defaulted arriving account.
            ApplySettlementDefault();
            Refresh();
        }
    }

    public TalroVia.Presentation.Views.AccountChoice? To
    {
        get => to;
        set
        {
            if (Equals(to, value)) return;
            to = value;
            // Clearing the arriving account gives the card-settlement default control back.
            // Picking one keeps the person's choice from being overwritten.
            toChosenByPerson = value is not null;
            refusal = string.Empty;
            Refresh();
        }
    }

    public string AmountText
    {
        get => amountText;
        set
        {
            if (string.Equals(amountText, value, StringComparison.Ordinal)) return;
            amountText = value ?? string.Empty;
            refusal = string.Empty;
            Refresh();
        }
    }

    public string FeeText
    {
        get => feeText;
        set
        {
            if (string.Equals(feeText, value, StringComparison.Ordinal)) return;
            feeText = value ?? string.Empty;
            refusal = string.Empty;
            Refresh();
        }
    }

    public string Note
    {
        get => note;
        // Changing the note neither clears a refusal nor refreshes, because nothing shown depends
        // on it.
        set => note = value ?? string.Empty;
    }

    /// <summary>What the LEAVING account will say — the sentence confirmation leads with.</summary>
    public BalanceChangeFigures? LeavesFigures { get; private set; }

    /// <summary>What the ARRIVING account will say.</summary>
    public BalanceChangeFigures? ArrivesFigures { get; private set; }

    public string LeavesName => from?.Name ?? string.Empty;

    public string ArrivesName => to?.Name ?? string.Empty;

    public bool HasSentence => Sentence.Length > 0 && !HasLiveRefusal;

    public bool HasLiveRefusal => LiveRefusal.Length > 0;

    public bool HasBelowZero => BelowZero.Length > 0;

    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    public bool HasPanelRefusal => refusal.Length > 0 && !refusalAtAmount;

    public string AmountMessage => refusalAtAmount ? refusal : string.Empty;

    /// <summary>Whether anything has been typed or picked — guards unsaved-change prompts.</summary>
    public bool IsDirty => IsOpen && (from is not null || to is not null || amountText.Trim().Length > 0 || feeText.Trim().Length > 0 || note.Trim().Length > 0);

    /// <summary>Whether Process may be pressed now.</summary>
    public bool CanSubmit => !busy && IsOpen && from is not null && to is not null
                             && TryReadAmount(out var amount) && TryReadFee(out var fee)
                             && !HasLiveRefusal && fee < amount;

    /// <summary>
    /// Whether the money may move from this terminal — the grant, and the standing rule that
    /// only an originating terminal moves money.
    /// </summary>
    public bool CanMove => services.Permissions.Has(Permissions.FinanceTransfer)
                           && services.Standing.ThisTerminalOriginates;

    /// <summary>
    /// Lists the accounts and opens the page. Does nothing when the grant is missing or this
    /// terminal does not originate — the same guards <see cref="CanMove"/> states.
    /// </summary>
    public async Task BeginAsync(CancellationToken cancellationToken = default)
    {
        // A second BeginAsync while the page is open does nothing, which keeps the current
        // requestKey and anything already typed.
        if (!CanMove || IsOpen) return;

        var actor = services.Actors.BeginActionAs();
        // The account listing runs off the UI thread, and ConfigureAwait(true) brings the
        // continuation back so the page state is set on the UI thread.
        var guarded = await Task.Run(() => services.Accounts.InvokeAsync(actor, false, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        // When the guard did not run or returned no list, the page stays closed and keeps its
        // previous rows.
        if (guarded.Verdict != GuardVerdict.Executed || guarded.Result is not { } listed) return;
        rows = listed;

        Accounts = [.. listed.Select(row =>
            new TalroVia.Presentation.Views.AccountChoice(row.Uid, row.Name, row.Detail, KindOf(row.Kind), row.Balance))];
        // Every field is reset on each opening so nothing from an earlier session survives. The
        // backing fields are written directly so the setters' side effects do not fire until the
        // single Refresh at the end.
        from = null;
        to = null;
        toChosenByPerson = false;
        amountText = string.Empty;
        feeText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        refusalAtAmount = false;
        busy = false;
        requestKey = services.Ids.NewId();
        IsOpen = true;
        Refresh();
    }

    /// <summary>Exchanges the two sides. Amount, fee and note do not move with them.</summary>
    public void Swap()
    {
        if (!IsOpen) return;
        (from, to) = (to, from);
        // After a swap, an arriving account counts as the person's own choice, so a later change
        // of source keeps it.
        toChosenByPerson = to is not null;
        refusal = string.Empty;
        Refresh();
    }

    /// <summary>Moves the money as one audited transaction, when every condition holds.</summary>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        if (busy || !IsOpen || from is not { } source || to is not { } destination) return false;
        // Same-account moves are refused here by refreshing, which lets LiveCheck show its
        // same-account reason instead of setting a separate refusal.
        if (source.Uid == destination.Uid) { Refresh(); return false; }

        var amountRead = TryReadAmount(out var amount);
        var feeRead = TryReadFee(out var fee);
        // A zero amount is refused at the amount field, the same as text that cannot be read.
        if (!amountRead || amount.IsZero)
        {
            SetRefusal(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.RefusalNothingToMove, atAmount: true);
            return false;
        }
        if (feeRead is false)
        {
            SetRefusal(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.RefusalFeeNotMoney, atAmount: false);
            return false;
        }
        // The fee must be non-negative and strictly below the amount. A fee of 10.00 on an amount
        // of 10.00 is refused.
        if (fee.IsNegative || fee >= amount)
        {
            SetRefusal(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.RefusalFeeReachesAmount, atAmount: false);
            return false;
        }

        // A source with no known balance is treated as holding zero, so any positive amount counts
        // as insufficient.
        var balance = source.Balance ?? Money.Zero(services.Currency);
        // The fee leaves the source account together with the amount, so both must fit the
        // balance. For example, a balance of 100.00 with an amount of 95.00 and a fee of 6.00
        // needs 101.00 and counts as insufficient.
        var insufficient = amount + (feeRead ? fee : Money.Zero(services.Currency)) > balance;
        // Only a bank account may be overdrawn, and only if the policy or the manager allows it.
        // Every other kind is refused here before anyone is asked. A source missing from the rows
        // yields a default row, and its Kind decides the same way.
        if (insufficient && rows.FirstOrDefault(row => row.Uid == source.Uid).Kind != AccountKind.BankAccount)
        {
            SetRefusal(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.RefusalInsufficient, atAmount: true,
                new Dictionary<string, string>
                { ["account"] = source.Name, ["balance"] = services.Formatter.Amount(balance) });
            return false;
        }

        var actor = services.Actors.BeginActionAs();
        var answer = FundsAnswer.Back;
        var allow = false;
        if (insufficient)
        {
            // A bank account only (the branch above already refused every other kind): the
            // standing switch decides up front, else the manager is asked before anything
            // moves. The asking posts nothing while it is open.
            var policy = services.PolicyNow?.Invoke() ?? BelowZeroPolicy.Ask;
            if (policy == BelowZeroPolicy.Allow)
            {
                allow = true;
            }
            else if (policy == BelowZeroPolicy.Refuse)
            {
                SetRefusal(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.RefusalInsufficient, atAmount: true,
                    new Dictionary<string, string>
                    { ["account"] = source.Name, ["balance"] = services.Formatter.Amount(balance) });
                return false;
            }
            else
            {
                // The manager's answer decides the allow flag. Only PayAnyway sets it, and
                // Back ends the submit with nothing posted.
                answer = await services.DecideFundsWith(source.Name, amount, cancellationToken).ConfigureAwait(true);
                if (answer == FundsAnswer.Back) return false;
                allow = answer == FundsAnswer.PayAnyway;
            }
        }

        // Busy is set only after every refusal and every prompt, so an early return never leaves
        // the page stuck busy.
        BusyWith(TalroVia.Presentation.Localisation.MoneyTransferStringKeys.BusyCommit);
        // The requestKey is made once per opening in BeginAsync and reused on every retry, so
        // repeated presses of Process carry the same key. The note is trimmed before it is
        // recorded.
        var guarded = await Task.Run(() => services.Move.InvokeAsync(actor, new MoveMoney(requestKey, source.Uid, destination.Uid, amount, fee, note.Trim(), allow), cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        BusyFinished();
        return CommitCompleted(guarded, source, destination, amount, fee, balance);
    }

    /// <summary>Closes without moving anything — the close button, click-away, or Escape.</summary>
    public void Cancel()
    {
        // Closing is blocked during a commit so the outcome is not lost to a closed page.
        if (!IsOpen || busy) return;
        Close();
    }

    protected override void Resolve()
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        Words = MoneyTransferStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        Subtitle = IsOpen ? formatter.DateAndTime(services.Now()) : string.Empty;

        var amountRead = TryReadAmount(out var amount);
        var feeRead = TryReadFee(out var fee);
        // An unreadable amount or fee shows as zero in the figures, so the balance change previews
        // stay visible while typing.
        var figures = Figures(amountRead ? amount : Money.Zero(services.Currency),
            feeRead ? fee : Money.Zero(services.Currency));
        LeavesFigures = figures.leaves;
        ArrivesFigures = figures.arrives;

        (LiveRefusal, BelowZero) = IsOpen ? LiveCheck(amountRead, amount, feeRead, fee) : (string.Empty, string.Empty);
        Sentence = IsOpen && amountRead && from is not null && to is not null
            ? SentenceOf(amount, feeRead ? fee : Money.Zero(services.Currency))
            : string.Empty;

        // The Process label shows the amount as soon as it can be read, even while a refusal is
        // showing.
        SubmitLabel = amountRead
            ? localiser.Text(MoneyTransferStringKeys.PanelSubmitAmount, new Dictionary<string, string> { ["amount"] = formatter.Amount(amount) })
            : localiser.Text(MoneyTransferStringKeys.PanelSubmit);
    }

    private static TalroVia.Presentation.Views.AccountKindIcon KindOf(AccountKind kind) => kind switch
    {
        AccountKind.Cash => TalroVia.Presentation.Views.AccountKindIcon.Cash,
        AccountKind.BankAccount => TalroVia.Presentation.Views.AccountKindIcon.Bank,
        AccountKind.CreditCard => TalroVia.Presentation.Views.AccountKindIcon.Card,
        AccountKind.MobileWallet => TalroVia.Presentation.Views.AccountKindIcon.Wallet,
        _ => TalroVia.Presentation.Views.AccountKindIcon.Other
    };

    /// <summary>Picking a card sets the bank it settles into — until the person picked one themselves.</summary>
    private void ApplySettlementDefault()
    {
        MoneyAccountRow? source = from is { } chosen
            ? rows.FirstOrDefault(row => row.Uid == chosen.Uid)
            : null;
        // The card's settlement bank is applied only while the person has not picked an arriving
        // account. Any other source clears an arriving account the page chose itself.
        if (source is { Kind: AccountKind.CreditCard, SettlesIntoUid: { } bank } && !toChosenByPerson)
            to = Accounts.FirstOrDefault(choice => choice.Uid == bank);
        else if (!toChosenByPerson)
            to = null;
    }

    /// <summary>Whether the LEAVING account settles into the ARRIVING one — the card/bank sentence.</summary>
    private bool SettlesIntoChosenBank()
    {
        MoneyAccountRow? source = from is { } chosen
            ? rows.FirstOrDefault(row => row.Uid == chosen.Uid)
            : null;
        // This is true only when the card source's settlement bank is exactly the chosen arriving
        // account, and that is when the card lead-in is added to the sentence.
        return source is { Kind: AccountKind.CreditCard, SettlesIntoUid: { } bank } && to?.Uid == bank;
    }

    /// <summary>Both sides' changes, worked from the cached balances the list itself shows.</summary>
    private (BalanceChangeFigures? leaves, BalanceChangeFigures? arrives) Figures(Money amount, Money fee)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var leaves = from?.Balance is { } leaving
            ? BalanceChangeFigures.Between(localiser, formatter, leaving, leaving - amount - fee)
            : null;
        var arrives = to?.Balance is { } arriving
            ? BalanceChangeFigures.Between(localiser, formatter, arriving, arriving + amount)
            : null;
        return (leaves, arrives);
    }

    /// <summary>The mid-typing reasons — words that do not wait for Process.</summary>
    private (string refusal, string belowZero) LiveCheck(bool amountRead, Money amount, bool feeRead, Money fee)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        // The same-account reason is shown before any amount is typed.
        if (from is not null && to is not null && from.Uid == to.Uid)
            return (localiser.Text(MoneyTransferStringKeys.LiveSame), string.Empty);
        if (!amountRead || from is null) return (string.Empty, string.Empty);
        // A zero amount moves nothing; that, not the fee, is the reason.
        if (amount.IsZero)
            return (localiser.Text(MoneyTransferStringKeys.RefusalNothingToMove), string.Empty);
        // LiveCheck does not look at a negative fee. Only SubmitAsync refuses that case.
        if (feeRead && fee >= amount)
            return (localiser.Text(MoneyTransferStringKeys.LiveFeeTooBig), string.Empty);

        var balance = from.Balance ?? Money.Zero(services.Currency);
        if (amount + (feeRead ? fee : Money.Zero(services.Currency)) <= balance)
            return (string.Empty, string.Empty);
        var policy = services.PolicyNow?.Invoke() ?? BelowZeroPolicy.Ask;
        // Under any policy except Refuse, an overdraft is only explained, never refused, while
        // typing. This holds for every account kind, even though the commit refuses non-bank
        // accounts.
        if (policy != BelowZeroPolicy.Refuse)
            return (string.Empty, localiser.Text(policy == BelowZeroPolicy.Allow
                ? MoneyTransferStringKeys.BelowZeroAllow : MoneyTransferStringKeys.BelowZeroAsk,
                new Dictionary<string, string>
                {
                    ["zero"] = formatter.Amount(Money.Zero(services.Currency)),
                    ["account"] = from.Name,
                }));

        // This is the most that could still move after the fee. For example, a balance of 30.00
        // with a fee of 5.00 gives 25.00. When the fee alone exceeds the balance, the fee-specific
        // wording is used instead.
        var spendable = balance - (feeRead ? fee : Money.Zero(services.Currency));
        var refusal = spendable.IsNegative
            ? localiser.Text(MoneyTransferStringKeys.LiveInsufficientFee,
                new Dictionary<string, string> { ["account"] = from.Name, ["balance"] = formatter.Amount(balance), ["fee"] = formatter.Amount(fee) })
            : localiser.Text(MoneyTransferStringKeys.LiveInsufficient,
                new Dictionary<string, string> { ["account"] = from.Name, ["balance"] = formatter.Amount(balance), ["max"] = formatter.Amount(spendable) });
        var belowZero = localiser.Text(MoneyTransferStringKeys.BelowZero,
            new Dictionary<string, string>
            {
                ["zero"] = formatter.Amount(Money.Zero(services.Currency)),
                ["account"] = from.Name,
            });
        return (refusal, belowZero);
    }

    private string SentenceOf(Money amount, Money fee)
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        var values = new Dictionary<string, string>
        {
            ["amount"] = formatter.Amount(amount),
            ["fee"] = formatter.Amount(fee),
            ["from"] = from!.Name,
            ["to"] = to!.Name,
        };
        var movement = localiser.Text(fee.IsZero
            ? MoneyTransferStringKeys.SentencePlain
            : MoneyTransferStringKeys.SentenceFee, values);
        return SettlesIntoChosenBank()
            ? localiser.Text(MoneyTransferStringKeys.SentenceCard, values) + " " + movement
            : movement;
    }

    private void Close()
    {
        IsOpen = false;
        from = null;
        to = null;
        toChosenByPerson = false;
        amountText = string.Empty;
        feeText = string.Empty;
        note = string.Empty;
        refusal = string.Empty;
        refusalAtAmount = false;
        // The page refreshes before Closed fires, so listeners see it already empty and shut.
        Refresh();
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
