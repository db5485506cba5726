namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

/// <summary>
/// The purchase bills page, under the purchases pages (<see cref="NavigationDestination.PurchasesBills"/>).
///
/// <see cref="PurchaseBillsSurface.List"/> shows the bills (search, supplier, status, date and minimum filters,
/// oldest or newest first) with the payables tiles; <see cref="PurchaseBillsSurface.Waiting"/> the goods receipts
/// still waiting for the supplier's bill; <see cref="PurchaseBillsSurface.ToPay"/> what is owed per supplier;
/// <see cref="PurchaseBillsSurface.Bill"/> one posted bill; <see cref="PurchaseBillsSurface.Enter"/> the entry of a
/// supplier's bill against its receipts. Pay, supplier, receipt, payment and return links leave through the
/// purchases route.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed partial class PurchaseBillsPageViewModel : LocalisedViewModel
{
    /// <summary>Rows per list read; the ledger's own default page.</summary>
    public const int PageSize = 100;

    private readonly PurchaseBillsServices services;
    private readonly Func<PurchasesIntent, bool> route;

    /// <summary>The waiting receipts last read, by receipt, so a row can name its supplier.</summary>
    private readonly Dictionary<Guid, GoodsReceiptRow> waitingByUid = [];

    private PurchaseBillsSurface surface = PurchaseBillsSurface.List;

    /// <summary>A route that arrived before the page was attached.</summary>
    private PurchasesIntent? pending;

    /// <summary>Only the newest list read paints rows, so a fast filter change never lands a stale page.</summary>
    private int listVersion;

    private PurchaseBillListPage? lastPage;
    private GoodsReceiptListPage? lastWaiting;
    private BillsToPay? lastToPay;
    private string refusal = string.Empty;
    private string notice = string.Empty;
    private string searchText = string.Empty;
    private string toPaySearchText = string.Empty;
    private bool filtersOpen;
    private bool oldestFirst;

    public PurchaseBillsPageViewModel(PurchaseBillsServices services, Func<PurchasesIntent, bool> route)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(route);
        this.services = services;
        this.route = route;
        Labels = new PurchaseBillsLabels(services.Localiser);
        Minimum = new InputField(InputRules.Money(services.Formatter.Profile), services.Localiser);
        billDate = services.Today();
        Duration = Purchases.PurchaseDateFilter.Create(services.Localiser, services.Formatter, services.Today, services.FirstDayOfWeek ?? (() => DayOfWeek.Monday));
        // The period picked is the bill dates listed.
        Duration.Applied += (_, _) =>
        {
            From = Duration.IsAnyDate ? null : Duration.Selection.Range.From;
            To = Duration.IsAnyDate ? null : Duration.Selection.Range.To;
            _ = LoadListAsync();
        };
    }

    /// <summary>The page's fixed words.</summary>
    public PurchaseBillsLabels Labels { get; }

    /// <summary>The link the posted bill's "Edit in bulk" opens through; the shell attaches it.</summary>
    public DocumentBulkEditLink BulkEdit { get; } = new();
    /// <summary>Whether the bulk-edit link is offered: only where a route to the grid is attached.</summary>
    public bool CanEditInBulk => BulkEdit.IsAttached;

    public ObservableCollection<PurchaseBillListRowViewModel> Rows { get; } = [];
    public ObservableCollection<WaitingReceiptRowViewModel> WaitingRows { get; } = [];
    public ObservableCollection<BillsToPayRowViewModel> ToPayRows { get; } = [];

    /// <summary>The suppliers the filter can pick, read when the page is attached.</summary>
    public IReadOnlyList<PurchaseBillSupplier> Suppliers { get; private set; } = [];

    /// <summary>The task of the load <see cref="Attach"/> started.</summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    public bool IsAttached { get; private set; }

    /// <summary>Which surface is open.</summary>
    public PurchaseBillsSurface Mode => surface;

    public bool IsList => surface == PurchaseBillsSurface.List;
    public bool IsWaiting => surface == PurchaseBillsSurface.Waiting;
    public bool IsToPay => surface == PurchaseBillsSurface.ToPay;
    public bool IsBill => surface == PurchaseBillsSurface.Bill;
    public bool IsEnter => surface == PurchaseBillsSurface.Enter;

    /// <summary>Every surface but the list has somewhere to go back to.</summary>
    public bool CanGoBack => surface != PurchaseBillsSurface.List;

    /// <summary>Whether this actor may enter a supplier's bill.</summary>
    public bool CanEnter => services.Permissions.Has(Permissions.PurchaseBillCreate);

    /// <summary>The waiting rows' "enter their bill" button shows on the same right.</summary>
    public bool CanEnterTheirBill => CanEnter;

    /// <summary>Whether this actor may read what goods cost.</summary>
    public bool ShowsCost => services.Permissions.Has(Permissions.ProductViewCost);

    /// <summary>Payments open as links only for those who may pay suppliers.</summary>
    public bool CanOpenPayments => services.Permissions.Has(Permissions.PurchasePay);

    /// <summary>Whether any line on the open bill or the bill being entered differs from its receipt.</summary>
    public bool HasDifferences => IsEnter
        ? EnterLines.Any(line => line.Differs)
        : BillLines.Any(line => line.Differs);

    public string SearchText
    {
        get => searchText;
        set { if (searchText != value) { searchText = value ?? string.Empty; Notify(); } }
    }

    public string ToPaySearchText
    {
        get => toPaySearchText;
        set { if (toPaySearchText != value) { toPaySearchText = value ?? string.Empty; Notify(); } }
    }

    public bool FiltersOpen => filtersOpen;

    /// <summary>One supplier's bills; null for all. Applies on the next search.</summary>
    public PurchaseBillSupplier? SupplierFilter { get; set; }

    /// <summary>The supplier filter's choices, one per supplier.</summary>
    public IReadOnlyList<Views.PickerOption> SupplierOptions => [.. Suppliers.Select(supplier => new Views.PickerOption(supplier.Uid, supplier.Name))];

    /// <summary>The supplier picked in the filter row; picking one lists that supplier's bills.</summary>
    public Views.PickerOption? SupplierChoice
    {
        get => SupplierFilter is { } chosen ? new Views.PickerOption(chosen.Uid, chosen.Name) : null;
        set
        {
            PurchaseBillSupplier? picked = value is null ? null : Suppliers.FirstOrDefault(supplier => Equals(supplier.Uid, value.Key));
            if (Equals(picked, SupplierFilter)) return;
            SupplierFilter = picked;
            Notify();
            _ = LoadListAsync();
        }
    }

    /// <summary>The bill dates listed.</summary>
    public DurationPickerViewModel Duration { get; }

    /// <summary>One status; null for every status. Applies on the next search.</summary>
    public BillStatus? StatusFilter { get; set; }

    public DateOnly? From { get; set; }
    public DateOnly? To { get; set; }

    /// <summary>The lowest bill total to list.</summary>
    public InputField Minimum { get; }

    public bool OldestFirst => oldestFirst;

    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>What the last action did (saved, voided).</summary>
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;

    public string OweText => Tile(lastPage?.Tiles.YouOwe);
    public string LateText => Tile(lastPage?.Tiles.Late);
    public string WeekText => Tile(lastPage?.Tiles.DueThisWeek);
    public string LaterText => Tile(lastPage?.Tiles.DueLater);

    /// <summary>How many goods receipts wait for their bill.</summary>
    public int WaitingCount => lastPage?.WaitingForBill ?? 0;
    public bool HasWaiting => WaitingCount > 0;

    public string WaitingLinkText => services.Localiser.Plural(PurchaseBillsStringKeys.WaitingLink, WaitingCount,
        PurchaseBillWords.Count(services.Formatter, WaitingCount));

    public bool IsEmpty => lastPage is not null && Rows.Count == 0;

    /// <summary>Why the list is empty: the search, the filters, or no bills at all.</summary>
    public string EmptyText => services.Localiser.Text(
        searchText.Trim().Length > 0 ? PurchaseBillsStringKeys.EmptySearch
        : HasFilters ? PurchaseBillsStringKeys.EmptyFiltered
        : PurchaseBillsStringKeys.EmptyText);

    public bool IsWaitingEmpty => lastWaiting is not null && WaitingRows.Count == 0;
    public bool IsToPayEmpty => lastToPay is not null && ToPayRows.Count == 0;

    private bool HasFilters => SupplierFilter is not null || StatusFilter is not null || From is not null || To is not null
        || Minimum.Text.Trim().Length > 0;

    /// <summary>Takes a route (a bill to show, a receipt to bill, the bills to pay); held until the page is attached.</summary>
    public Task OpenAsync(PurchasesIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (!IsAttached)
        {
            pending = intent;
            return Task.CompletedTask;
        }

        return intent.Kind switch
        {
            PurchasesIntentKind.ShowBill when intent.DocumentUid is { } bill => OpenBillAsync(bill),
            PurchasesIntentKind.EnterBill when intent.DocumentUid is { } receipt => EnterForReceiptAsync(receipt),
            PurchasesIntentKind.BillsToPay => OpenToPayAsync(),
            _ => BackToListAsync(),
        };
    }

    /// <summary>First showing: reads the supplier choices and opens the held route, or the list.</summary>
    public void Attach()
    {
        if (IsAttached)
            return;
        IsAttached = true;
        // The pack names a bill line is written in are read here too, not only by Goods received.
        services.Sources.RefreshUnitNames();
        Suppliers = services.Sources.Suppliers();
        Notify(nameof(SupplierOptions));
        var intent = pending;
        pending = null;
        Loading = intent is null ? LoadListAsync() : OpenAsync(intent);
    }

    /// <summary>Escape steps back one level; false when there was nothing to step back from.</summary>
    public bool Escape()
    {
        if (voidAsked)
        {
            CancelVoid();
            return true;
        }
        if (matchOpen)
        {
            matchOpen = false;
            Notify(nameof(IsMatchOpen));
            return true;
        }
        switch (surface)
        {
            case PurchaseBillsSurface.Enter:
                _ = LeaveEditorAsync();
                return true;
            case PurchaseBillsSurface.Waiting or PurchaseBillsSurface.ToPay or PurchaseBillsSurface.Bill:
                _ = BackToListAsync();
                return true;
        }
        if (filtersOpen)
        {
            ToggleFilters();
            return true;
        }
        return false;
    }

    public Task SearchAsync() => LoadListAsync();

    public void ToggleFilters()
    {
        filtersOpen = !filtersOpen;
        Notify(nameof(FiltersOpen));
    }

    public Task ClearFiltersAsync()
    {
        SupplierFilter = null;
        Notify(nameof(SupplierChoice));
        StatusFilter = null;
        From = null;
        To = null;
        Duration.Reset();
        Minimum.Clear();
        SearchText = string.Empty;
        return LoadListAsync();
    }

    /// <summary>Lists by bill date, newest first when <paramref name="descending"/>.</summary>
    public Task SortByDateAsync(bool descending)
    {
        oldestFirst = !descending;
        Notify(nameof(OldestFirst));
        return LoadListAsync();
    }

    public Task BackToListAsync()
    {
        Show(PurchaseBillsSurface.List);
        return LoadListAsync();
    }

    public Task OpenAsync(PurchaseBillListRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return OpenBillAsync(row.Uid);
    }

    /// <summary>Reads the bills list with the current search, filters and order.</summary>
    public async Task LoadListAsync()
    {
        int version = ++listVersion;
        var query = new PurchaseBillQuery
        {
            AsOfUtc = services.Now(),
            SupplierUid = SupplierFilter?.Uid,
            Statuses = StatusFilter is { } status ? [status] : [],
            From = From,
            To = To,
            MinimumTotal = Minimum.TryGetMoney(services.Currency, out Money minimum) ? minimum : null,
            Search = searchText.Trim(),
            Limit = PageSize,
            OldestFirst = oldestFirst,
        };

        var outcome = await services.Billing.Bills.InvokeAsync(services.Actors.BeginActionAs(), query).ConfigureAwait(true);
        if (version != listVersion)
            return;

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // Figures the actor may not see do not stay on screen.
            lastPage = null;
            Rows.Clear();
            SetRefusal(services.Localiser.Text(PurchaseBillsStringKeys.Refused));
        }
        else
        {
            lastPage = outcome.Result;
            SetRefusal(string.Empty);
            PaintRows();
        }
        NotifyList();
    }

    public Task OpenWaitingAsync()
    {
        Show(PurchaseBillsSurface.Waiting);
        return LoadWaitingAsync();
    }

    private async Task LoadWaitingAsync()
    {
        var outcome = await services.Receipts.InvokeAsync(services.Actors.BeginActionAs(),
            new GoodsReceiptQuery { WaitingForBillOnly = true, Limit = PageSize }).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            lastWaiting = null;
            waitingByUid.Clear();
            WaitingRows.Clear();
            SetRefusal(services.Localiser.Text(PurchaseBillsStringKeys.Refused));
        }
        else
        {
            lastWaiting = outcome.Result;
            SetRefusal(string.Empty);
            PaintWaiting();
        }
        Notify(nameof(IsWaitingEmpty));
    }

    public Task OpenToPayAsync()
    {
        Show(PurchaseBillsSurface.ToPay);
        return SearchToPayAsync();
    }

    /// <summary>Reads what is owed per supplier, narrowed by the To pay search.</summary>
    public async Task SearchToPayAsync()
    {
        var outcome = await services.Billing.ToPay.InvokeAsync(services.Actors.BeginActionAs(),
            new BillsToPayQuery(services.Now(), toPaySearchText.Trim())).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            lastToPay = null;
            ToPayRows.Clear();
            SetRefusal(services.Localiser.Text(PurchaseBillsStringKeys.Refused));
        }
        else
        {
            lastToPay = outcome.Result;
            SetRefusal(string.Empty);
            PaintToPay();
        }
        Notify(nameof(IsToPayEmpty));
    }

    /// <summary>Pays the supplier of a To pay row, on the payments page.</summary>
    public void PaySupplier(BillsToPayRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        route(PurchasesIntent.Pay(row.SupplierUid));
    }

    protected override void Resolve()
    {
        PaintRows();
        PaintWaiting();
        PaintToPay();
        PaintBill();
        PaintEnter();
    }

    private void PaintRows()
    {
        Rows.Clear();
        if (lastPage is null)
            return;
        var now = services.Now();
        foreach (var row in lastPage.Items)
            Rows.Add(new PurchaseBillListRowViewModel(row, services.Formatter, services.Localiser, now));
    }

    private void PaintWaiting()
    {
        waitingByUid.Clear();
        WaitingRows.Clear();
        if (lastWaiting is null)
            return;
        foreach (var row in lastWaiting.Items)
        {
            waitingByUid[row.ReceiptUid] = row;
            WaitingRows.Add(new WaitingReceiptRowViewModel(row, services.Formatter, services.Localiser));
        }
    }

    private void PaintToPay()
    {
        ToPayRows.Clear();
        if (lastToPay is null)
            return;
        foreach (var row in lastToPay.Items)
            ToPayRows.Add(new BillsToPayRowViewModel(row, services.Formatter, services.Localiser));
    }

    private string Tile(Money? amount) => amount is { } value ? services.Formatter.AmountPlain(value) : string.Empty;

    private void Show(PurchaseBillsSurface next)
    {
        if (surface == next)
            return;
        surface = next;
        if (next != PurchaseBillsSurface.Bill)
            voidAsked = false;
        if (next != PurchaseBillsSurface.Enter)
            matchOpen = false;
        Notify(nameof(Mode));
        Notify(nameof(IsList));
        Notify(nameof(IsWaiting));
        Notify(nameof(IsToPay));
        Notify(nameof(IsBill));
        Notify(nameof(IsEnter));
        Notify(nameof(CanGoBack));
        Notify(nameof(CanFindTheBill));
        Notify(nameof(CanPay));
        Notify(nameof(HasDifferences));
        Notify(nameof(IsVoidAsked));
        Notify(nameof(IsMatchOpen));
    }

    private void SetRefusal(string text)
    {
        refusal = text;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    private void SetNotice(string text)
    {
        notice = text;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
    }

    private void NotifyList()
    {
        Notify(nameof(OweText));
        Notify(nameof(LateText));
        Notify(nameof(WeekText));
        Notify(nameof(LaterText));
        Notify(nameof(WaitingCount));
        Notify(nameof(HasWaiting));
        Notify(nameof(WaitingLinkText));
        Notify(nameof(IsEmpty));
        Notify(nameof(EmptyText));
    }
}
