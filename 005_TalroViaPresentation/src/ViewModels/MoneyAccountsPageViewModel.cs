/*
 * Drives the money accounts page. LoadAsync reads every account, archived included, and the
 * waiting card settlements; PaintAccounts and PaintSettlements then rebuild the observable
 * collections the view binds to. The chip picks the active or the archived accounts, which are cut
 * into pages of 25 with a same-currency total below them, while below-zero active accounts are
 * listed apart whatever the chip. The add form, the credit switch and settlement approve or skip
 * each call a guarded service, show a refusal on the form or through the notifier, and read
 * everything again after a success. Resolve rebuilds the localised chips and kind choices, keeping
 * the chosen chip by position and the chosen kind by key.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using TalroVia.Application.Finance;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

/// <summary>
/// The money accounts page: the shop's accounts (active or archived, a page at a time, with the all-accounts total),
/// the accounts standing below zero, the card settlements waiting for the owner's approval (approve with the amount
/// received, or skip), the start of adding an account (with the bank accounts a card account can settle into), and
/// the store-credit line.
/// </summary>
[EditionFeature(Feature.MultipleMoneyAccounts)]
public sealed class MoneyAccountsPageViewModel : LocalisedViewModel, IKeyboardScreen
{
    /// <summary>Accounts per table page.</summary>
    public const int PageSize = 25;

    /// <summary>How many recently posted settlements the read brings along with the waiting ones.</summary>
    private const int RecentSettlements = 20;

    /// <summary>
    /// Every read, save, formatter and callback comes through this bundle; several of its members
    /// are optional, and the page hides or skips what is null.
    /// </summary>
    private readonly MoneyAccountsServices services;
    /// <summary>
    /// All accounts from the last read, active and archived alike; Listed filters them for the
    /// chip, and a refused read leaves this empty.
    /// </summary>
    private IReadOnlyList<MoneyAccountRow> accounts = [];
    /// <summary>
    /// The settlements still waiting from the last read, kept so Resolve can repaint them in new
    /// words.
    /// </summary>
    private IReadOnlyList<CardSettlementRecord> waiting = [];
    /// <summary>
    /// Why the last read was refused, or empty; while set, it replaces the empty-table text.
    /// </summary>
    private string refusal = string.Empty;
    /// <summary>
    /// Holds the chip's text, not its index, so Resolve maps it back by position after the words
    /// change.
    /// </summary>
    private string selectedChip = string.Empty;
    /// <summary>
    /// Zero-based page of the listed accounts; PaintAccounts clamps it whenever the list shrinks.
    /// </summary>
    private int accountsPage;
    private bool isAdding;
    /// <summary>
    /// The bank account a new card account settles into; SaveAddAsync sends it only when the new
    /// kind is Card.
    /// </summary>
    private MoneyAccountRow? newSettlesInto;
    /// <summary>
    /// The chosen kind chip; its key decides NewKind, and null reads as Bank.
    /// </summary>
    private ChipOption? newKind;
    private string newName = string.Empty;
    private string addRefusal = string.Empty;
    /// <summary>
    /// The opening balance as typed; it is parsed only on save.
    /// </summary>
    private string newOpening = string.Empty;
    private DateOnly? newOpeningDate;

    public MoneyAccountsPageViewModel(MoneyAccountsServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Strings = new MoneyAccountsStrings(services.Localiser);
        PageKeys = new PageKeys(services.Localiser, "money-accounts", SalesCommand.PageNew);
        // The leave question's discard is CancelAdd, so answering "discard" closes the add form
        // before the waiting step runs.
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, CancelAdd);
        // Builds Chips and KindChoices; nothing has been read yet, so it paints nothing.
        Resolve();
        selectedChip = Chips[0];
    }

    public MoneyAccountsStrings Strings { get; }

    /// <summary>The page's key: a new account.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>Asked before Escape closes the add form over a typed name.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The chord that adds an account, as the keycap on the add button shows it.</summary>
    public string AddAccountShortcut => PageKeys.Label(SalesCommand.PageNew);

    public IValueFormatter Formatter => services.Formatter;

    public string Title => services.Localiser.Text(MoneyAccountsPageStringKeys.Intro);

    public ObservableCollection<MoneyAccountRowViewModel> Rows { get; } = [];
    public ObservableCollection<NegativeAccountItem> NegativeAccounts { get; } = [];
    public ObservableCollection<CardSettlementRowViewModel> WaitingSettlements { get; } = [];

    /// <summary>The all-accounts total under the table; null while nothing is listed.</summary>
    public MoneyAccountRowViewModel? TotalsRow { get; private set; }

    /// <summary>Active and archived, in the operator's language.</summary>
    public IReadOnlyList<string> Chips { get; private set; } = [];

    /// <summary>
    /// Ignores null and the chip already chosen. A new chip goes back to the first page before
    /// repainting, because the old page number may not exist in the other list.
    /// </summary>
    public string SelectedChip
    {
        get => selectedChip;
        set
        {
            if (value is null || selectedChip == value)
                return;
            selectedChip = value;
            accountsPage = 0;
            Notify();
            PaintAccounts();
        }
    }

    /// <summary>
    /// The second chip is the archived one; before Chips is built this is false, so the active list
    /// shows.
    /// </summary>
    private bool ShowsArchived => Chips.Count > 1 && selectedChip == Chips[1];

    /// <summary>The table page shown, from zero.</summary>
    public int AccountsPage
    {
        get => accountsPage;
        set
        {
            // Clamps to the pages that exist: with 60 listed there are 3 pages, so asking for page
            // 7 lands on 2 and asking for -1 lands on 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, AccountsPageCount - 1));
            if (accountsPage == clamped)
                return;
            accountsPage = clamped;
            Notify();
            PaintAccounts();
        }
    }

    /// <summary>
    /// Counts the accounts under the current chip, filtering the full list again on every read.
    /// </summary>
    public int AccountsTotal => Listed().Count();
    /// <summary>
    /// Ceiling division with a floor of one page: 0 listed gives 1, 25 gives 1 and 26 gives 2.
    /// </summary>
    public int AccountsPageCount => Math.Max(1, (AccountsTotal + PageSize - 1) / PageSize);

    /// <summary>
    /// A refused read's reason takes the place of the chip's usual empty text.
    /// </summary>
    public string EmptyText => refusal.Length > 0 ? refusal
        : services.Localiser.Text(ShowsArchived ? MoneyAccountsPageStringKeys.EmptyArchived : MoneyAccountsPageStringKeys.EmptyActive);

    public string Refusal => refusal;

    public bool HasNegativeAccounts => NegativeAccounts.Count > 0;
    /// <summary>
    /// The notice shows exactly when there are below-zero active accounts.
    /// </summary>
    public bool HasNegativeNotice => HasNegativeAccounts;
    public string NegativeNotice => HasNegativeAccounts ? services.Localiser.Text(MoneyAccountsPageStringKeys.NegativeNotice) : string.Empty;

    /// <summary>The way out a below-zero account offers: move money in.</summary>
    public string PutMoneyInWord => services.Localiser.Text(MoneyAccountsPageStringKeys.MoveButton);

    /// <summary>Opens Money, Transfers, where money is moved into a below-zero account.</summary>
    public void OpenTransfers() => services.Open(Navigation.NavigationDestination.MoneyTransfers);

    /// <summary>The note under a below-zero account that money can be moved in.</summary>
    public string FixHint => services.Localiser.Text(MoneyAccountsPageStringKeys.InfoNote);

    public bool ShowsWaitingSettlements => WaitingSettlements.Count > 0;

    /// <summary>Whether store credit is kept on this shop's books, with its liability line.</summary>
    public bool ShowsStoreCredit => services.StoreCreditLiabilityLine is not null;
    /// <summary>
    /// The liability line is asked of the callback on every read of this property; with no callback
    /// it is empty.
    /// </summary>
    public string StoreCreditLine => services.StoreCreditLiabilityLine?.Invoke() ?? string.Empty;
    /// <summary>
    /// The on-or-off callback is optional, and a missing one reads as off.
    /// </summary>
    public string StoreCreditState => Strings[services.StoreCreditIsOn?.Invoke() == true ? "other_store_on" : "other_store_off"];
    public bool ShowsStoreCreditLink => services.OpenStoreCreditSetting is not null;

    /// <summary>Opens the returns setting where store credit is turned on or off.</summary>
    public void OpenStoreCredit() => services.OpenStoreCreditSetting?.Invoke();
    public bool ShowsOtherWays => ShowsStoreCredit;

    /// <summary>The customer-credit way of paying, when the shop has one; its switch shows whether the counter
    /// offers it.</summary>
    private PaymentMethod? CreditMethod =>
        services.Methods().FirstOrDefault(method => method.BehaviourClass == PaymentBehaviourClass.Credit && !method.IsArchived);

    /// <summary>
    /// Credit shows only when an unarchived payment method with the Credit behaviour exists; the
    /// first one found is the one the switch reads and changes.
    /// </summary>
    public bool ShowsCredit => CreditMethod is not null;
    public bool CreditIsOn => CreditMethod?.IsEnabled == true;

    /// <summary>Whoever manages the money accounts turns the counter's credit on or off here.</summary>
    public bool CanChangeCredit => CanAdd;

    /// <summary>Turns the customer-credit way of paying on or off at the counter, and says which it now is.</summary>
    public async Task<bool> SetCreditAsync(bool on)
    {
        // Nothing is saved when there is no credit method, the operator may not manage accounts,
        // or the method is already in the asked state; the state is still announced, so a bound
        // switch reads CreditIsOn again.
        if (CreditMethod is not { } method || !CanChangeCredit || method.IsEnabled == on)
        {
            NotifyCredit();
            return false;
        }
        // Saves a copy of the method that differs only in IsEnabled.
        var outcome = await services.SaveMethod.InvokeAsync(services.Actors.BeginActionAs(), method with { IsEnabled = on })
            .ConfigureAwait(true);
        // Counts as applied only when the guard let the call run and the save itself answered
        // Applied.
        bool applied = outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == PaymentMethodSaveVerdict.Applied;
        if (applied)
        {
            services.Notifier?.Info(Strings[on ? "notice_credit_on" : "notice_credit_off"]);
            // Listeners for payment method changes are told only after a save that applied.
            services.PaymentMethodsChanged?.Invoke();
        }
        else
        {
            services.Notifier?.Warning(services.Localiser.Text(MoneyAccountsPageStringKeys.Refused));
        }
        // Announced either way, so after a refusal the switch shows the stored state again.
        NotifyCredit();
        return applied;
    }

    private void NotifyCredit()
    {
        Notify(nameof(CreditIsOn));
        Notify(nameof(CreditState));
    }

    public string CreditState => Strings[CreditIsOn ? "notice_credit_on" : "notice_credit_off"];

    // ----- adding an account ------------------------------------------------------------------------

    public bool CanAdd => services.Actors.BeginActionAs().Permissions.Has(Permissions.FinanceAccountManage);

    /// <summary>The add-account form is open.</summary>
    public bool IsAdding => isAdding;

    /// <summary>The active bank accounts a new card account can settle into.</summary>
    public IReadOnlyList<MoneyAccountRow> SettlementAccounts =>
        [.. accounts.Where(account => account.Kind == AccountKind.Bank && account.Status == AccountStatus.Active)];

    /// <summary>
    /// With the Card kind chosen, exactly one of these two holds: the picker when an active bank
    /// account exists, otherwise the note that none does.
    /// </summary>
    public bool ShowsSettlesInto => isAdding && NewKind == AccountKind.Card && SettlementAccounts.Count > 0;
    public bool HasNoSettlementAccounts => isAdding && NewKind == AccountKind.Card && SettlementAccounts.Count == 0;

    /// <summary>The kinds an account can be added as.</summary>
    public IReadOnlyList<ChipOption> KindChoices { get; private set; } = [];

    public bool IsKindChoiceVisible => isAdding;

    /// <summary>The kind the new account is added as; a card account also names the bank it settles into.</summary>
    public ChipOption? SelectedKindChoice
    {
        get => newKind;
        set
        {
            // Compares by reference, so only a choice object other than the one held counts as a
            // change.
            if (value is null || ReferenceEquals(newKind, value))
                return;
            newKind = value;
            NotifyAdding();
        }
    }

    /// <summary>
    /// The keys match the choices Resolve builds; a missing choice or any other key reads as Bank.
    /// </summary>
    private AccountKind NewKind => newKind?.Key switch
    {
        "cash" => AccountKind.Cash,
        "card" => AccountKind.Card,
        "wallet" => AccountKind.Wallet,
        _ => AccountKind.Bank,
    };

    /// <summary>The new account's name.</summary>
    public string NewName
    {
        get => newName;
        set
        {
            // Null from the view is stored as empty, so SaveAddAsync can trim the name without a
            // null check.
            newName = value ?? string.Empty;
            Notify();
        }
    }

    /// <summary>What the new account held on its opening date, as typed; blank is none.</summary>
    public string NewOpening
    {
        get => newOpening;
        set
        {
            newOpening = value ?? string.Empty;
            Notify();
        }
    }

    /// <summary>The date of the new account's opening balance.</summary>
    public DateOnly? NewOpeningDate
    {
        get => newOpeningDate;
        set
        {
            newOpeningDate = value;
            Notify();
        }
    }

    /// <summary>How the opening date is typed and read, in the shop's own date form.</summary>
    public TalroVia.Core.Input.IInputRule DateRule => TalroVia.Application.Input.InputRules.Date(services.Formatter.Profile);

    /// <summary>Why the new account was not added, or empty.</summary>
    public string AddRefusal => addRefusal;
    public bool HasAddRefusal => addRefusal.Length > 0;

    /// <summary>The account the new one settles into; the picker sets it.</summary>
    public object? NewSettlesInto
    {
        get => newSettlesInto;
        set
        {
            // The picker hands over an object: anything that is not a MoneyAccountRow clears the
            // choice, and an equal row raises no change.
            var next = value as MoneyAccountRow?;
            if (Nullable.Equals(newSettlesInto, next))
                return;
            newSettlesInto = next;
            Notify();
            Notify(nameof(PickerText));
        }
    }

    public string PickerText => newSettlesInto?.Name ?? string.Empty;

    /// <summary>Opens the add-account form, with the first bank account as where a card account settles.</summary>
    public void BeginAdd()
    {
        // Without the manage permission, the form never opens.
        if (!CanAdd)
            return;
        isAdding = true;
        // Defaults to the first active bank account, or to none when the shop has none.
        newSettlesInto = SettlementAccounts.Count > 0 ? SettlementAccounts[0] : null;
        // The form starts on the Bank kind, looked up by its key.
        newKind = KindChoices.FirstOrDefault(choice => choice.Key == "bank");
        newName = string.Empty;
        newOpening = string.Empty;
        // The opening date starts at the business's today.
        newOpeningDate = services.Today();
        addRefusal = string.Empty;
        NotifyAdding();
    }

    /// <summary>
    /// Closes the form and drops the settlement choice and the refusal; the typed name and opening
    /// stay until BeginAdd clears them.
    /// </summary>
    public void CancelAdd()
    {
        isAdding = false;
        newSettlesInto = null;
        addRefusal = string.Empty;
        NotifyAdding();
    }

    /// <summary>Adds the account the form holds; a refusal stays on the form with its reason.</summary>
    public async Task<bool> SaveAddAsync()
    {
        // A save with no open form does nothing.
        if (!isAdding)
            return false;
        var kind = NewKind;
        Money? opening = null;
        // A blank opening sends no balance at all; anything else must parse as an amount, or the
        // form shows its reason and nothing is sent.
        if (newOpening.Trim().Length > 0)
        {
            if (!services.Formatter.TryParseAmount(newOpening.Trim(), out Money typed))
            {
                addRefusal = services.Localiser.Text(MoneyAccountsPageStringKeys.OpeningInvalid);
                NotifyAdding();
                return false;
            }
            opening = typed;
        }
        // Sent with Guid.Empty as the uid. Only a Card sends its settle-into account; other kinds
        // send none, even when one was picked earlier.
        var outcome = await services.Save.InvokeAsync(services.Actors.BeginActionAs(),
            new SaveAccount(Guid.Empty, newName, kind, string.Empty, string.Empty,
                SettlesIntoUid: kind == AccountKind.Card ? newSettlesInto?.Uid : null, OpeningBalance: opening,
                OpeningDate: newOpeningDate)).ConfigureAwait(true);
        // A guard refusal reads as permission denied; otherwise RefusalFor turns the save's
        // verdict into a reason key, and a null key means the account was added.
        var refused = outcome.Verdict != GuardVerdict.Executed ? MoneyAccountsPageStringKeys.PermissionDenied
            : MoneyAccountStringKeys.RefusalFor(outcome.Result.Verdict);
        if (refused is { } key)
        {
            addRefusal = services.Localiser.Text(key);
            NotifyAdding();
            return false;
        }
        // The notice names the account by its trimmed name.
        services.Notifier?.Info(services.Localiser.Text(MoneyAccountsPageStringKeys.NoticeAdded, Args(("name", newName.Trim()))));
        services.PaymentMethodsChanged?.Invoke();
        // The form closes before the reload, so the new list paints with the add controls hidden.
        CancelAdd();
        await LoadAsync().ConfigureAwait(true);
        return true;
    }

    // ----- reading ----------------------------------------------------------------------------------

    /// <summary>Reads the accounts (archived included, the chips split them) and the waiting card settlements.</summary>
    public async Task LoadAsync()
    {
        var actor = services.Actors.BeginActionAs();
        // Asks for archived accounts as well, so switching chips needs no new read.
        var outcome = await services.Accounts.InvokeAsync(actor, true).ConfigureAwait(true);
        // On a refusal the list empties and the reason becomes the empty-table text, so
        // PaintAccounts shows no rows and no total.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            accounts = [];
            refusal = services.Localiser.Text(outcome.Verdict == GuardVerdict.PermissionDenied
                ? MoneyAccountsPageStringKeys.PermissionDenied
                : MoneyAccountsPageStringKeys.Refused);
        }
        else
        {
            accounts = outcome.Result ?? [];
            refusal = string.Empty;
        }
        PaintAccounts();

        // Settlements are read only when the page has that service; a refused read empties the
        // waiting list rather than keeping the old rows.
        if (services.ViewSettlements is { } view)
        {
            // Up to 20 recently posted settlements come along with the waiting ones, but only the
            // waiting list is kept.
            var settlements = await view.InvokeAsync(actor, RecentSettlements).ConfigureAwait(true);
            waiting = settlements.Verdict == GuardVerdict.Executed ? settlements.Result.Waiting : [];
            PaintSettlements();
        }
    }

    /// <summary>Approves a waiting settlement with the amount typed as received (blank: the expected amount).</summary>
    public async Task<bool> ApproveAsync(CardSettlementRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Without an approve service, the call does nothing.
        if (services.ApproveSettlement is not { } approve)
            return false;

        Money? received = null;
        // A blank received amount sends none; an unreadable one warns through the notifier and
        // sends nothing.
        if (row.ReceivedText.Trim().Length > 0)
        {
            if (!services.Formatter.TryParseAmount(row.ReceivedText.Trim(), out Money typed))
            {
                services.Notifier?.Warning(services.Localiser.Text(MoneyCardSettlementStringKeys.ReceivedUnreadable));
                return false;
            }
            received = typed;
        }

        var outcome = await approve.InvokeAsync(services.Actors.BeginActionAs(),
            new ApproveCardSettlement(row.Source.Uid, received)).ConfigureAwait(true);
        return await SettledAsync(outcome, MoneyCardSettlementStringKeys.Approved).ConfigureAwait(true);
    }

    /// <summary>Skips a waiting settlement; it leaves the waiting list.</summary>
    public async Task<bool> SkipAsync(CardSettlementRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (services.SkipSettlement is not { } skip)
            return false;
        var outcome = await skip.InvokeAsync(services.Actors.BeginActionAs(), new SkipCardSettlement(row.Source.Uid)).ConfigureAwait(true);
        return await SettledAsync(outcome, MoneyCardSettlementStringKeys.Skipped).ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by approve and skip. A guard refusal and a refused settlement each warn and return
    /// false; only an applied one announces itself, tells the card-settings listeners and reads
    /// again.
    /// </summary>
    private async Task<bool> SettledAsync(GuardedOutcome<CardSettlementOutcome> outcome, ResourceKey done)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            services.Notifier?.Warning(services.Localiser.Text(MoneyCardSettlementStringKeys.NotPermitted));
            return false;
        }
        if (outcome.Result.Verdict != CardSettlementVerdict.Applied)
        {
            // A verdict with no reason of its own falls back to the general refusal.
            var key = MoneyCardSettlementStringKeys.RefusalFor(outcome.Result.Verdict) ?? MoneyCardSettlementStringKeys.RefusedUnknown;
            services.Notifier?.Warning(services.Localiser.Text(key));
            return false;
        }
        services.Notifier?.Info(services.Localiser.Text(done));
        services.CardSettingsChanged?.Invoke();
        // The settlement moved money between accounts: both lists read again.
        await LoadAsync().ConfigureAwait(true);
        return true;
    }

    // ----- painting ---------------------------------------------------------------------------------

    private IEnumerable<MoneyAccountRow> Listed() =>
        accounts.Where(account => (account.Status == AccountStatus.Archived) == ShowsArchived);

    /// <summary>
    /// Rebuilds the table page, the total and the below-zero list from the accounts in memory, then
    /// announces every figure that depends on them.
    /// </summary>
    private void PaintAccounts()
    {
        var listed = Listed().ToList();
        // Clamped again because a new read or chip may leave fewer pages: with 30 listed and page
        // 2 shown, the page falls back to 1.
        accountsPage = Math.Clamp(accountsPage, 0, Math.Max(0, AccountsPageCount - 1));

        Rows.Clear();
        // Page 1 of 60 listed skips 25 accounts and takes the next 25, the 26th to the 50th.
        foreach (var account in listed.Skip(accountsPage * PageSize).Take(PageSize))
            Rows.Add(RowOf(account));

        // The total covers every listed account under the chip, not just the page shown.
        TotalsRow = listed.Count == 0 ? null : TotalOf(listed);

        NegativeAccounts.Clear();
        // Below-zero accounts come from all active accounts, whichever chip is shown.
        foreach (var account in accounts.Where(account => account.Status == AccountStatus.Active && account.Balance.IsNegative))
        {
            // An item offers funding only when the page has a funding service, and moving money
            // only when the transfers page can be opened.
            NegativeAccounts.Add(new NegativeAccountItem(account.Uid,
                account.Name + " " + services.Formatter.Amount(account.Balance),
                CanFund: services.Funding is not null,
                CanMove: services.CanOpen(Navigation.NavigationDestination.MoneyTransfers)));
        }

        Notify(nameof(TotalsRow));
        Notify(nameof(AccountsPage));
        Notify(nameof(AccountsTotal));
        Notify(nameof(AccountsPageCount));
        Notify(nameof(EmptyText));
        Notify(nameof(Refusal));
        Notify(nameof(HasNegativeAccounts));
        Notify(nameof(HasNegativeNotice));
        Notify(nameof(NegativeNotice));
        // The settlement accounts under the add form also depend on the accounts, so the add
        // form's properties are announced too.
        NotifyAdding();
    }

    /// <summary>
    /// Builds one row per waiting settlement: its title, figures, due day and, for a card that
    /// holds less, a note.
    /// </summary>
    private void PaintSettlements()
    {
        WaitingSettlements.Clear();
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        foreach (var record in waiting)
        {
            string title = localiser.Text(MoneyCardSettlementStringKeys.RowTitle, Args(
                ("card", record.CardAccountName), ("bank", record.BankAccountName), ("day", formatter.BusinessDate(record.SaleDay))));
            // Net is gross less fee: a gross of 100.00 and a fee of 2.50 show a net of 97.50, and
            // that same net, in editable form, goes to the row as its last argument.
            string figures = localiser.Text(MoneyCardSettlementStringKeys.RowFigures, Args(
                ("gross", formatter.Amount(record.Gross)), ("fee", formatter.Amount(record.Fee)),
                ("net", formatter.Amount(record.Gross - record.Fee))));
            string due = localiser.Text(MoneyCardSettlementStringKeys.RowDue, Args(("day", formatter.BusinessDate(record.DueDay))));
            // Only the CardHoldsLess reason gets a note; any other reason leaves it empty.
            string reason = record.Reason == CardSettlementReason.CardHoldsLess
                ? localiser.Text(MoneyCardSettlementStringKeys.RowHoldsLess)
                : string.Empty;
            WaitingSettlements.Add(new CardSettlementRowViewModel(record, title, figures, due, reason,
                formatter.Editable(record.Gross - record.Fee)));
        }
        Notify(nameof(ShowsWaitingSettlements));
    }

    private MoneyAccountRowViewModel RowOf(MoneyAccountRow account)
    {
        var localiser = services.Localiser;
        return new MoneyAccountRowViewModel(
            account.Uid,
            account.Name,
            account.Detail,
            localiser.Text(KindKey(account.Kind)),
            IconOf(account.Kind),
            account.UsedAtCounter ? account.MethodName : localiser.Text(MoneyAccountsPageStringKeys.CounterOff),
            account.UsedAtCounter,
            LastOf(account.LastMovement),
            services.Formatter.Amount(account.Balance),
            account.Balance.IsNegative,
            IsTotal: false);
    }

    /// <summary>
    /// Needs at least one account, which PaintAccounts ensures. It sums in the first account's
    /// currency and leaves out balances in any other: 100 EUR, 50 USD and -20 EUR total 80 EUR.
    /// </summary>
    private MoneyAccountRowViewModel TotalOf(IReadOnlyList<MoneyAccountRow> listed)
    {
        Money total = listed[0].Balance;
        foreach (var account in listed.Skip(1).Where(account => account.Balance.Currency == total.Currency))
            total += account.Balance;
        return new MoneyAccountRowViewModel(Guid.Empty, services.Localiser.Text(MoneyAccountsPageStringKeys.TotalRow),
            string.Empty, string.Empty, AccountKindIcon.Other, string.Empty, false, string.Empty,
            services.Formatter.Amount(total), total.IsNegative, IsTotal: true);
    }

    /// <summary>
    /// Names the business day of the last movement: no movement gives "never", today and yesterday
    /// get their words, and any earlier day its date.
    /// </summary>
    private string LastOf(DateTimeOffset? last)
    {
        if (last is not { } at)
            return services.Localiser.Text(MoneyAccountsPageStringKeys.LastNever);
        var day = services.DayOf(at);
        var today = services.Today();
        return day == today ? services.Localiser.Text(MoneyAccountsPageStringKeys.LastToday)
            : day == today.AddDays(-1) ? services.Localiser.Text(MoneyAccountsPageStringKeys.LastYesterday)
            : services.Formatter.BusinessDate(day);
    }

    private static ResourceKey KindKey(AccountKind kind) => kind switch
    {
        AccountKind.Cash => MoneyAccountsPageStringKeys.KindCash,
        AccountKind.Bank => MoneyAccountsPageStringKeys.KindBank,
        AccountKind.Card => MoneyAccountsPageStringKeys.KindCard,
        AccountKind.Wallet => MoneyAccountsPageStringKeys.KindWallet,
        _ => MoneyAccountsPageStringKeys.KindOther,
    };

    private static AccountKindIcon IconOf(AccountKind kind) => kind switch
    {
        AccountKind.Cash => AccountKindIcon.Cash,
        AccountKind.Bank => AccountKindIcon.Bank,
        AccountKind.Card => AccountKindIcon.Card,
        AccountKind.Wallet => AccountKindIcon.Wallet,
        _ => AccountKindIcon.Other,
    };

    /// <summary>
    /// Keys compare ordinally, and a name given twice makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    protected override void Resolve()
    {
        // Remembers by position whether the archived chip was chosen, because the chip's text
        // changes with the words; before Chips exists this is 0.
        int chip = Chips.Count > 1 && selectedChip == Chips[1] ? 1 : 0;
        Chips =
        [
            services.Localiser.Text(MoneyAccountsPageStringKeys.ChipActive),
            services.Localiser.Text(MoneyAccountsPageStringKeys.ChipArchived),
        ];
        selectedChip = Chips[chip];
        string kindKey = newKind?.Key ?? string.Empty;
        KindChoices =
        [
            new ChipOption("bank", services.Localiser.Text(MoneyAccountsPageStringKeys.KindBank)),
            new ChipOption("card", services.Localiser.Text(MoneyAccountsPageStringKeys.KindCard)),
            new ChipOption("wallet", services.Localiser.Text(MoneyAccountsPageStringKeys.KindWallet)),
            new ChipOption("cash", services.Localiser.Text(MoneyAccountsPageStringKeys.KindCash)),
        ];
        // The chosen kind is found again by key among the new choice objects; with none chosen, it
        // stays null.
        newKind = KindChoices.FirstOrDefault(choice => choice.Key == kindKey);
        // Repaints only what has already been read, so the rows take the new words.
        if (accounts.Count > 0)
            PaintAccounts();
        if (waiting.Count > 0)
            PaintSettlements();
    }

    /// <summary>
    /// Announces every property of the add form at once, since several of them depend on isAdding,
    /// the kind and the accounts.
    /// </summary>
    private void NotifyAdding()
    {
        Notify(nameof(IsAdding));
        Notify(nameof(IsKindChoiceVisible));
        Notify(nameof(KindChoices));
        Notify(nameof(SelectedKindChoice));
        Notify(nameof(NewName));
        Notify(nameof(NewOpening));
        Notify(nameof(NewOpeningDate));
        Notify(nameof(AddRefusal));
        Notify(nameof(HasAddRefusal));
        Notify(nameof(SettlementAccounts));
        Notify(nameof(ShowsSettlesInto));
        Notify(nameof(HasNoSettlementAccounts));
        Notify(nameof(NewSettlesInto));
        Notify(nameof(PickerText));
    }
}
