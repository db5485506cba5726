using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Reporting;
using TalroVia.Core.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using Customer = TalroVia.Domain.Customers.Customer;
using BalanceDirection = TalroVia.Presentation.Views.BalanceDirection;
using LedgerDirection = TalroVia.Domain.Customers.BalanceDirection;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One customer's whole account: who they are, what they owe, the entries
/// they have taken and paid (one bounded read, shown a page at a time), and
/// the things worth doing from here: receive money, edit the credit limit,
/// refund credit, change group, void a payment or refund, and print.
/// </summary>
[EditionFeature(Feature.BrarivanCredit)]
public sealed partial class CustomerAccountViewModel : LocalisedViewModel
{
    /// <summary>The entries asked for at most in one read; a longer account
    /// shows the truncation notice.</summary>
    public const int AccountPageSize = 500;

    /// <summary>An unpaid bill older than this many days is worded as
    /// overdue.</summary>
    public const int OverdueDays = 30;

    /// <summary>The rows shown on one page of the table.</summary>
    public const int LinesPageSize = 25;

    private readonly KhataService khata;
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore? groups;
    private readonly IActorSource actors;
    private readonly TalroVia.Application.Security.IPermissionSet permissions;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<CustomerIntent, bool> route;
    private readonly INotifier? notifier;
    private readonly Currency currency;
    private readonly CreditLimitResolver? limits;

    private Customer? customer;
    private EffectiveCreditLimit? limitInForce;
    private Khata? read;
    private DateOnly? from;
    private DateOnly? to;
    private int generation;
    private AccountLineViewModel? voiding;
    private bool posting;
    private AccountOptionViewModel? correctPurpose;
    private readonly List<AccountLineViewModel> allLines = [];
    private int linePage;
    private bool linesOldestFirst;
    private bool wasPanelOpen;
    private LedgerBalance current;

    /// <summary>The account view was closed.</summary>
    public event EventHandler? Closed;

    /// <summary>Something committed from this page: the account and any
    /// list showing it are stale.</summary>
    public event EventHandler<Guid>? Changed;

    /// <summary>The shell should open the edit form for this record.</summary>
    public event EventHandler<Guid>? EditRequested;

    /// <summary>The shell should open this customer's history.</summary>
    public event EventHandler<Guid>? HistoryRequested;

    /// <summary>A dialog or drawer opened or closed.</summary>
    public event EventHandler? DialogChanged;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public CustomerAccountViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        KhataService khata,
        ICustomerStore customers,
        ICustomerGroupStore? groups,
        IActorSource actors,
        TalroVia.Application.Security.IPermissionSet permissions,
        Currency currency,
        Func<DateTimeOffset> now,
        Func<CustomerIntent, bool> route,
        INotifier? notifier,
        CreditLimitResolver? limits)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(khata);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(route);
        Localiser = localiser;
        Formatter = formatter;
        this.khata = khata;
        this.customers = customers;
        this.groups = groups;
        this.actors = actors;
        this.permissions = permissions;
        this.currency = currency;
        this.now = now;
        this.route = route;
        this.notifier = notifier;
        this.limits = limits;
        Lines = [];
        TablePageSize = LinesPageSize;
        CorrectDirections = [];
        CorrectPurposes = [];
        VoidReasonField = new InputField(InputRules.For(InputKind.FreeText), localiser, isRequired: true);
        // A typed reason enables the confirm and clears its prompt.
        VoidReasonField.PropertyChanged += (_, _) => { Notify(nameof(CanConfirmVoid)); Notify(nameof(VoidDisabledReason)); };
        CorrectAmountField = new InputField(InputRules.Money(formatter.Profile), localiser, isRequired: true);
        CorrectNoteField = new InputField(InputRules.For(InputKind.FreeText), localiser, isRequired: true);
        // The statement period starts on any date, so an opened account shows whole until a range is chosen.
        Duration = new DurationPickerViewModel(localiser, formatter, () => DateOnly.FromDateTime(formatter.TimeZone.ToBusinessLocal(now()).DateTime), () => DayOfWeek.Monday, null,
            [ReportPreset.Today, ReportPreset.Last7Days, ReportPreset.Last30Days, ReportPreset.ThisMonth, ReportPreset.PreviousMonth],
            ReportPreset.Last30Days, null, null, null, startsOnAnyDate: true);
        // A range applied in the picker reads the account over it.
        Duration.Applied += (_, _) => _ = ShowRangeAsync();
        // Words are resolved once here, so the page reads in the operator's language before its first open.
        Resolve();
    }

    public bool IsOpen { get; private set; }

    public Guid CustomerUid { get; private set; }

    /// <summary>Who, for the surface's page title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The customer's group name; empty when there is none.</summary>
    public string Badge { get; private set; } = string.Empty;

    /// <summary>The customer's first phone number, when the actor may see it.</summary>
    public string Aside { get; private set; } = string.Empty;

    /// <summary>The headline sentence that says which way the balance goes.</summary>
    public string Sentence { get; private set; } = string.Empty;

    /// <summary>The balance.</summary>
    public string Figure { get; private set; } = string.Empty;

    /// <summary>Which way <see cref="Figure"/> goes.</summary>
    public BalanceDirection FigureDirection { get; private set; }

    /// <summary>The currency mark shown beside the money columns.</summary>
    public string CurrencyMark => MoneyAffix.From(Formatter).Text;

    // ── Identity card ─────────────────────────────────────────────────────

    /// <summary>Credit limit, available credit, oldest unpaid bill and last
    /// payment.</summary>
    public ObservableCollection<IdentityCell> Facts { get; } = [];

    // ── Timeline ──────────────────────────────────────────────────────────

    /// <summary>The rows of the current page.</summary>
    public BatchCollection<AccountLineViewModel> Lines { get; }

    /// <summary>Which column the rows are ordered by.</summary>
    public string? SortColumn { get; set; }

    /// <summary>Newest first (descending) or oldest first (ascending).</summary>
    public ListSortDirection SortDirection
    {
        get => linesOldestFirst ? ListSortDirection.Ascending : ListSortDirection.Descending;
        set => SortLines(value);
    }

    /// <summary>Reverses the rows when the direction changes and goes back
    /// to the first page.</summary>
    public void SortLines(ListSortDirection direction)
    {
        var oldestFirst = direction == ListSortDirection.Ascending;
        if (oldestFirst == linesOldestFirst) return;
        linesOldestFirst = oldestFirst;
        // The loaded rows are reversed in place rather than re-read, since the read holds the
        // whole set that was loaded.
        allLines.Reverse();
        linePage = 0;
        ShowLinesPage();
        Notify(nameof(SortDirection));
        Notify(nameof(PageIndex));
    }

    public int TablePageSize { get; }

    public int PageIndex
    {
        get => linePage;
        set
        {
            // The page is clamped to the valid range; PageCount is at least 1, so an empty list
            // still clamps to page 0.
            var page = Math.Clamp(value, 0, PageCount - 1);
            if (page == linePage) return;
            linePage = page;
            ShowLinesPage();
            Notify(nameof(PageIndex));
        }
    }

    /// <summary>
    /// Ceiling division: 26 rows at 25 per page gives 2 pages, and 0 rows still gives 1 page.
    /// </summary>
    public int PageCount => Math.Max(1, (allLines.Count + LinesPageSize - 1) / LinesPageSize);

    public int TotalRows => allLines.Count;

    public TalroVia.Presentation.Views.TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>Shown when the account has no entries.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>Shown when the read hit <see cref="AccountPageSize"/>; empty
    /// when the page is complete.</summary>
    public string TruncatedText { get; private set; } = string.Empty;

    public bool IsTruncated => TruncatedText.Length > 0;

    /// <summary>The balance at the start of a chosen range; empty for the
    /// whole account.</summary>
    public string OpeningText { get; private set; } = string.Empty;

    /// <summary>The balance at the end of a chosen range; empty for the
    /// whole account.</summary>
    public string ClosingText { get; private set; } = string.Empty;

    public string Notice { get; private set; } = string.Empty;

    public bool HasNotice => Notice.Length > 0;

    public bool IsBusy { get; private set; }

    /// <summary>The range picker for the statement period.</summary>
    public DurationPickerViewModel Duration { get; }

    /// <summary>Opens the receive-money drawer, when assigned.</summary>
    public Func<Guid, Task>? ReceiveMoney { get; set; }

    /// <summary>Opens the credit-limit drawer, when assigned.</summary>
    public Func<Guid, Task>? EditCreditLimit { get; set; }

    /// <summary>Opens the refund drawer, when assigned.</summary>
    public Func<Guid, Task>? RefundCredit { get; set; }

    /// <summary>Moves this account into a customer group, when assigned.</summary>
    public Func<Guid, Task>? ChangeGroup { get; set; }

    /// <summary>Whether group changes are offered; offered when unset.</summary>
    public Func<bool>? ChangeGroupOffered { get; set; }

    /// <summary>Whether the current actor can receive money on this
    /// account.</summary>
    public bool CanReceiveMoney =>
        ReceiveMoney is not null && customer is { IsWalkIn: false }
        && permissions.Has(Permissions.CustomerReceivePayment);

    /// <summary>Whether credit can be paid back: the balance is in the
    /// customer's favour.</summary>
    public bool CanRefundCredit =>
        RefundCredit is not null && RefundMoneyPanel?.CanRefund == true
        && customer is { IsWalkIn: false } && current.Direction == LedgerDirection.ShopOwes;

    /// <summary>Whether the current actor can edit this account's credit
    /// limit.</summary>
    public bool CanEditCreditLimit =>
        EditCreditLimit is not null && customer is { IsWalkIn: false }
        && permissions.Has(Permissions.CustomerEditCredit);

    /// <summary>Whether "Change group" is offered: the groups edition, a
    /// real account, and the customer-edit permission.</summary>
    public bool CanChangeGroup =>
        ChangeGroup is not null
        && Core.Editions.EditionFeatures.Has(Core.Editions.Feature.CustomerGroups)
        && customer is { IsWalkIn: false }
        && permissions.Has(Permissions.CustomerEdit)
        && (ChangeGroupOffered?.Invoke() ?? true);

    /// <summary>Whether the current actor may correct the account.</summary>
    public bool CanCorrect => customer is { IsWalkIn: false }
        && permissions.Has(Permissions.CustomerAdjustLedger);

    /// <summary>Whether the Print action is offered.</summary>
    public bool CanPrint => IsOpen;

    /// <summary>Opens the receive-money drawer.</summary>
    public Task ReceiveMoneyAsync() => CanReceiveMoney ? ReceiveMoney!(CustomerUid) : Task.CompletedTask;

    /// <summary>Opens the refund drawer.</summary>
    public Task RefundCreditAsync() => CanRefundCredit ? RefundCredit!(CustomerUid) : Task.CompletedTask;

    /// <summary>Opens the limit drawer.</summary>
    public Task EditCreditLimitAsync() => CanEditCreditLimit ? EditCreditLimit!(CustomerUid) : Task.CompletedTask;

    /// <summary>Opens the group drawer.</summary>
    public Task ChangeGroupAsync() => CanChangeGroup ? ChangeGroup!(CustomerUid) : Task.CompletedTask;

    /// <summary>Asks the shell to open this customer's edit form.</summary>
    public void EditDetails()
    {
        if (IsOpen) EditRequested?.Invoke(this, CustomerUid);
    }

    /// <summary>Asks the shell to open this customer's history.</summary>
    public void SeeHistory()
    {
        if (IsOpen) HistoryRequested?.Invoke(this, CustomerUid);
    }

    /// <summary>"See this customer's history".</summary>
    public string SeeHistoryLabel
        => Localiser.Text(CustomerHistoryStringKeys.SeeHistory);

    /// <summary>Whether the history can be opened; assigned by the shell.</summary>
    public bool CanSeeHistory { get; internal set; }

    /// <summary>Asks the shell to print this account's statement for the
    /// chosen range.</summary>
    public bool Print()
        => IsOpen && route(CustomerIntent.Statement(CustomerUid, from, to));

    public void Close()
    {
        // The generation bump drops any read still in flight.
        generation++;
        // The page is marked closed before the dialogs close, so a drawer that commits while
        // closing does not start a re-read.
        IsOpen = false;
        CloseDialog();
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens this customer's whole account.</summary>
    public Task OpenAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        CustomerUid = uid;
        // Opening a customer always starts from the whole account on the first page, whatever
        // range the previous customer had.
        from = to = null;
        linePage = 0;
        Duration.Reset();
        CloseDialog();
        IsOpen = true;
        return ReadAsync(cancellationToken);
    }

    /// <summary>Whether the account is read over a chosen range rather than whole.</summary>
    private bool HasRange => from is not null || to is not null;

    /// <summary>The void overlay's title and confirm label: a refund's own words when a refund is voided.</summary>
    private void ApplyVoidWords()
    {
        bool refund = voiding?.RefundUid is not null;
        VoidTitle = Localiser.Text(refund ? CreditRefundStringKeys.VoidTitle : CustomerPageStringKeys.VoidTitle);
        VoidConfirmLabel = Localiser.Text(refund ? CreditRefundStringKeys.VoidConfirm : CustomerPageStringKeys.VoidConfirm);
    }

    /// <summary>Re-reads the open account.</summary>
    public Task ReloadAsync(CancellationToken cancellationToken = default)
        => IsOpen ? ReadAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>Reads the account for the range chosen in
    /// <see cref="Duration"/>.</summary>
    public Task ShowRangeAsync(CancellationToken cancellationToken = default)
    {
        from = Duration.IsAnyDate ? null : Duration.Selection.Range.From;
        to = Duration.IsAnyDate ? null : Duration.Selection.Range.To;
        linePage = 0;
        return ReadAsync(cancellationToken);
    }

    /// <summary>Undoes the custom range: back to the whole account.</summary>
    public Task ShowWholeAccountAsync(CancellationToken cancellationToken = default)
    {
        from = to = null;
        linePage = 0;
        Duration.Reset();
        return ReadAsync(cancellationToken);
    }

    // ── Void overlay ─────────────────────────────────────────────────────

    /// <summary>Whether the void overlay is open.</summary>
    public bool IsVoidOpen => voiding is not null;

    /// <summary>What is being voided, in words. Empty until a void begins.</summary>
    public string VoidSubtitle { get; private set; } = string.Empty;

    /// <summary>Why this is being taken back.</summary>
    public InputField VoidReasonField { get; }

    /// <summary>Confirm is enabled once a reason is typed and nothing is
    /// posting.</summary>
    public bool CanConfirmVoid => !posting && VoidReasonField.Text.Trim().Length > 0;

    /// <summary>Why <see cref="CanConfirmVoid"/> is false right now; empty
    /// while it is true.</summary>
    public string VoidDisabledReason => CanConfirmVoid
        ? string.Empty
        : Localiser.Text(CustomersStringKeys.RefusedReasonRequired);

    /// <summary>"Required".</summary>
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    /// <summary>A refusal shown on the open overlay. Empty while clean.</summary>
    public string DialogError { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="DialogError"/> is showing.</summary>
    public bool HasDialogError => DialogError.Length > 0;

    /// <summary>Begins voiding a row that allows it. Opening it closes the
    /// correct overlay.</summary>
    public void BeginVoid(AccountLineViewModel line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (!line.CanVoid) return;
        voiding = line;
        IsCorrectOpen = false;
        DialogError = string.Empty;
        VoidReasonField.Clear();
        ApplyVoidWords();
        VoidSubtitle = line.RefundUid is null
            ? Localiser.Text(CustomerPageStringKeys.VoidSubtitle, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = line.YouGot,
                ["date"] = line.Date,
            })
            : Localiser.Text(CreditRefundStringKeys.VoidSubtitle, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = Title,
                ["amount"] = line.YouGave,
                ["date"] = line.Date,
            });
        RaiseDialog();
    }

    /// <summary>Confirms the overlay's own row — payment or refund.</summary>
    public async Task ConfirmVoidAsync(CancellationToken cancellationToken = default)
    {
        // A row with a refund uid goes to the refund void path; any other row goes to the payment
        // void path.
        if (voiding?.RefundUid is not null) _ = await VoidRefundAsync(cancellationToken).ConfigureAwait(true);
        else _ = await VoidAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Voids the refund row the overlay is showing. Refused when
    /// no refund row is open, a post is running or there is no refund
    /// service; a blank reason is refused on the field.</summary>
    public async Task<CustomerRefundVerdict> VoidRefundAsync(CancellationToken cancellationToken = default)
    {
        // The posting flag refuses a second confirm while a void is in flight, so a double press
        // cannot post twice.
        if (voiding?.RefundUid is not { } refundUid || posting
            || khata.Refunds is not { } refunds)
            return CustomerRefundVerdict.UnknownRefund;
        if (!InputForm.Check(VoidReasonField))
            return CustomerRefundVerdict.ReasonRequired;

        posting = true;
        try
        {
            var actor = actors.BeginActionAs();
            var reason = VoidReasonField.Text;
            // The refund void runs off the UI thread, and the await resumes on the UI context
            // before the overlay is updated.
            var outcome = await Task
                .Run(() => refunds.Void.InvokeAsync(actor, new VoidCustomerRefund(refundUid, reason), cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                DialogError = CreditRefusals.For(outcome.Verdict, Localiser, CoordinatorStanding.Solo);
                Notify(string.Empty);
                return CustomerRefundVerdict.UnknownRefund;
            }
            var verdict = outcome.Result!.Verdict;
            if (verdict != CustomerRefundVerdict.Recorded)
            {
                if (verdict == CustomerRefundVerdict.ReasonRequired)
                    VoidReasonField.Refuse(Localiser.Text(CustomersStringKeys.RefusedReasonRequired));
                else
                {
                    DialogError = Localiser.Text(verdict switch
                    {
                        CustomerRefundVerdict.AlreadyVoided => CreditRefundStringKeys.VoidRefusedAlready,
                        CustomerRefundVerdict.UnknownRefund => CreditRefundStringKeys.VoidRefusedUnknown,
                        CustomerRefundVerdict.NoNumberingSeries => CreditRefundStringKeys.VoidRefusedSeries,
                        _ => CustomersStringKeys.RefusedNotPermitted,
                    });
                }
                Notify(string.Empty);
                return verdict;
            }
            // The overlay closes before the re-read, so the refreshed account is not hidden behind
            // it. Changed fires only after the re-read has finished.
            CloseDialog();
            notifier?.Info(Localiser.Text(CreditRefundStringKeys.Voided, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = Title,
            }));
            await ReadAsync(cancellationToken).ConfigureAwait(true);
            Changed?.Invoke(this, CustomerUid);
            return CustomerRefundVerdict.Recorded;
        }
        finally
        {
            posting = false;
        }
    }

    /// <summary>Voids the payment row the overlay is showing. Refused when
    /// no payment row is open or a post is running; a blank reason is
    /// refused on the field. On success the overlay closes, the account is
    /// re-read and <see cref="Changed"/> fires.</summary>
    public async Task<CustomerPaymentVerdict> VoidAsync(CancellationToken cancellationToken = default)
    {
        // Only a payment row passes here; refund rows go through VoidRefundAsync.
        if (voiding is not { RefundUid: null } || posting) return CustomerPaymentVerdict.UnknownPayment;
        if (!InputForm.Check(VoidReasonField)) return CustomerPaymentVerdict.ReasonRequired;

        posting = true;
        try
        {
            var actor = actors.BeginActionAs();
            var paymentUid = voiding.Uid;
            var reason = VoidReasonField.Text;
            var outcome = await khata.Payments.Void
                .InvokeAsync(actor, (CustomerUid, paymentUid, reason), cancellationToken)
                .ConfigureAwait(true);
            if (outcome.Verdict is not GuardVerdict.Executed)
            {
                DialogError = Localiser.Text(CustomersStringKeys.RefusedNotPermitted);
                Notify(string.Empty);
                return CustomerPaymentVerdict.UnknownPayment;
            }
            var verdict = outcome.Result!.Verdict;
            if (verdict is not CustomerPaymentVerdict.Recorded)
            {
                // The domain said no: nothing changed, and the words stay on
                // the overlay.
                if (verdict is CustomerPaymentVerdict.ReasonRequired)
                    VoidReasonField.Refuse(Localiser.Text(CustomersStringKeys.RefusedReasonRequired));
                else
                {
                    DialogError = Localiser.Text(verdict is CustomerPaymentVerdict.AlreadyVoided
                        ? CustomersStringKeys.RefusedAlreadyVoided
                        : CustomersStringKeys.RefusedNotPermitted);
                }
                Notify(string.Empty);
                return verdict;
            }

            CloseDialog();
            notifier?.Info(Localiser.Text(CustomersStringKeys.PaymentVoided));
            await ReadAsync(cancellationToken).ConfigureAwait(true);
            Changed?.Invoke(this, CustomerUid);
            return CustomerPaymentVerdict.Recorded;
        }
        finally
        {
            posting = false;
        }
    }

    // ── Correct overlay ──────────────────────────────────────────────────

    /// <summary>Whether the correct overlay is open.</summary>
    public bool IsCorrectOpen { get; private set; }

    /// <summary>The correction's amount.</summary>
    public InputField CorrectAmountField { get; }

    /// <summary>Why the correction is made.</summary>
    public InputField CorrectNoteField { get; }

    /// <summary>"Adds to what they owe" / "Takes off what they owe".</summary>
    public ObservableCollection<AccountOptionViewModel> CorrectDirections { get; }

    /// <summary>The chosen direction.</summary>
    public AccountOptionViewModel? CorrectDirection { get; set; }

    /// <summary>"Correction" / "Bad debt" / "Goodwill".</summary>
    public ObservableCollection<AccountOptionViewModel> CorrectPurposes { get; }

    /// <summary>The chosen purpose.</summary>
    public AccountOptionViewModel? CorrectPurpose
    {
        get => correctPurpose;
        set
        {
            if (Equals(correctPurpose, value)) return;
            correctPurpose = value;
            Notify(nameof(CorrectPurpose));
        }
    }

    /// <summary>Begins correcting the account, with the first direction
    /// and purpose chosen. Opening it closes the void overlay.</summary>
    public void BeginCorrect()
    {
        if (!CanCorrect) return;
        voiding = null;
        DialogError = string.Empty;
        CorrectAmountField.Clear();
        CorrectNoteField.Clear();
        CorrectDirection = CorrectDirections.Count > 0 ? CorrectDirections[0] : null;
        CorrectPurpose = CorrectPurposes.Count > 0 ? CorrectPurposes[0] : null;
        IsCorrectOpen = true;
        RaiseDialog();
    }

    /// <summary>
    /// Posts the correction the overlay describes — the amount, which way it moves what is owed, why, and the
    /// note — to the customer's ledger, then reads the account again. A refusal stays on the overlay.
    /// </summary>
    public async Task<KhataVerdict?> CorrectAsync(CancellationToken cancellationToken = default)
    {
        if (!IsCorrectOpen || posting) return null;
        if (!InputForm.Check(CorrectAmountField, CorrectNoteField)) return null;
        if (!CorrectAmountField.TryGetMoney(currency, out var amount) || amount.ScaledUnits <= 0)
        {
            CorrectAmountField.Refuse(Localiser.Text(CustomersStringKeys.RefusedAmountRequired));
            Notify(string.Empty);
            return KhataVerdict.AmountRequired;
        }

        posting = true;
        try
        {
            var adjustment = new LedgerAdjustment(CustomerUid, amount, (CorrectDirection?.Value ?? 1) == 1,
                CorrectNoteField.Text.Trim(), (KhataAdjustmentPurpose)(CorrectPurpose?.Value ?? 0));
            var outcome = await khata.Adjust.InvokeAsync(actors.BeginActionAs(), adjustment, cancellationToken).ConfigureAwait(true);
            if (outcome.Verdict is not GuardVerdict.Executed)
            {
                DialogError = Localiser.Text(CustomersStringKeys.RefusedNotPermitted);
                Notify(string.Empty);
                return null;
            }
            var verdict = outcome.Result.Verdict;
            if (verdict is not KhataVerdict.Applied)
            {
                if (verdict is KhataVerdict.ReasonRequired)
                    CorrectNoteField.Refuse(Localiser.Text(CustomersStringKeys.RefusedReasonRequired));
                else if (verdict is KhataVerdict.AmountRequired)
                    CorrectAmountField.Refuse(Localiser.Text(CustomersStringKeys.RefusedAmountRequired));
                else
                    DialogError = Localiser.Text(CustomersStringKeys.RefusedNotPermitted);
                Notify(string.Empty);
                return verdict;
            }

            CloseDialog();
            notifier?.Info(Localiser.Text(CustomerPageStringKeys.Corrected));
            await ReadAsync(cancellationToken).ConfigureAwait(true);
            Changed?.Invoke(this, CustomerUid);
            return verdict;
        }
        finally
        {
            posting = false;
        }
    }

    // ── Drawers ──────────────────────────────────────────────────────────

    /// <summary>The receive-money drawer, when attached.</summary>
    public ReceiveMoneyViewModel? ReceiveMoneyPanel { get; private set; }

    /// <summary>The credit-limit drawer, when attached.</summary>
    public CreditLimitViewModel? CreditLimitPanel { get; private set; }

    /// <summary>The refund drawer, when attached.</summary>
    public RefundMoneyViewModel? RefundMoneyPanel { get; private set; }

    /// <summary>Wires the refund drawer. A completed refund refreshes the
    /// account.</summary>
    public void AttachRefund(RefundMoneyViewModel refund)
    {
        ArgumentNullException.ThrowIfNull(refund);
        RefundMoneyPanel = refund;
        RefundCredit = refund.BeginAsync;
        // PanelChanged tracks transitions, so a drawer opening from inside itself still reaches
        // the shell.
        refund.PropertyChanged += (_, e) => PanelChanged(e.PropertyName);
        refund.Closed += (_, _) => RaiseDialog();
        refund.Completed += (_, refunded) =>
        {
            if (refund.LastRefundedSentence.Length > 0)
                notifier?.Info(refund.LastRefundedSentence);
            AfterPanel(refunded.CustomerUid);
        };
        Notify(string.Empty);
    }

    /// <summary>Wires the receive-money and credit-limit drawers. A receipt
    /// or limit committed inside one refreshes the account.</summary>
    public void AttachPanels(ReceiveMoneyViewModel receive, CreditLimitViewModel limit)
    {
        ArgumentNullException.ThrowIfNull(receive);
        ArgumentNullException.ThrowIfNull(limit);
        ReceiveMoneyPanel = receive;
        CreditLimitPanel = limit;
        ReceiveMoney = receive.BeginAsync;
        EditCreditLimit = limit.BeginAsync;
        receive.PropertyChanged += (_, e) => PanelChanged(e.PropertyName);
        limit.PropertyChanged += (_, e) => PanelChanged(e.PropertyName);
        receive.Closed += (_, _) => RaiseDialog();
        limit.Closed += (_, _) => RaiseDialog();
        receive.Completed += (_, received) =>
        {
            if (receive.LastReceivedSentence.Length > 0)
                notifier?.Info(receive.LastReceivedSentence);
            AfterPanel(received.CustomerUid);
        };
        limit.Saved += (_, uid) =>
        {
            notifier?.Info(Localiser.Text(CustomersStringKeys.CreditSaved));
            AfterPanel(uid);
        };
        Notify(string.Empty);
    }

    /// <summary>Whether the credit-limit drawer is open.</summary>
    public bool IsDrawerOpen => CreditLimitPanel?.IsOpen == true;

    /// <summary>Whether any drawer or overlay is open.</summary>
    public bool IsDialogOpen =>
        IsVoidOpen || IsCorrectOpen
        || ReceiveMoneyPanel?.IsOpen == true || CreditLimitPanel?.IsOpen == true || RefundMoneyPanel?.IsOpen == true;

    /// <summary>The title of whichever dialog or drawer is open.</summary>
    public string DialogTitle
    {
        get
        {
            if (IsVoidOpen) return VoidTitle;
            if (IsCorrectOpen) return CorrectTitle;
            if (ReceiveMoneyPanel?.IsOpen == true) return ReceiveMoneyPanel.Title;
            if (RefundMoneyPanel?.IsOpen == true) return RefundMoneyPanel.Title;
            if (CreditLimitPanel?.IsOpen == true) return CreditLimitPanel.Title;
            return string.Empty;
        }
    }

    /// <summary>Closes whichever drawer or overlay is open. Returns whether
    /// anything was open.</summary>
    public bool CloseDialog()
    {
        // Read before anything is cleared, so DialogChanged fires only when something really was
        // open.
        var wasOpen = IsDialogOpen;
        voiding = null;
        IsCorrectOpen = false;
        DialogError = string.Empty;
        if (ReceiveMoneyPanel?.IsOpen == true) ReceiveMoneyPanel.Cancel();
        if (CreditLimitPanel?.IsOpen == true) CreditLimitPanel.Cancel();
        if (RefundMoneyPanel?.IsOpen == true) RefundMoneyPanel.Cancel();
        if (wasOpen) RaiseDialog();
        return wasOpen;
    }

    /// <summary>Escape: the credit-limit drawer may ask to confirm first;
    /// otherwise whatever is open closes.</summary>
    public bool DismissDialog()
    {
        // The limit drawer may decline to cancel, for example to confirm first; it then stays open
        // and the other dialogs are left alone.
        if (CreditLimitPanel?.IsOpen == true && CreditLimitPanel.RequestCancel())
        {
            RaiseDialog();
            return true;
        }
        return CloseDialog();
    }

    /// <summary>The refresh started after a drawer committed; completes
    /// immediately when none was needed.</summary>
    public Task Refreshing { get; private set; } = Task.CompletedTask;

    private void PanelChanged(string? property)
    {
        // Only open or close changes matter: a null or empty property name means every property
        // may have changed.
        if (property is not (null or nameof(IsOpen) or ""))
            return;
        var nowOpen = IsDialogOpen;
        // DialogChanged is raised only on a real open or close transition, not on every change
        // inside a drawer.
        if (nowOpen == wasPanelOpen) return;
        wasPanelOpen = nowOpen;
        RaiseDialog();
    }

    /// <summary>After a drawer committed: re-reads the account when it is
    /// the one shown, and raises <see cref="Changed"/>.</summary>
    private void AfterPanel(Guid uid)
    {
        RaiseDialog();
        // Only the account on show is re-read. The task is kept in Refreshing so callers can await
        // the refresh.
        if (IsOpen && uid == CustomerUid) Refreshing = ReadAsync(CancellationToken.None);
        Changed?.Invoke(this, uid);
    }

    // ── Words ────────────────────────────────────────────────────────────

    /// <summary>"Back to customers".</summary>
    public string BackText { get; private set; } = string.Empty;

    /// <summary>"Receive money".</summary>
    public string ReceiveMoneyLabel { get; private set; } = string.Empty;

    /// <summary>The refund button's label.</summary>
    public string RefundCreditLabel { get; private set; } = string.Empty;

    /// <summary>The credit-limit button's label.</summary>
    public string CreditLimitLabel { get; private set; } = string.Empty;

    /// <summary>"Full statement".</summary>
    public string FullStatementLabel { get; private set; } = string.Empty;

    /// <summary>"Change group".</summary>
    public string ChangeGroupLabel { get; private set; } = string.Empty;

    /// <summary>"Edit details".</summary>
    public string EditDetailsLabel { get; private set; } = string.Empty;

    /// <summary>The correct action's label.</summary>
    public string CorrectLabel { get; private set; } = string.Empty;

    /// <summary>The table's own column names.</summary>
    public string ColumnDate { get; private set; } = string.Empty;

    /// <summary>See <see cref="ColumnDate"/>.</summary>
    public string ColumnWhat { get; private set; } = string.Empty;

    /// <summary>See <see cref="ColumnDate"/>.</summary>
    public string ColumnDetails { get; private set; } = string.Empty;

    /// <summary>See <see cref="ColumnDate"/>.</summary>
    public string ColumnYouGave { get; private set; } = string.Empty;

    /// <summary>See <see cref="ColumnDate"/>.</summary>
    public string ColumnYouGot { get; private set; } = string.Empty;

    /// <summary>See <see cref="ColumnDate"/>.</summary>
    public string ColumnBalance { get; private set; } = string.Empty;

    /// <summary>The account's footnote.</summary>
    public string Footnote { get; private set; } = string.Empty;

    /// <summary>"Range".</summary>
    public string RangeLabel { get; private set; } = string.Empty;

    /// <summary>"Period".</summary>
    public string PeriodLabel { get; private set; } = string.Empty;

    /// <summary>"Whole account" — the chip that undoes a custom range.</summary>
    public string WholeAccountLabel { get; private set; } = string.Empty;

    /// <summary>"Loading…".</summary>
    public string LoadingText { get; private set; } = string.Empty;

    /// <summary>The void overlay's title.</summary>
    public string VoidTitle { get; private set; } = string.Empty;

    /// <summary>The void reason's label.</summary>
    public string VoidReasonLabel { get; private set; } = string.Empty;

    /// <summary>The void overlay's confirm label.</summary>
    public string VoidConfirmLabel { get; private set; } = string.Empty;

    /// <summary>The correct overlay's title.</summary>
    public string CorrectTitle { get; private set; } = string.Empty;

    /// <summary>The correct overlay's paragraph.</summary>
    public string CorrectSubtitle { get; private set; } = string.Empty;

    /// <summary>The amount's label.</summary>
    public string AmountLabel { get; private set; } = string.Empty;

    /// <summary>The direction's label.</summary>
    public string DirectionLabel { get; private set; } = string.Empty;

    /// <summary>The purpose's label.</summary>
    public string PurposeLabel { get; private set; } = string.Empty;

    /// <summary>The note's label.</summary>
    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>The correct overlay's confirm label.</summary>
    public string CorrectConfirmLabel { get; private set; } = string.Empty;

    /// <summary>"Cancel".</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The cancel key's name.</summary>
    public string EscKey { get; private set; } = string.Empty;

    /// <summary>The confirm key's name.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>"Close".</summary>
    public string CloseLabel { get; private set; } = string.Empty;

    /// <inheritdoc />
    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        BackText = Localiser.Text(CustomerPageStringKeys.AccountBack);
        ReceiveMoneyLabel = Localiser.Text(CustomerPageStringKeys.ReceiveMoney);
        RefundCreditLabel = Localiser.Text(CreditRefundStringKeys.Button);
        CreditLimitLabel = Localiser.Text(CustomerPageStringKeys.CreditLimit);
        FullStatementLabel = Localiser.Text(CustomerPageStringKeys.FullStatement);
        ChangeGroupLabel = Localiser.Text(CustomerPageStringKeys.ChangeGroup);
        EditDetailsLabel = Localiser.Text(CustomerPageStringKeys.EditDetails);
        CorrectLabel = Localiser.Text(CustomerPageStringKeys.CorrectAccount);
        ColumnDate = Localiser.Text(CustomerPageStringKeys.ColumnDate);
        ColumnWhat = Localiser.Text(CustomerPageStringKeys.ColumnWhat);
        ColumnDetails = Localiser.Text(CustomerPageStringKeys.ColumnDetails);
        ColumnYouGave = Localiser.Text(CustomerPageStringKeys.ColumnYouGave);
        ColumnYouGot = Localiser.Text(CustomerPageStringKeys.ColumnYouGot);
        ColumnBalance = Localiser.Text(CustomerPageStringKeys.ColumnRunning);
        RangeLabel = Localiser.Text(CustomerPageStringKeys.RangeLabel);
        PeriodLabel = Localiser.Text(CustomersStringKeys.StatementPeriodLabel);
        WholeAccountLabel = Localiser.Text(CustomersStringKeys.StatementWhole);
        LoadingText = Localiser.Text(CustomerPageStringKeys.AccountLoading);
        ApplyVoidWords();
        VoidReasonLabel = Localiser.Text(CustomerPageStringKeys.VoidReason);
        CorrectTitle = Localiser.Text(CustomerPageStringKeys.CorrectAccount);
        CorrectSubtitle = Localiser.Text(CustomerPageStringKeys.CorrectSubtitle);
        AmountLabel = Localiser.Text(CustomersStringKeys.AmountLabel);
        DirectionLabel = Localiser.Text(CustomerPageStringKeys.CorrectDirection);
        PurposeLabel = Localiser.Text(CustomersStringKeys.AdjustmentPurposeLabel);
        NoteLabel = Localiser.Text(CustomersStringKeys.NoteRequiredLabel);
        CorrectConfirmLabel = Localiser.Text(CustomerPageStringKeys.CorrectConfirm);
        CancelLabel = Localiser.Text(CustomerPageStringKeys.Cancel);
        EscKey = Localiser.Text(CustomerPageStringKeys.EscKey);
        EnterKey = Localiser.Text(CustomerPageStringKeys.EnterKey);
        CloseLabel = Localiser.Text(CustomerPageStringKeys.Close);
        // Remembers the chosen option values so that rebuilding the lists in a new language keeps
        // the same choice selected. The defaults are "adds" and "correction".
        var direction = CorrectDirection?.Value ?? 1;
        CorrectDirections.Clear();
        CorrectDirections.Add(new AccountOptionViewModel(1, Localiser.Text(CustomerPageStringKeys.CorrectAdds)));
        CorrectDirections.Add(new AccountOptionViewModel(0, Localiser.Text(CustomerPageStringKeys.CorrectTakesOff)));
        // The lookup cannot fail because the value kept is one of the values just added.
        CorrectDirection = CorrectDirections.First(choice => choice.Value == direction);
        var purpose = CorrectPurpose?.Value ?? 0;
        CorrectPurposes.Clear();
        CorrectPurposes.Add(new AccountOptionViewModel(0, Localiser.Text(CustomersStringKeys.AdjustmentCorrection)));
        CorrectPurposes.Add(new AccountOptionViewModel(1, Localiser.Text(CustomersStringKeys.AdjustmentBadDebt)));
        CorrectPurposes.Add(new AccountOptionViewModel(2, Localiser.Text(CustomersStringKeys.AdjustmentGoodwill)));
        CorrectPurpose = CorrectPurposes.First(choice => choice.Value == purpose);
        // The figure's words carry its meaning, so a language swap rewrites
        // them off the stored direction; a refused account shows none to rewrite.
        if (customer is not null && read is not null) Render();
    }

    // ── Reading ──────────────────────────────────────────────────────────

    /// <summary>Reads the account off the UI thread, generation-guarded
    /// against a superseded read; a failure becomes a notice rather than a
    /// hang.</summary>
    private async Task ReadAsync(CancellationToken cancellationToken)
    {
        // Each read takes a new generation number. A read that finishes after a newer read, or
        // after Close, sees a different number and drops its result, so an older account never
        // overwrites a newer one.
        var mine = ++generation;
        // The uid and actor are captured before the await, so an OpenAsync for another customer
        // while this read is running cannot mix customers within this read.
        var uid = CustomerUid;
        var actor = actors.BeginActionAs();
        // The range is two instants at the business day's own edges.
        var since = from is { } first ? StartOf(first) : (DateTimeOffset?)null;
        // The range covers whole business days. The start is midnight of the first day in the
        // business time zone. The end is one tick before midnight of the day after the last day,
        // so every instant on the last day is inside the range.
        var until = to is { } last ? StartOf(last.AddDays(1)).AddTicks(-1) : (DateTimeOffset?)null;
        // With no range, all entries are asked for, still capped at AccountPageSize.
        var query = since is null && until is null
            ? KhataQuery.All(uid, AccountPageSize)
            : new KhataQuery(uid, since, until, AccountPageSize);
        IsBusy = true;
        Notify(nameof(IsBusy));
        try
        {
            // The store, ledger and limit lookups run off the UI thread. Resuming with
            // ConfigureAwait(true) returns to the UI context before any bound state changes.
            var (found, outcome, balance, limit) = await Task.Run(async () =>
            {
                var record = customers.Find(uid);
                var outcome = await khata.View.InvokeAsync(actor, query, cancellationToken).ConfigureAwait(false);
                // The balance is read only when the view was allowed; a refused read leaves the
                // balance at its default value.
                var balance = outcome.Verdict is GuardVerdict.Executed
                    ? khata.Balances.BalanceOf(uid, PartyKind.Customer)
                    : default;
                var limit = record is null || limits is null ? (EffectiveCreditLimit?)null : limits.Resolve(record);
                return (record, outcome, balance, limit);
            }, cancellationToken).ConfigureAwait(true);
            // A newer read or a Close has superseded this one, so nothing is touched, not even
            // IsBusy, which the newer read owns.
            if (mine != generation) return;

            customer = found;
            limitInForce = limit;
            // A refused view or a deleted customer clears the lines, facts and headline texts, so
            // no earlier account's figures stay on screen beside the notice.
            if (outcome.Verdict is not GuardVerdict.Executed || found is null)
            {
                read = null;
                allLines.Clear();
                ShowLinesPage();
                Facts.Clear();
                Title = Badge = Aside = Sentence = Figure = string.Empty;
                TruncatedText = OpeningText = ClosingText = string.Empty;
                // A missing record takes priority over the refusal in choosing which notice to
                // show.
                Notice = Localiser.Text(found is null
                    ? CustomersStringKeys.PersonalDataGone
                    : CustomersStringKeys.RefusedNotPermitted);
                Notify(string.Empty);
                return;
            }

            Notice = string.Empty;
            read = outcome.Result;
            current = balance;
            Render();
        }
        catch (OperationCanceledException)
        {
            // Teardown is the owner's business.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other failure becomes a notice so the page never sits in the loading state. It
            // is shown only if this read is still the current one.
            if (mine == generation)
                Notice = Localiser.Text(CustomerPageStringKeys.AccountFailed);
        }
        finally
        {
            // Only the current read clears IsBusy. A superseded read finishing late must not hide
            // the spinner of the read that replaced it.
            if (mine == generation)
            {
                IsBusy = false;
                Notify(string.Empty);
            }
        }
    }

    private void Render()
    {
        if (customer is not { } shown) return;
        // The name falls back to the Urdu name, then to the code, so the title is never blank
        // while a code exists.
        Title = string.IsNullOrEmpty(shown.Name)
            ? shown.NameUrdu.Length > 0 ? shown.NameUrdu : shown.Code
            : shown.Name;
        Badge = shown.GroupUid is { } groupUid && groups is not null && EditionFeatures.Has(Feature.CustomerGroups)
            ? groups.Find(groupUid)?.Name ?? string.Empty
            : string.Empty;
        var row = CustomerProjections.ForCustomer(permissions).Project(shown);
        // Phones appear only when the permission-aware projection includes them, so an actor
        // without that right sees no number.
        Aside = row.Contains("phones") && row["phones"] is IReadOnlyList<CustomerPhone> { Count: > 0 } phones
            ? phones[0].Typed
            : string.Empty;
        Sentence = Localiser.Text(current.Direction switch
        {
            LedgerDirection.CustomerOwes => CustomerPageStringKeys.AccountOwesYou,
            LedgerDirection.ShopOwes => CustomerPageStringKeys.AccountYouOwe,
            _ => CustomerPageStringKeys.AccountClear,
        }, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = Title,
        });
        // A clear balance shows zero in the account's currency, whatever amount the balance holds.
        Figure = Formatter.AmountPlain(current.Direction == LedgerDirection.Settled ? Money.Zero(currency) : current.Amount);
        FigureDirection = Direction(current.Direction);
        RenderLines();
        RenderFacts(shown);
    }

    private void ShowLinesPage()
    {
        // Clamped again because a re-read may have fewer rows than the page that was showing.
        linePage = Math.Clamp(linePage, 0, PageCount - 1);
        Lines.ReplaceAll(allLines.Skip(linePage * LinesPageSize).Take(LinesPageSize));
        Notify(nameof(PageCount));
        Notify(nameof(TotalRows));
    }

    private void RenderLines()
    {
        allLines.Clear();
        if (read is not { } page)
        {
            ShowLinesPage();
            return;
        }
        var rows = page.Rows;
        var canVoid = permissions.Has(Permissions.CustomerVoidPayment);
        var voidAction = Localiser.Text(CustomersStringKeys.PaymentVoid);
        // Ledger rows arrive oldest first. Walking backwards builds the list newest first, which
        // is the default order, and the list is flipped afterwards when oldest-first is chosen.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            var line = rows[index];
            var entry = line.Entry;
            // A payment counts as reversed when another row in this read names it as its document.
            // Only the rows read are searched, so a reversal outside the range or past the cap is
            // not seen.
            var isReversed = rows.Any(other => other.Entry.DocumentUid == entry.Uid);
            // A manual adjustment whose document is a payment in this read is worded as a voided
            // payment rather than as an adjustment.
            var reversesPayment = entry.EntryType == LedgerEntryType.ManualAdjustment
                && entry.DocumentUid is { } reverses
                && rows.Any(other => other.Entry.Uid == reverses && other.Entry.EntryType == LedgerEntryType.PaymentReceived);
            // For refund rows the document uid is the refund's own uid. That uid is what the void
            // overlay sends and what its reversing adjustment points back to.
            var refundUid = entry.EntryType == LedgerEntryType.Refund ? entry.DocumentUid : null;
            var refundReversed = refundUid is { } refund
                && rows.Any(other => other.Entry.EntryType == LedgerEntryType.ManualAdjustment && other.Entry.DocumentUid == refund);
            var reversesRefund = entry.EntryType == LedgerEntryType.ManualAdjustment
                && entry.DocumentUid is { } reversedRefund
                && rows.Any(other => other.Entry.EntryType == LedgerEntryType.Refund && other.Entry.DocumentUid == reversedRefund);
            // A refund can be voided only with the void permission, a refund service, and no
            // reversing adjustment among the rows read.
            var refundVoidable = canVoid && khata.Refunds is not null && refundUid is not null && !refundReversed;
            allLines.Add(new AccountLineViewModel(
                entry.Uid,
                Formatter.DateAndTime(entry.OccurredAtUtc),
                reversesPayment ? Localiser.Text(CustomerPageStringKeys.EntryPaymentVoided)
                    : reversesRefund ? Localiser.Text(CreditRefundStringKeys.EntryVoided)
                    : What(entry.EntryType),
                Details(entry),
                Amounted(entry.Debit),
                Amounted(entry.Credit),
                Formatter.AmountPlain(line.BalanceAfter.Amount),
                Caption(line.BalanceAfter.Direction),
                Direction(line.BalanceAfter.Direction),
                (canVoid && entry.EntryType == LedgerEntryType.PaymentReceived && !isReversed) | refundVoidable,
                voidAction,
                refundVoidable ? refundUid : null,
                entry.OccurredAtUtc));
        }
        // Keeps the user's chosen order across re-reads, because SortLines flips the list only
        // when the direction changes.
        if (linesOldestFirst) allLines.Reverse();
        EmptyText = allLines.Count == 0 ? Localiser.Text(CustomersStringKeys.KhataEmpty) : string.Empty;
        ShowLinesPage();
        // A truncated read is flagged because the lines, the oldest-unpaid fact and the
        // last-payment fact would all be incomplete.
        TruncatedText = page.Truncated
            ? Localiser.Plural(CustomerPageStringKeys.AccountTruncated, AccountPageSize, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(AccountPageSize),
            })
            : string.Empty;
        Footnote = HasRange || page.Truncated ? string.Empty : Localiser.Text(CustomerPageStringKeys.AccountFootnote);
        OpeningText = HasRange
            ? Localiser.Text(CustomersStringKeys.KhataOpening, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = InWords(page.Opening),
            })
            : string.Empty;
        ClosingText = HasRange
            ? Localiser.Text(CustomerPageStringKeys.AccountClosing, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = InWords(page.Closing),
            })
            : string.Empty;
    }

    private void RenderFacts(Customer shown)
    {
        Facts.Clear();
        if (shown.IsWalkIn) return;
        // Without a resolver, the customer's own limit is used and labelled as the customer's own.
        var inForce = limitInForce ?? new EffectiveCreditLimit(shown.EffectiveCredit.Limit, CreditLimitSource.Customer);
        var hasLimit = inForce.Limit is not null;
        string limitText;
        if (inForce.Limit is { } amount)
        {
            // A limit of zero means no credit at all, which is different from a null limit, which
            // means no limit.
            limitText = amount.ScaledUnits == 0
                ? Localiser.Text(CustomerPageStringKeys.FactNoCredit)
                : Formatter.AmountPlain(amount);
        }
        else
        {
            limitText = Localiser.Text(CustomerPageStringKeys.FactNoLimit);
        }
        // A group-sourced limit names the group only when a badge is showing; otherwise any source
        // other than the customer is worded as coming from the shop.
        if (inForce.Source == CreditLimitSource.Group && Badge.Length > 0)
        {
            limitText = Localiser.Text(CreditPageStringKeys.FactFromGroup, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = limitText,
                ["group"] = Badge,
            });
        }
        else if (inForce.Source != CreditLimitSource.Customer)
        {
            limitText = Localiser.Text(CreditPageStringKeys.FactFromShop, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = limitText,
            });
        }
        Facts.Add(new IdentityCell(Localiser.Text(CustomerPageStringKeys.FactCreditLimit), limitText, hasLimit));
        // Available credit is shown only for a positive limit and never goes below zero. With a
        // limit of 500 and 650 outstanding, it shows 0.
        if (inForce.Limit is { ScaledUnits: > 0 } ceiling)
        {
            var available = ceiling - current.Outstanding;
            if (available.IsNegative) available = Money.Zero(available.Currency);
            Facts.Add(new IdentityCell(Localiser.Text(CustomerPageStringKeys.FactAvailable), Formatter.AmountPlain(available), true));
        }
        // Oldest-unpaid and last-payment need the full history from the start. A ranged or
        // truncated read would give wrong answers, so these two facts are left out.
        if (read is not { } page || HasRange || page.Truncated) return;

        if (OldestUnpaid(page.Rows) is { } oldest)
        {
            var today = DateOnly.FromDateTime(Formatter.TimeZone.ToBusinessLocal(now()).DateTime);
            var since = DateOnly.FromDateTime(Formatter.TimeZone.ToBusinessLocal(oldest).DateTime);
            // Days are counted between business-local dates and floored at zero, so a clock that
            // runs behind never gives negative days. More than OverdueDays uses the overdue
            // wording.
            var days = Math.Max(0, today.DayNumber - since.DayNumber);
            Facts.Add(new IdentityCell(
                Localiser.Text(CustomerPageStringKeys.FactOldestUnpaid),
                Localiser.Plural(days > OverdueDays ? CustomerPageStringKeys.FactDaysOverdue : CustomerPageStringKeys.FactDays, days, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = Formatter.Count(days),
                }),
                false));
        }
        // The latest payment that no other row reverses; voided payments are skipped.
        var lastPayment = page.Rows
            .Select(line => line.Entry)
            .LastOrDefault(entry => entry.EntryType == LedgerEntryType.PaymentReceived
                && !page.Rows.Any(other => other.Entry.DocumentUid == entry.Uid));
        Facts.Add(new IdentityCell(
            Localiser.Text(CustomerPageStringKeys.FactLastPayment),
            lastPayment is null
                ? Localiser.Text(CustomerPageStringKeys.FactNone)
                : Localiser.Text(CustomerPageStringKeys.FactPaidOn, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = Formatter.AmountPlain(lastPayment.Credit),
                    ["date"] = Formatter.DateOf(lastPayment.OccurredAtUtc),
                }),
            false));
    }

    /// <summary>When the oldest bill still unpaid was taken: credits pay off
    /// the oldest debits first, and credit left over pays later debits.</summary>
    internal static DateTimeOffset? OldestUnpaid(IReadOnlyList<KhataLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var unpaid = new LinkedList<(DateTimeOffset At, long Units)>();
        long advance = 0;
        foreach (var line in lines)
        {
            var entry = line.Entry;
            var debit = entry.Debit.ScaledUnits;
            // An advance carried from earlier credits pays this debit before the debit joins the
            // queue. A debit of 40 against an advance of 60 queues nothing and leaves an advance
            // of 20.
            if (debit > 0 && advance > 0)
            {
                var used = Math.Min(debit, advance);
                debit -= used;
                advance -= used;
            }
            if (debit > 0) unpaid.AddLast((entry.OccurredAtUtc, debit));
            var credit = entry.Credit.ScaledUnits;
            while (credit > 0 && unpaid.First is { } oldest)
            {
                var settled = Math.Min(credit, oldest.Value.Units);
                credit -= settled;
                // A fully settled bill leaves the queue; a partly settled one keeps its original
                // time with the remaining units, so the date shown stays that of the oldest bill.
                if (settled == oldest.Value.Units) unpaid.RemoveFirst();
                else oldest.Value = (oldest.Value.At, oldest.Value.Units - settled);
            }
            // Whatever credit remains after the queue is empty becomes an advance for later
            // debits.
            advance += credit;
        }
        return unpaid.First?.Value.At;
    }

    private DateTimeOffset StartOf(DateOnly day)
        => Formatter.TimeZone.ToInstant(day.ToDateTime(TimeOnly.MinValue)).Utc;

    private string What(LedgerEntryType type) => Localiser.Text(type switch
    {
        LedgerEntryType.OpeningBalance => CustomersStringKeys.EntryOpeningBalance,
        LedgerEntryType.CreditSale => CustomersStringKeys.EntryCreditSale,
        LedgerEntryType.PaymentReceived => CustomersStringKeys.EntryPaymentReceived,
        LedgerEntryType.Return => CustomersStringKeys.EntryReturn,
        LedgerEntryType.Refund => CustomersStringKeys.EntryRefund,
        LedgerEntryType.CreditNote => CustomersStringKeys.EntryCreditNote,
        LedgerEntryType.DebitNote => CustomersStringKeys.EntryDebitNote,
        LedgerEntryType.LateDiscount => CustomersStringKeys.EntryLateDiscount,
        LedgerEntryType.WriteOff => CustomersStringKeys.EntryWriteOff,
        LedgerEntryType.ManualAdjustment => CustomersStringKeys.EntryManualAdjustment,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Every ledger entry type needs a word."),
    });

    /// <summary>
    /// Payment rows show the description first and then the document number. Other entries show the
    /// document number, falling back to the description.
    /// </summary>
    private static string Details(PartyLedgerEntry entry)
    {
        if (entry.EntryType == LedgerEntryType.PaymentReceived)
        {
            if (entry.DocumentNumber.Length > 0 && entry.Description.Length > 0)
                return entry.Description + " · " + entry.DocumentNumber;
            return entry.Description.Length > 0 ? entry.Description : entry.DocumentNumber;
        }
        return entry.DocumentNumber.Length > 0 ? entry.DocumentNumber : entry.Description;
    }

    /// <summary>
    /// Zero amounts are left blank, so each row shows only its gave or got side.
    /// </summary>
    private string Amounted(Money amount)
        => amount.ScaledUnits != 0 ? Formatter.AmountPlain(amount) : string.Empty;

    private string Caption(LedgerDirection direction) => direction switch
    {
        LedgerDirection.CustomerOwes => Localiser.Text(CustomerPageStringKeys.CaptionOwesYou),
        LedgerDirection.ShopOwes => Localiser.Text(CustomerPageStringKeys.CaptionYouOwe),
        _ => string.Empty,
    };

    private string InWords(LedgerBalance balance) => balance.Direction switch
    {
        LedgerDirection.CustomerOwes => Localiser.Text(CustomerPageStringKeys.RowOwesYou, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amount"] = Formatter.AmountPlain(balance.Amount),
        }),
        LedgerDirection.ShopOwes => Localiser.Text(CustomerPageStringKeys.RowYouOwe, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amount"] = Formatter.AmountPlain(balance.Amount),
        }),
        _ => Localiser.Text(CustomerPageStringKeys.RowClear),
    };

    internal static BalanceDirection Direction(LedgerDirection direction) => direction switch
    {
        LedgerDirection.CustomerOwes => BalanceDirection.OwesYou,
        LedgerDirection.ShopOwes => BalanceDirection.YouOwe,
        _ => BalanceDirection.Clear,
    };

    private void RaiseDialog()
    {
        Notify(string.Empty);
        DialogChanged?.Invoke(this, EventArgs.Empty);
    }
}
