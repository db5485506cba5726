/*
 * Backs the supplier-payments page by fetching a filtered list and summary tiles through
 * services.List on a worker thread. Only the supplier, date range and committed search term reach
 * that query. The tender chip and the 12-row page are applied in memory afterwards by FilteredRows
 * and RebuildRows. A generation counter lets only the newest load write state, and nothing is
 * written after Dispose. The Pay and Detail child view models raise Paid and Voided, which post a
 * notice and reload; their open-state changes are relayed here. Resolve rebuilds every localised
 * string, the tiles, the chips and the visible rows from the current fields.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using System.Runtime.CompilerServices;
using Symbol = FluentIcons.Common.Symbol;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The payments list: three summary tiles, a tender chip row and the payment rows with a
/// "cleared" phrase - advance surplus is named, never implied. Opening a row shows the payment's receipt.</summary>
[EditionFeature(Feature.Procurement)]
public sealed class SupplierPaymentsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>
    /// Rows per page. PageCount rounds up with it, so 25 filtered rows give (25 + 11) / 12 = 3
    /// pages.
    /// </summary>
    public const int PageSize = 12;
    /// <summary>
    /// Chip key meaning no tender filter. FilteredRows returns the loaded list unchanged while it
    /// is active.
    /// </summary>
    private const string AllChipKey = "all";

    private readonly SupplierPaymentsServices services;
    private SupplierPaymentTiles? tiles;
    private bool truncated;
    private int pageIndex;
    /// <summary>
    /// Bumped by every LoadAsync and by Dispose. A load whose captured value no longer matches
    /// discards its result.
    /// </summary>
    private int generation;
    private bool disposed;
    private bool isFiltersOpen;
    private PickerOption? supplierFilter;
    private bool hasLoaded;
    /// <summary>
    /// Rows from the last executed load. A refusal empties it; an exception leaves the previous
    /// rows in place.
    /// </summary>
    private IReadOnlyList<SupplierPaymentRow> loaded = [];
    private string searchText = string.Empty;
    /// <summary>
    /// The committed term sent to the query. Typed text in searchText only gets here through
    /// SearchAsync.
    /// </summary>
    private string searched = string.Empty;
    /// <summary>
    /// Active tender chip. RebuildChips falls back to the all chip when this key no longer appears
    /// among the loaded tenders.
    /// </summary>
    private string chipKey = AllChipKey;
    /// <summary>
    /// A non-empty refusal or failure string is itself the flag for that state (see IsRefused and
    /// HasFailure).
    /// </summary>
    private string refusal = string.Empty;
    private string failure = string.Empty;

    public SupplierPaymentsPageViewModel(
        SupplierPaymentsServices services,
        Func<PurchasesIntent, bool> route,
        Func<NavigationDestination, bool> canNavigate)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(canNavigate);
        this.services = services;
        this.DateRule = InputRules.Date(services.Formatter.Profile);
        this.Affix = MoneyAffix.From(services.Formatter);
        this.Duration = PurchaseDateFilter.Create(services.Localiser, services.Formatter, services.Today, services.FirstDayOfWeek);
        // A newly applied date range restarts on the first page and reloads. The load is started
        // without being awaited.
        this.Duration.Applied += (_, _) =>
        {
            this.pageIndex = 0;
            _ = this.LoadAsync();
        };
        this.PageKeys = new PageKeys(services.Localiser, null, SalesCommand.PageFind, SalesCommand.PageNew);
        this.Pay = new SupplierPayDialogViewModel(services);
        this.Detail = new SupplierPaymentDetailViewModel(services, route, canNavigate);
        // These four subscriptions are removed again in Dispose.
        this.Pay.Paid += this.OnPaid;
        this.Pay.PropertyChanged += this.OnChildChanged;
        this.Detail.Voided += this.OnVoided;
        this.Detail.PropertyChanged += this.OnChildChanged;
        // Filling Words and the other texts here means they exist before the first load, which
        // DialogAccessibleName relies on.
        this.Resolve();
    }

    /// <summary>The page's key map.</summary>
    public PageKeys PageKeys { get; }
    public event EventHandler? FindFocusRequested;

    public IValueFormatter Formatter => this.services.Formatter;

    /// <summary>The pay dialog.</summary>
    public SupplierPayDialogViewModel Pay { get; }

    /// <summary>The open payment's receipt - a sibling like the customer side's detail and return views.</summary>
    public SupplierPaymentDetailViewModel Detail { get; }

    public TableChromeText? TableChrome { get; private set; }

    public MoneyAffix Affix { get; }

    public IInputRule DateRule { get; }

    /// <summary>The tender chips, led by <c>all</c> - the tenders' own names.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = new();

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string EscapeKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;

    /// <summary>The summary tiles above the table - empty until the tiles have loaded.</summary>
    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    /// <summary>True while the tiles row should render at all.</summary>
    public bool HasTiles => this.Tiles.Count > 0;

    /// <summary>The active chip.</summary>
    public ChipOption? SelectedChip
    {
        // Yields null when chipKey matches no chip, for example before any rows have loaded and
        // Chips is empty.
        get => this.Chips.FirstOrDefault(chip => chip.Key == this.chipKey);
        set
        {
            // Ignoring null and the current chip means reselecting it does not reset the page.
            if (value is null || value.Key == this.chipKey) return;

            this.chipKey = value.Key;
            // Chip filtering happens in memory only, so this rebuilds rows without a reload.
            this.pageIndex = 0;
            this.RebuildRows();
            this.Refresh();
        }
    }

    public BatchCollection<SupplierPaymentListRowViewModel> Rows { get; } = new();

    /// <summary>Filter suppliers built from loaded rows, never the Core catalogue.</summary>
    public IReadOnlyList<PickerOption> FilterSuppliers { get; private set; } = [];

    /// <summary>
    /// Only stores the text; nothing reloads until SearchAsync commits it.
    /// </summary>
    public string SearchText { get => this.searchText; set => this.searchText = value ?? string.Empty; }

    public bool IsFiltersOpen => this.isFiltersOpen;

    public PickerOption? SupplierFilter
    {
        get => this.supplierFilter;
        set
        {
            // The static Equals treats two nulls as equal, so clearing an already-clear filter
            // does nothing.
            if (Equals(this.supplierFilter, value)) return;

            this.supplierFilter = value;
            this.pageIndex = 0;
            this.Notify(nameof(this.SupplierFilter));
            // The supplier is part of the server query, so a change restarts on page one with a
            // fresh load.
            _ = this.LoadAsync();
        }
    }

    public DurationPickerViewModel Duration { get; }
    /// <summary>
    /// Both bounds become null for "any date", leaving the query unbounded on either side.
    /// </summary>
    private DateOnly? FromDate => this.Duration.IsAnyDate ? null : this.Duration.Selection.Range.From;
    private DateOnly? ToDate => this.Duration.IsAnyDate ? null : this.Duration.Selection.Range.To;

    public string Caption { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string TruncatedText { get; private set; } = string.Empty;

    /// <summary>True when a filter, search, or date narrows the list - gates the narrow empty state against
    /// the firstrun card.</summary>
    public bool IsNarrowed => this.searched.Length > 0 || this.supplierFilter is not null || !this.Duration.IsAnyDate;
    /// <summary>
    /// Clamps into [0, PageCount - 1]. With 3 pages, 7 becomes 2 and -1 becomes 0. An unchanged
    /// index skips the rebuild.
    /// </summary>
    public int PageIndex { get => this.pageIndex; set { var next = Math.Clamp(value, 0, Math.Max(0, this.PageCount - 1)); if (this.pageIndex == next) return; this.pageIndex = next; this.RebuildRows(); this.Notify(nameof(this.PageIndex)); this.Notify(nameof(this.Rows)); } }
    /// <summary>
    /// Counted after the chip filter, so paging and the caption follow the active chip. Each call
    /// re-filters the loaded rows.
    /// </summary>
    public int TotalRows => this.FilteredRows().Count;
    /// <summary>
    /// Max(1, ...) keeps at least one page even when nothing matches.
    /// </summary>
    public int PageCount => Math.Max(1, (this.TotalRows + PageSize - 1) / PageSize);
    public bool IsTruncated => this.truncated;
    public string Refusal => this.refusal;
    public bool IsRefused => this.refusal.Length > 0;
    public string Failure => this.failure;
    public bool HasFailure => this.failure.Length > 0;
    public bool HasMessages => this.HasFailure || this.IsRefused;
    /// <summary>
    /// Only true after a load that returned nothing with no narrowing, refusal or failure. This
    /// separates a shop with no payments yet from an empty search result.
    /// </summary>
    public bool IsEmptyShop => this.hasLoaded && this.loaded.Count == 0 && !this.IsNarrowed && !this.IsRefused && !this.HasFailure;

    /// <summary>False while the empty-shop card or a refusal takes the list's place.</summary>
    public bool ShowsList => !this.IsEmptyShop && !this.IsRefused;

    /// <summary>True while the receipt page owns the area - the table steps out, breadcrumb intact.
    /// Dialogs overlay the page without stepping it out.</summary>
    public bool IsDetail => this.Detail.IsOpen;

    /// <summary>True while the table shows.</summary>
    public bool IsList => !this.Detail.IsOpen;

    public bool CanPay => this.services.Permissions.Has(Permissions.PurchasePay);

    public bool IsAnyDialogOpen => this.Pay.IsOpen || this.Detail.IsVoidOpen;

    /// <summary>The dialog panel width: the wider pay sheet, the standard void prompt otherwise.</summary>
    public double DialogWidth => this.Pay.IsOpen ? 620 : 480;

    /// <summary>
    /// Names the pay dialog from Words when it is open, otherwise the void prompt's title.
    /// </summary>
    public string DialogAccessibleName => this.Pay.IsOpen ? this.Words["dialog_title"] : this.Detail.VoidTitle;

    /// <summary>Loads the tiles and rows for the current filters; a load overtaken by a newer one or by
    /// disposal is dropped.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A disposed page starts no work.
        if (disposed) return;

        // Captures this load's generation before any await, so that later checks can spot a newer
        // load.
        var gen = ++this.generation;

        try
        {
            var actor = this.services.Actors.BeginActionAs();
            SupplierPaymentFilter filter = new()
            {
                SupplierUid = this.supplierFilter?.Key is Guid supplierUid ? supplierUid : null,
                From = this.FromDate,
                To = this.ToDate,
                Term = this.searched,
            };
            SupplierPaymentsQuery query = new(filter, this.services.Today(), this.services.Now());
            // The query runs on the thread pool. ConfigureAwait(true) resumes on the captured
            // context, so the state writes below happen there.
            var outcome = await Task.Run(() => this.services.List.InvokeAsync(actor, query, cancellationToken), cancellationToken).ConfigureAwait(true);

            // Drops the result if the page was disposed, or a later LoadAsync started while this
            // one awaited.
            if (this.disposed || gen != this.generation) return;

            // Any verdict other than Executed, or an Executed outcome without a result, counts as
            // refused. LicenceLocked gets its own message.
            if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } view })
            {
                this.loaded = [];
                this.tiles = null;
                this.truncated = false;
                this.failure = string.Empty;
                this.refusal = outcome.Verdict is GuardVerdict.LicenceLocked
                    ? this.services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : this.services.Localiser.Text(SupplierPaymentsStringKeys.Refused);
            }
            else
            {
                this.refusal = string.Empty;
                this.failure = string.Empty;
                this.loaded = view.Rows;
                this.tiles = view.Tiles;
                this.truncated = view.Truncated;

                // Supplier options are rebuilt only from unfiltered loads; a filtered load would
                // shrink them to the chosen supplier. Rows are grouped by supplier id, named from
                // the first row, and sorted case-insensitively by current culture.
                if (this.supplierFilter is null)
                {
                    this.FilterSuppliers = [.. view.Rows.GroupBy(row => row.SupplierUid).Select(group => new PickerOption(group.Key, group.First().SupplierName)).OrderBy(option => option.Title, StringComparer.CurrentCultureIgnoreCase)];
                }
            }

            this.hasLoaded = true;
            // Re-clamps because the new result may have fewer pages than the current index allows.
            this.pageIndex = Math.Clamp(this.pageIndex, 0, Math.Max(0, this.PageCount - 1));
            this.Refresh();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (this.disposed || gen != this.generation) return;

            this.hasLoaded = true;
            this.failure = this.services.Localiser.Text(SupplierPaymentsStringKeys.Failed);
            this.Refresh();
        }
    }

    /// <summary>The page base's explicit refresh - a reload.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) => this.LoadAsync(cancellationToken);

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Only a re-shown page reloads here; the first showing does not.
        if (!firstTime) KeptPageRefresh.RunAsync(() => this.RefreshAsync());
    }

    void IPageLifecycle.OnHidden() { }

    /// <summary>The Search button (and Enter in the box): folds the typed text into scope and reloads from
    /// the first row - the receiving page's shape.</summary>
    public Task SearchAsync()
    {
        // Trimming means whitespace-only input commits an empty term, which does not count as
        // narrowing.
        this.searched = this.searchText.Trim();
        this.pageIndex = 0;
        return this.LoadAsync();
    }

    public void ToggleFilters()
    {
        this.isFiltersOpen = !this.isFiltersOpen;
        this.Refresh();
    }

    public Task ClearFiltersAsync()
    {
        // Writes the field instead of the SupplierFilter setter, so the setter's own load is not
        // started; a single load runs at the end.
        this.supplierFilter = null;
        this.Duration.Reset();
        this.searchText = string.Empty;
        this.searched = string.Empty;
        this.pageIndex = 0;
        this.Refresh();
        return this.LoadAsync();
    }

    /// <summary>"+ supplier payment": opens the pay dialog over the list when paying is allowed and no
    /// receipt is open.</summary>
    public async Task BeginPayAsync()
    {
        // Paying needs the PurchasePay permission and no open receipt.
        if (!this.CanPay || this.Detail.IsOpen) return;

        await this.Pay.BeginAsync();
        this.Refresh();
    }

    /// <summary>A payment id straight in - the receipt opens. True when the detail opened.</summary>
    public async Task<bool> OpenPaymentAsync(Guid paymentUid)
    {
        var opened = await this.Detail.OpenAsync(paymentUid);
        this.Refresh();
        return opened;
    }

    /// <summary>The tray's intent: a pay intent opens the dialog with the carried supplier and target; a
    /// payment id opens its receipt.</summary>
    public async Task TakeAsync(PurchasesIntent? intent)
    {
        if (intent is null) return;

        switch (intent.Kind)
        {
            case PurchasesIntentKind.Pay:
                if (this.CanPay)
                {
                    // Carries the intent's supplier and document into the dialog. Without
                    // permission the intent is silently dropped.
                    await this.Pay.BeginAsync(intent.SupplierUid, intent.DocumentUid);
                    this.Refresh();
                }

                break;
            // Only matches when a document id is present; other intents do nothing.
            case PurchasesIntentKind.ShowPayment when intent.DocumentUid is { } paymentUid:
                await this.OpenPaymentAsync(paymentUid);
                break;
        }
    }

    /// <summary>Escape stack: void prompt (back to the payment) > dialog (close) > detail (back to the
    /// list).</summary>
    public bool Escape()
    {
        // The void prompt sits inside the open receipt, so it closes first and leaves the receipt
        // showing. A false return leaves the key to the caller.
        if (this.Detail.IsVoidOpen)
        {
            this.Detail.KeepPayment();
            return true;
        }

        if (this.Pay.IsOpen)
        {
            this.Pay.Cancel();
            return true;
        }

        if (this.Detail.IsOpen)
        {
            this.Detail.Close();
            return true;
        }

        return false;
    }

    public void Dispose()
    {
        this.disposed = true;
        // Invalidates any in-flight load so that its result is discarded.
        this.generation++;
        this.Pay.Paid -= this.OnPaid;
        this.Pay.PropertyChanged -= this.OnChildChanged;
        this.Detail.Voided -= this.OnVoided;
        this.Detail.PropertyChanged -= this.OnChildChanged;
    }

    protected override void Resolve()
    {
        var localiser = this.services.Localiser;
        var format = this.services.Formatter;
        this.Words = SupplierPaymentsStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        this.TableChrome = TableChromeText.From(localiser, format);
        this.EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        this.NewKey = this.PageKeys.Label(SalesCommand.PageNew);
        this.FindKey = this.PageKeys.Label(SalesCommand.PageFind);
        this.Tiles = this.TilesOf();
        this.RebuildChips();
        this.RebuildRows();

        var total = this.TotalRows;
        // The caption counts the chip-filtered total, not only the current page.
        this.Caption = localiser.Plural(SupplierPaymentsStringKeys.TableCaption, total, new Dictionary<string, string> { ["count"] = format.Count(total) });
        // Blank when the page has rows or a refusal shows. Otherwise it names the committed search
        // term, or falls back to the generic filtered message.
        this.EmptyText = this.Rows.Count > 0 || this.IsRefused
            ? string.Empty : this.searched.Length > 0
            ? localiser.Text(SupplierPaymentsStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = this.searched })
            : localiser.Text(SupplierPaymentsStringKeys.EmptyFiltered);
        // Shown only when the last executed load reported that its rows were cut short.
        this.TruncatedText = this.truncated ? localiser.Text(SupplierPaymentsStringKeys.Truncated) : string.Empty;
    }

    /// <summary>
    /// Tender matching is ordinal and exact, the same comparison RebuildChips groups with.
    /// </summary>
    private IReadOnlyList<SupplierPaymentRow> FilteredRows() => this.chipKey == AllChipKey
        ? this.loaded
        : [.. this.loaded.Where(row => string.Equals(row.MethodName, this.chipKey, StringComparison.Ordinal))];

    private IReadOnlyList<SummaryTileItem> TilesOf()
    {
        var t = this.tiles;
        // No tile data means an empty list, which makes HasTiles false and hides the row.
        if (t is null) return [];

        var localiser = this.services.Localiser;
        var format = this.services.Formatter;
        return
        [
            new SummaryTileItem("owe", localiser.Text(SupplierPaymentsStringKeys.TileOweLabel), format.AmountPlain(t.YouOwe), localiser.Plural(t.OwedTruncated ? SupplierPaymentsStringKeys.TileOweLineFloor : SupplierPaymentsStringKeys.TileOweLine, t.OwedSuppliers, Count(t.OwedSuppliers)), StatTone.Warn, this.Affix.Text, this.Affix.Before),
            new SummaryTileItem("paid", localiser.Text(SupplierPaymentsStringKeys.TilePaidLabel), format.AmountPlain(t.PaidThisMonth), localiser.Plural(SupplierPaymentsStringKeys.TilePaidLine, t.PaidCount, Count(t.PaidCount)), StatTone.Neutral, this.Affix.Text, this.Affix.Before),
            new SummaryTileItem("due", localiser.Text(SupplierPaymentsStringKeys.TileDueLabel), format.AmountPlain(t.DueThisWeek), localiser.Plural(SupplierPaymentsStringKeys.TileDueLine, t.DueBills, Count(t.DueBills)), t.DueThisWeek.ScaledUnits > 0 ? StatTone.Loss : StatTone.Neutral, this.Affix.Text, this.Affix.Before),
        ];

        // Builds the count argument shared by the plural lines above.
        Dictionary<string, string> Count(long value) => new() { ["count"] = format.Count(value) };
    }

    /// <summary>The tender chips come from the loaded rows - the tenders' own names, grouped ordinally.</summary>
    private void RebuildChips()
    {
        List<ChipOption> next = [];
        // Chips exist only while the list shows rows. Otherwise the set is empty, and the check
        // below resets the key to all.
        if (this.ShowsList && this.loaded.Count > 0)
        {
            next.Add(new ChipOption(AllChipKey, this.services.Localiser.Text(SupplierPaymentsStringKeys.ChipAll), this.services.Formatter.Count(this.loaded.Count), StatTone.Neutral));
            // Rows with an empty method name get no chip of their own and are counted only under
            // all. GroupBy keeps the order in which tenders first appear.
            foreach (var tender in this.loaded.Where(row => row.MethodName.Length > 0).GroupBy(row => row.MethodName, StringComparer.Ordinal))
            {
                next.Add(new ChipOption(tender.Key, tender.Key, this.services.Formatter.Count(tender.Count()), StatTone.Neutral));
            }
        }

        // The chip the user chose disappears from the new set, for example after a reload, so the
        // page falls back to showing every tender.
        if (next.All(chip => chip.Key != this.chipKey))
        {
            this.chipKey = AllChipKey;
        }

        // Leaves the collection alone when the new chips equal the current ones, so bound controls
        // are not reset on every Resolve.
        if (this.Chips.SequenceEqual(next))
        {
            return;
        }

        this.Chips.Clear();
        foreach (var chip in next)
        {
            this.Chips.Add(chip);
        }
    }

    private void RebuildRows()
    {
        // Takes PageSize rows from pageIndex * PageSize, so index 1 shows filtered rows 12 to 23.
        KeptPageRefresh.Replace(this.Rows, [.. this.FilteredRows().Skip(this.pageIndex * PageSize).Take(PageSize).Select(this.RowOf)]);
    }

    private SupplierPaymentListRowViewModel RowOf(SupplierPaymentRow row)
    {
        var localiser = this.services.Localiser;
        var format = this.services.Formatter;
        return new SupplierPaymentListRowViewModel(
            row.PaymentUid,
            row.DocumentNumber,
            format.DateAndTime(row.OccurredAtUtc),
            row.SupplierName,
            row.IsCredit ? localiser.Text(SupplierPaymentsStringKeys.CreditMethod) : row.MethodName,
            row.AccountName.Length > 0 ? row.AccountName : row.FromDrawer ? localiser.Text(SupplierPaymentsStringKeys.FromDrawer) : string.Empty,
            this.ClearedOf(row),
            format.AmountPlain(row.Amount),
            row.ByName,
            row.IsReversal ? localiser.Text(SupplierPaymentsStringKeys.PillVoid) : row.IsVoided ? localiser.Text(SupplierPaymentsStringKeys.PillVoided) : string.Empty,
            row.IsReversal || row.IsVoided);
    }

    /// <summary>The cleared phrase: "3 bills" / "GRN-0001 part" / "Advance - cleared IQD 250 and
    /// banked as supplier advance" - the surplus named, never implied.</summary>
    private string ClearedOf(SupplierPaymentRow row)
    {
        var localiser = this.services.Localiser;
        var format = this.services.Formatter;

        // A reversal row names the payment it reverses instead of any bills.
        if (row.IsReversal)
        {
            return localiser.Text(SupplierPaymentsStringKeys.ClearedVoidOf, new Dictionary<string, string> { ["number"] = row.ReversesNumber });
        }

        // No bills reads as an advance. One bill shows its number with full or part wording. More
        // bills give a plural count.
        var cleared = row.Bills.Count switch
        {
            0 => localiser.Text(SupplierPaymentsStringKeys.ClearedAdvance),
            1 => localiser.Text(row.Bills[0].ClearedInFull ? SupplierPaymentsStringKeys.ClearedFull : SupplierPaymentsStringKeys.ClearedPart, new Dictionary<string, string> { ["bill"] = row.Bills[0].BillNumber }),
            var count => localiser.Plural(SupplierPaymentsStringKeys.ClearedMany, count, new Dictionary<string, string> { ["count"] = format.Count(count) }),
        };

        // Surplus is appended only when bills were also cleared. For example, 3 bills plus 250 of
        // advance yields ClearedPlusAdvance with cleared set to the 3-bills phrase; with no bills
        // the advance phrase stands alone.
        return row.Bills.Count > 0 && row.Advance.ScaledUnits > 0
            ? localiser.Text(SupplierPaymentsStringKeys.ClearedPlusAdvance, new Dictionary<string, string> { ["cleared"] = cleared, ["advance"] = format.Amount(row.Advance) })
            : cleared;
    }

    private void OnPaid(object? sender, SupplierPaid paid)
    {
        var format = this.services.Formatter;
        // A missing credit is formatted as zero in the page's currency, so the credit placeholder
        // always has a value.
        Dictionary<string, string> words = new() { ["amount"] = format.Amount(paid.Amount), ["supplier"] = paid.SupplierName, ["number"] = paid.Number, ["advance"] = format.Amount(paid.Advance), ["credit"] = format.Amount(paid.Credit ?? Money.Zero(this.services.Currency)) };
        // Checked in order: credit above zero with a zero amount is credit-only; any credit above
        // zero is paid-with-credit; advance above zero is paid-advance; anything else is the plain
        // notice.
        var key = paid is not null && paid.Credit is { } credit && credit.ScaledUnits > 0 && paid.Amount.IsZero ? SupplierPaymentsStringKeys.NoticeCreditOnly : paid is not null && paid.Credit is { } creditMove && creditMove.ScaledUnits > 0 ? SupplierPaymentsStringKeys.NoticePaidWithCredit : paid is not null && paid.Advance.ScaledUnits > 0 ? SupplierPaymentsStringKeys.NoticePaidAdvance : SupplierPaymentsStringKeys.NoticePaid;
        this.services.Notifier.Info(this.services.Localiser.Text(key, words));

        // After paying, the list returns to page one, asks the view to focus the find box, then
        // reloads.
        this.pageIndex = 0;
        this.Refresh();
        this.FindFocusRequested?.Invoke(this, EventArgs.Empty);
        _ = this.LoadAsync();
    }

    private void OnVoided(object? sender, string number)
    {
        this.services.Notifier.Info(this.services.Localiser.Text(SupplierPaymentsStringKeys.NoticeVoided, new Dictionary<string, string> { ["number"] = number }));
        // A void keeps the current page and only reloads.
        this.Refresh();
        _ = this.LoadAsync();
    }

    /// <summary>Relays the child dialogs' open flags to the page's dependent properties.</summary>
    private void OnChildChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty property name signals that every property changed, so it is relayed as well.
        if (e.PropertyName is nameof(SupplierPayDialogViewModel.IsOpen) or nameof(SupplierPaymentDetailViewModel.IsVoidOpen) or "")
        {
            this.Notify(nameof(this.IsAnyDialogOpen));
            this.Notify(nameof(this.DialogWidth));
            this.Notify(nameof(this.DialogAccessibleName));
            this.Notify(nameof(this.IsDetail));
            this.Notify(nameof(this.IsList));
        }
    }
}
