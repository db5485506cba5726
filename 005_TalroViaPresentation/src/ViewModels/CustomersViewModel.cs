namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Features.CustomerGroups;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Parties;
using TalroVia.Presentation.Status;
using ViewDirection = TalroVia.Presentation.Views.BalanceDirection;
using ChipOption = TalroVia.Presentation.Views.ChipOption;
using StatTone = TalroVia.Presentation.Views.StatTone;

/// <summary>
/// The customers page (<see cref="NavigationDestination.CustomerList"/>): the customer book (search, sort by name
/// or balance), the drawer that adds or edits a customer (code, reveal, duplicates, archive), and the account and
/// history a customer opens into. The account, the group picker, the change-group dialog, the party link, the seller
/// card and the history are handed in by the composition, each only where it applies.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed partial class CustomersViewModel : LocalisedViewModel, IKeyboardScreen, IDisposable, IDraftSource
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly CustomerBookQuery book;
    private readonly CustomerAdministration admin;
    private readonly ICustomerStore customers;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly Currency currency;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly INotifier notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private readonly IDisposable? draftRegistration;

    private Func<PageKeys, CustomerHistoryViewModel>? buildHistory;
    private KhataService? khata;
    private Func<DateTimeOffset>? now;
    private CancellationTokenSource? reading;
    private int readVersion;
    private string searchText = string.Empty;
    private CustomerBookOrder order = CustomerBookOrder.Name;
    private bool descending;
    private CustomerBookFilter filter;
    private CustomerBookTotals? totals;
    private CustomerBookCounts? counts;
    private string refusal = string.Empty;
    private bool loaded;
    private bool historyOpen;
    private bool showArchived;
    private bool disposed;

    public CustomersViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        CustomerBookQuery book,
        CustomerAdministration admin,
        ICustomerStore customers,
        IActorSource actors,
        IPermissionSet permissions,
        Currency currency,
        IWriteOwnershipQuery? writeOwnership,
        INotifier notifier,
        DraftLeaveGuard? draftLeave)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(admin);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(notifier);
        this.localiser = localiser;
        this.formatter = formatter;
        this.book = book;
        this.admin = admin;
        this.customers = customers;
        this.actors = actors;
        this.permissions = permissions;
        this.currency = currency;
        this.writeOwnership = writeOwnership;
        this.notifier = notifier;
        this.draftLeave = draftLeave;

        PageKeys = new PageKeys(localiser, "customers",
            SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave, SalesCommand.PageRefresh);
        Confirm = new ConfirmationGate(() => localiser);
        Confirm.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        Form = new CustomerFormViewModel(localiser, formatter);
        Form.PropertyChanged += OnFormChanged;
        // Agreeing to drop typed work closes the drawer.
        LeaveQuestion = new DraftLeaveQuestion(localiser, Form.Close);
        LeaveQuestion.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        // The leave guard asks about an open drawer holding typed work.
        draftRegistration = draftLeave?.Register(this);
        Resolve();
    }

    /// <summary>The page's keys: find, new, save, refresh.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The confirmation a page action (archive) asks for.</summary>
    public ConfirmationGate Confirm { get; }

    /// <summary>The question asked before typed work in the drawer is dropped.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The add/edit drawer.</summary>
    public CustomerFormViewModel Form { get; }

    public ObservableCollection<CustomerRowViewModel> Rows { get; } = [];

    /// <summary>The customer account the rows open into; null where credit is not composed.</summary>
    public CustomerAccountViewModel? Account { get; private set; }

    /// <summary>The drawer's group field; null where customer groups are not composed.</summary>
    public CustomerGroupPickerViewModel? GroupPicker { get; private set; }

    /// <summary>The change-group dialog the account opens.</summary>
    public ChangeGroupViewModel? ChangeGroupDialog { get; private set; }

    /// <summary>The customer's link to a supplier, shown in the drawer of an existing customer.</summary>
    public PartyLinkViewModel? PartyLink { get; private set; }

    /// <summary>The customer-as-seller card, shown in the drawer of an existing customer.</summary>
    public CustomerSellerViewModel? Seller { get; private set; }

    /// <summary>The customer's history, built on first use.</summary>
    public CustomerHistoryViewModel? History { get; private set; }

    public bool CanOfferHistory => buildHistory is not null;

    public bool CanSeeBalances => permissions.Has(Permissions.CustomerViewBalance);
    public bool CanCreate => permissions.Has(Permissions.CustomerCreate);
    public bool CanEdit => permissions.Has(Permissions.CustomerEdit);
    public bool CanArchive => permissions.Has(Permissions.CustomerArchive);
    public bool CanReveal => permissions.Has(Permissions.CustomerViewPii);

    public bool IsHistoryOpen => historyOpen;
    public bool IsAccountOpen => Account?.IsOpen == true;
    public bool IsListOpen => !historyOpen && !IsAccountOpen;
    public bool IsFormShowing => Form.DrawerMode != DrawerMode.Closed;

    /// <summary>A dialog is open over the page: page keys stay quiet.</summary>
    public bool IsAnyDialogOpen => Confirm.IsOpen || LeaveQuestion.IsOpen || Account?.IsDialogOpen == true || ChangeGroupDialog?.IsOpen == true;

    public string SearchText
    {
        get => searchText;
        set
        {
            value ??= string.Empty;
            if (searchText == value)
                return;
            searchText = value;
            Notify();
            // A typed search narrows the book at once; a newer read drops an older one.
            if (loaded)
                _ = LoadAsync();
        }
    }

    public string SearchPlaceholder => localiser.Text(CustomerPageStringKeys.SearchPlaceholder);
    public string SearchName => localiser.Text(CustomerPageStringKeys.SearchName);
    public string SearchClearLabel => localiser.Text(CustomerPageStringKeys.SearchClear);
    public string ShowArchivedLabel => localiser.Text(CustomersStringKeys.ShowArchivedLabel);

    /// <summary>Archived customers are listed too, so their card can be opened and restored.</summary>
    public bool ShowArchived
    {
        get => showArchived;
        set
        {
            if (showArchived == value)
                return;
            showArchived = value;
            Notify();
            _ = LoadAsync();
        }
    }

    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;
    public bool IsReading => reading is not null;

    public string NewLabel { get; private set; } = string.Empty;
    public string RetryLabel { get; private set; } = string.Empty;
    public string CancelReadLabel { get; private set; } = string.Empty;
    public string ColumnName { get; private set; } = string.Empty;
    public string ColumnPhone { get; private set; } = string.Empty;
    public string ColumnBalance { get; private set; } = string.Empty;
    public string ColumnLastEntry { get; private set; } = string.Empty;

    public string EmptyText => localiser.Text(filter != CustomerBookFilter.All
        ? (searchText.Trim().Length > 0 ? CustomerPageStringKeys.EmptyTermChip : CustomerPageStringKeys.EmptyChip)
        : searchText.Trim().Length > 0 ? CustomerPageStringKeys.EmptyTerm : CustomersStringKeys.EmptyNoCustomers);

    // ----- the balance strip: the two sums across the top and the chips that narrow the book ------

    /// <summary>The strip shows once the book was read with its owed totals and holds a customer.</summary>
    public bool HasCustomer => totals is not null && counts is { All: > 0 };
    public MoneyAffix Affix => MoneyAffix.From(formatter);
    public string OutstandingLabel => localiser.Text(CustomerPageStringKeys.TileOwedToYou);
    public string OutstandingText => totals is null ? string.Empty : formatter.AmountPlain(totals.OwedToShop);
    public string OutstandingDescription => Counted(CustomerPageStringKeys.TileOwedToYouCount, totals?.CustomersOwing ?? 0);
    public string YouOweLabel => localiser.Text(CustomerPageStringKeys.TileYouOwe);
    public string YouOweText => totals is null ? string.Empty : formatter.AmountPlain(totals.ShopOwes);
    public string YouOweDescription => Counted(CustomerPageStringKeys.TileYouOweCount, totals?.CustomersOwed ?? 0);
    public string ViewTabsLabel => localiser.Text(CustomerPageStringKeys.ChipsName);

    /// <summary>All, owe you, you owe: each with how many customers it holds.</summary>
    public ObservableCollection<ChipOption> ViewOptions { get; } = [];

    /// <summary>The chip in force; picking another reads the book through its filter.</summary>
    public ChipOption? SelectedViewOption
    {
        get => ViewOptions.FirstOrDefault(option => option.Key == filter.ToString());
        set
        {
            if (value is null || !Enum.TryParse(value.Key, out CustomerBookFilter chosen) || chosen == filter)
                return;
            filter = chosen;
            _ = LoadAsync();
        }
    }

    // ----- IDraftSource ---------------------------------------------------------------------------

    NavigationDestination IDraftSource.Destination => NavigationDestination.CustomerList;

    bool IDraftSource.IsDirty => IsFormShowing && Form.IsDirty;

    /// <summary>Asks before typed work in the drawer is dropped; a clean drawer lets the leave through.</summary>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        if (IsFormShowing && Form.IsDirty)
            LeaveQuestion.Ask(proceed);
        else
            proceed();
    }

    /// <summary>Closes the drawer through its own guard: typed work asks first.</summary>
    public void RequestCloseForm()
    {
        if (Form.IsDirty)
            LeaveQuestion.Ask(() => { });
        else
            Form.Close();
    }

    // ----- composition ----------------------------------------------------------------------------

    /// <summary>The customer's account, read through <paramref name="khata"/> at <paramref name="now"/>.</summary>
    public void AttachCredit(KhataService khata, CustomerAccountViewModel account, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(khata);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(now);
        Account = account;
        // A new customer's opening balance is set on the account through the same khata.
        this.khata = khata;
        this.now = now;
        Form.OffersOpening = true;
        account.CanSeeHistory = buildHistory is not null;
        account.EditRequested += (_, uid) => BeginEdit(uid);
        account.HistoryRequested += (_, uid) => OpenHistoryFor(uid);
        account.Closed += (_, _) => NotifySurfaces();
        account.DialogChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        // A payment or correction moves the balance the book shows.
        account.Changed += (_, _) => _ = LoadAsync();
        if (ChangeGroupDialog is { } change)
            account.ChangeGroup = change.BeginAsync;
    }

    public void AttachGroups(ICustomerGroupStore groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        GroupPicker = new CustomerGroupPickerViewModel(groups, localiser, formatter);
    }

    public void AttachChangeGroup(ChangeGroupViewModel change)
    {
        ArgumentNullException.ThrowIfNull(change);
        ChangeGroupDialog = change;
        change.PropertyChanged += (_, e) => { if (e.PropertyName is "" or nameof(ChangeGroupViewModel.IsOpen)) Notify(nameof(IsAnyDialogOpen)); };
        // A moved customer reads again, on the book and the open account.
        change.Changed += (_, args) =>
        {
            _ = LoadAsync();
            if (Account is { IsOpen: true } open && open.CustomerUid == args.CustomerUid)
                _ = open.ReloadAsync();
        };
        if (Account is { } account)
            account.ChangeGroup = change.BeginAsync;
    }

    public void UsePartyLink(PartyLinkViewModel link)
    {
        ArgumentNullException.ThrowIfNull(link);
        PartyLink = link;
    }

    public void UseCustomerSeller(CustomerSellerViewModel seller)
    {
        ArgumentNullException.ThrowIfNull(seller);
        Seller = seller;
    }

    /// <summary>The history is built on first use with the page's keys.</summary>
    public void UseHistory(Func<PageKeys, CustomerHistoryViewModel> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        buildHistory = build;
        if (Account is { } account)
            account.CanSeeHistory = true;
        Notify(nameof(CanOfferHistory));
    }

    // ----- the book -------------------------------------------------------------------------------

    /// <summary>Reads the customer book for the search and order; a newer read drops this one.</summary>
    public async Task LoadAsync()
    {
        reading?.Cancel();
        var cancel = new CancellationTokenSource();
        reading = cancel;
        int version = ++readVersion;
        loaded = true;
        Notify(nameof(IsReading));

        var search = new CustomerBookSearch
        {
            Term = searchText.Trim(),
            Filter = filter,
            IncludeArchived = showArchived,
            Order = order,
            Descending = descending,
            Limit = 200,
        };

        try
        {
            var outcome = await book.InvokeAsync(actors.BeginActionAs(), search, cancel.Token).ConfigureAwait(true);
            if (version != readVersion)
                return;

            Rows.Clear();
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                SetRefusal(localiser.Text(CustomerPageStringKeys.Failed));
            }
            else
            {
                SetRefusal(string.Empty);
                foreach (var entry in outcome.Result.Page.Rows)
                    Rows.Add(RowOf(entry));
            }
            ShowBalances(outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Cancelled by the operator or by a newer read: the rows on screen stay.
        }
        finally
        {
            if (version == readVersion)
            {
                reading = null;
                Notify(nameof(IsReading));
                Notify(nameof(EmptyText));
            }
            cancel.Dispose();
        }
    }

    /// <summary>Stops the read in flight; the rows on screen stay.</summary>
    public void CancelRead() => reading?.Cancel();

    /// <summary>Sorts the book by name or by balance; any other column keeps the order.</summary>
    public void SortBy(string? memberPath, ListSortDirection direction)
    {
        CustomerBookOrder? next = memberPath switch
        {
            nameof(CustomerRowViewModel.Name) => CustomerBookOrder.Name,
            nameof(CustomerRowViewModel.Balance) => CustomerBookOrder.Balance,
            _ => null,
        };
        if (next is not { } chosen)
            return;
        order = chosen;
        descending = direction == ListSortDirection.Descending;
        _ = LoadAsync();
    }

    /// <summary>A row opens the customer's account where there is one, else the edit drawer.</summary>
    public Task OpenAsync(CustomerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return OpenCustomerAsync(row.Uid);
    }

    public Task OpenCustomerAsync(Guid uid)
    {
        if (Account is { } account)
        {
            var opening = account.OpenAsync(uid);
            NotifySurfaces();
            return opening;
        }
        BeginEdit(uid);
        return Task.CompletedTask;
    }

    private CustomerRowViewModel RowOf(CustomerBookEntry entry)
    {
        string balance = string.Empty;
        var direction = ViewDirection.Clear;
        if (entry.Balance is { } owed)
        {
            direction = owed.Direction switch
            {
                BalanceDirection.CustomerOwes => ViewDirection.OwesYou,
                BalanceDirection.ShopOwes => ViewDirection.YouOwe,
                _ => ViewDirection.Clear,
            };
            balance = direction == ViewDirection.Clear
                ? localiser.Text(CustomersStringKeys.Settled)
                : formatter.AmountPlain(owed.Amount);
        }

        string last = entry.LastEntryAtUtc is { } at ? formatter.DateAndTime(at) : string.Empty;
        string detail = entry.Code.Length > 0 && entry.Phone.Length > 0 ? entry.Code + " · " + entry.Phone
            : entry.Code.Length > 0 ? entry.Code : entry.Phone;
        return new CustomerRowViewModel(entry.Uid, entry.Name.Length > 0 ? entry.Name : localiser.Text(CustomerPageStringKeys.RowNoName), detail, entry.IsWalkIn, entry.IsArchived, balance, direction, last);
    }

    // ----- history --------------------------------------------------------------------------------

    public void OpenHistoryFor(Guid uid)
    {
        if (buildHistory is null)
            return;
        History ??= buildHistory(PageKeys);
        History.BackRequested -= OnHistoryBack;
        History.BackRequested += OnHistoryBack;
        historyOpen = true;
        NotifySurfaces();
        _ = History.ShowAsync(uid);
    }

    /// <summary>The drawer's way into the customer it holds.</summary>
    public void SeeHistoryFromDrawer()
    {
        if (Form.IsNew)
            return;
        var uid = Form.Uid;
        Form.Close();
        OpenHistoryFor(uid);
    }

    public void CloseHistory()
    {
        if (!historyOpen)
            return;
        historyOpen = false;
        History?.OnHidden();
        NotifySurfaces();
    }

    private void OnHistoryBack(object? sender, EventArgs e) => CloseHistory();

    // ----- dialogs --------------------------------------------------------------------------------

    /// <summary>Closes whatever is over the page: the confirmation first, then the drawer.</summary>
    public void Dismiss()
    {
        if (Confirm.IsOpen)
        {
            Confirm.Close();
            return;
        }
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }
        if (IsFormShowing)
            RequestCloseForm();
    }

    protected override void Resolve()
    {
        NewLabel = localiser.Text(CustomerPageStringKeys.NewCustomer);
        RetryLabel = localiser.Text(CustomerPageStringKeys.Retry);
        CancelReadLabel = localiser.Text(CustomerPageStringKeys.Cancel);
        ColumnName = localiser.Text(CustomerPageStringKeys.ColumnCustomer);
        ColumnPhone = localiser.Text(CustomersStringKeys.ColumnPhone);
        ColumnBalance = localiser.Text(CustomerPageStringKeys.ColumnBalance);
        ColumnLastEntry = localiser.Text(CustomerPageStringKeys.ColumnDate);
        Form.Refresh();
        Confirm.Refresh();
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        reading?.Cancel();
        draftRegistration?.Dispose();
        Form.PropertyChanged -= OnFormChanged;
        if (History is { } history)
        {
            history.BackRequested -= OnHistoryBack;
            history.Dispose();
        }
    }

    private void OnFormChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "" or nameof(CustomerFormViewModel.DrawerMode))
            Notify(nameof(IsFormShowing));
    }

    private void SetRefusal(string text)
    {
        refusal = text;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>The strip's sums and chip counts from the book just read; a refused read blanks them.</summary>
    private void ShowBalances(CustomerBookResult? read)
    {
        totals = read?.Totals;
        counts = read?.Page.Counts;
        ChipOption[] chips =
        [
            new(nameof(CustomerBookFilter.All), localiser.Text(CustomerPageStringKeys.ChipAll), formatter.Count(counts?.All ?? 0)),
            new(nameof(CustomerBookFilter.OweYou), localiser.Text(CustomerPageStringKeys.ChipOweYou), formatter.Count(counts?.OweYou ?? 0), StatTone.Warn),
            new(nameof(CustomerBookFilter.YouOwe), localiser.Text(CustomerPageStringKeys.ChipYouOwe), formatter.Count(counts?.YouOwe ?? 0)),
        ];
        // Replaced in place, so the chip strip keeps its selection while the counts move.
        for (int index = 0; index < chips.Length; index++)
        {
            if (index == ViewOptions.Count)
                ViewOptions.Add(chips[index]);
            else if (ViewOptions[index] != chips[index])
                ViewOptions[index] = chips[index];
        }
        foreach (string name in (string[])[nameof(HasCustomer), nameof(OutstandingText), nameof(OutstandingDescription),
                     nameof(YouOweText), nameof(YouOweDescription), nameof(SelectedViewOption)])
            Notify(name);
    }

    private string Counted(ResourceKey key, int count) =>
        localiser.Plural(key, count, new Dictionary<string, string> { ["count"] = formatter.Count(count) });

    private void NotifySurfaces()
    {
        Notify(nameof(IsHistoryOpen));
        Notify(nameof(IsAccountOpen));
        Notify(nameof(IsListOpen));
    }
}
