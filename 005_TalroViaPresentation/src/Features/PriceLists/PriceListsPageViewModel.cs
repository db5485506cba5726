using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>
/// The group price lists screen: every price group named with its size, how many members ride a
/// special price, how many sit at minimum, and when it last moved — opening one swaps the same page
/// into the per-group grid, one screen for the whole of this, so the price, the minimum, the retail
/// and the "how we got this number" audit all live where the work does.
/// </summary>
[EditionFeature(Feature.GroupPricing)]
public sealed partial class PriceListsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable {
    public const int PageSize = 25;

    private readonly IGroupPricing pricing;
    private readonly IPriceListSources sources;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    private readonly Func<UserActor?> actor;
    private readonly PriceListLinks links;
    private readonly IWriteOwnershipQuery? writeOwnership;

    private readonly PagedRows<PriceListGroupRow> groupRows = new();
    private readonly List<PriceListCategory> categories = new();
    private readonly List<PriceListBrand> brands = new();
    private readonly Dictionary<Guid, PendingEdit> pending = new();
    private IReadOnlyList<GroupPriceSummary> summaries = Array.Empty<GroupPriceSummary>();
    private bool namesRead;

    private GroupPriceSummary? openGroup;
    private GroupPricePage? gridPage;
    private PriceListsMode mode;
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    private string refusal = string.Empty;
    private string notice = string.Empty;
    private string gridRefusal = string.Empty;

    private bool barNoticeBlocks;
    private string barNotice = string.Empty;
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private int pageIndex;
    private PriceListSourceChoice? selectedSource;
    private PickerOption? selectedCategory;
    private PickerOption? selectedBrand;
    private bool reconciling;
    private bool isHowOpen;
    private bool isLeaveOpen;
    private bool isSaving;
    private bool disposed;
    private int generation;

    private Guid? focusProduct;
    private Action? afterLeave;

    public PriceListsPageViewModel(IGroupPricing pricing, IPriceListSources sources, ILocaliser localiser, IValueFormatter formatter, INotifier notifier, Func<UserActor?> actor, PriceListLinks links, IWriteOwnershipQuery? writeOwnership = null) {
        ArgumentNullException.ThrowIfNull(pricing);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(links);
        this.pricing = pricing;
        this.sources = sources;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.links = links;
        this.writeOwnership = writeOwnership;
        // Only the two that change what is on the page get a letter; find is what every page
        // answers and back is Escape's own — neither is worth a badge on a screen this busy.
        PageKeys = new PageKeys(localiser, null, new SalesCommand[] { SalesCommand.PageFind, SalesCommand.PageSave });
        Resolve();
    }

    /// <summary>
    /// Carry the screen into the job the user asked for: the list calls this for the one product a
    /// product page sent it here to price, once that group's grid is on screen. The view scrolls to
    /// it; the number columns are the whole point of the screen.
    /// </summary>
    public event EventHandler<Guid>? RowFocusRequested;

    public PageKeys PageKeys { get; }

    public TableChromeText TableChrome { get; private set; } = null!;
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string Footer { get; private set; } = string.Empty;
    public string EmptyGroups { get; private set; } = string.Empty;
    public PriceListsMode Mode => mode;
    public bool IsList => mode == PriceListsMode.List;
    public bool IsGrid => mode == PriceListsMode.Grid;
    public ObservableCollection<PriceListGroupRow> Groups => groupRows.Page;
    public BatchCollection<PriceListProductRow> Rows { get; } = new();
    public string GridCaption { get; private set; } = string.Empty;
    public ObservableCollection<PickerOption> CategoryOptions { get; } = new();
    public ObservableCollection<PickerOption> BrandOptions { get; } = new();
    public IReadOnlyList<PriceListSourceChoice> SourceChoices { get; private set; } = Array.Empty<PriceListSourceChoice>();
    public string EmptyGrid { get; private set; } = string.Empty;
    public string PanelOff { get; private set; } = string.Empty;
    public string PanelWins { get; private set; } = string.Empty;
    public string PanelHeld { get; private set; } = string.Empty;
    public string PanelCustomers { get; private set; } = string.Empty;

    /// <summary>Whole groups sitting on the page, so it reads "1 of 3".</summary>
    public int GroupsPageIndex { get => groupRows.PageIndex; set { groupRows.PageIndex = value; Notify(nameof(GroupsPageIndex)); } }
    public int GroupsPageCount => groupRows.PageCount;
    public int GroupsTotalRows => groupRows.TotalRows;

    public string Refusal => refusal;
    public bool IsRefused => refusal.Length > 0;
    public bool IsReadable => !IsRefused;
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public bool CanOpenCustomerGroups => links.CanOpenCustomerGroups();
    public bool CannotOpenCustomerGroups => !CanOpenCustomerGroups;
    public string GroupName => openGroup?.Name ?? string.Empty;

    public string GroupBadge => openGroup is { } group
        ? localiser.Plural(PriceListsStringKeys.Customers, group.Members, CountArg(group.Members)) : string.Empty;

    public bool HasGroup => openGroup is not null && gridRefusal.Length == 0;
    public string GridRefusal => gridRefusal;
    public bool HasGridRefusal => gridRefusal.Length > 0;
    public string ColumnGroupPrice => GroupName;

    public string SearchText { get => searchText; set => searchText = value ?? string.Empty; }
    public bool IsSearching => searched.Length > 0;

    public PickerOption? SelectedCategory {
        get => selectedCategory;
        set {
            // Any change of filter goes back to the first page, since the old page index may lie
            // past the end of the narrower result.
            if (reconciling || Equals(value, selectedCategory)) {
                return;
            }

            selectedCategory = value;
            Notify(nameof(SelectedCategory));
            pageIndex = 0;
            _ = LoadGridAsync();
        }
    }

    public PickerOption? SelectedBrand {
        get => selectedBrand;
        set {
            if (reconciling || Equals(value, selectedBrand)) {
                return;
            }

            selectedBrand = value;
            Notify(nameof(SelectedBrand));
            pageIndex = 0;
            _ = LoadGridAsync();
        }
    }

    public PriceListSourceChoice? SelectedSource {
        get => selectedSource;
        set {
            // Null is ignored: the binding pushes null when the rebuilt choices replace the old
            // instance, and treating that as a choice would re-read the grid.
            if (value is null || reconciling || Equals(value, selectedSource)) {
                return;
            }

            selectedSource = value;
            Notify(nameof(SelectedSource));
            pageIndex = 0;
            _ = LoadGridAsync();
        }
    }

    public int PageIndex {
        get => pageIndex;
        set {
            // With no pages, Max(0, PageCount - 1) is 0, so the index can only clamp to the first
            // page; an unchanged index triggers no read.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex || reconciling) {
                return;
            }

            pageIndex = clamped;
            _ = LoadGridAsync();
        }
    }

    /// <summary>
    /// Rounds up, so a partial last page still counts: 51 matching rows over 25 per page gives 3
    /// pages; no page read yet gives 0.
    /// </summary>
    public int PageCount => gridPage is { } page ? (int)Math.Ceiling(page.Matching / (double)PageSize) : 0;
    public int TotalRows => gridPage?.Matching ?? 0;

    public int PendingCount => pending.Count;
    public bool HasPending => pending.Count > 0;

    public string BarCount => pending.Count == 0
        ? string.Empty : localiser.Plural(PriceListsStringKeys.BarCount, pending.Count, CountArg(pending.Count));

    public bool CanSave {
        get {
            if (isSaving) {
                return false;
            }

            int count = pending.Count;
            // More than 1000 pending edits, or any edit that blocks, keeps Save off; the same
            // threshold is reported by IsBarBlocked and BarMessage.
            return count > 0 && count <= 1000
                && !pending.Values.Any(static edit => edit.Blocks);
        }
    }

    public bool IsBarBlocked {
        // Why the bar is stopped, before the user has pressed anything: saving would only hand the
        // server a list it will refuse, so say so while they can still fix it.
        get => barNoticeBlocks || pending.Values.Any(static edit => edit.Refusal is not null || edit.Refused)
            || pending.Count > 1000;
    }

    public string BarMessage {
        get {
            if (pending.Count == 0) {
                return string.Empty;
            }

            // A message left by the last save attempt wins over the computed ones until an edit
            // clears it.
            if (barNotice.Length > 0) {
                return barNotice;
            }

            if (pending.Count > 1000) {
                return localiser.Text(PriceListsStringKeys.BarTooMany);
            }

            var blocked = pending.Values.Where(static edit => edit.Refusal is not null || edit.Refused).ToArray();
            if (blocked.Length == 1) {
                // A single blocked edit whose text cannot be read as a price gets the generic
                // invalid message instead of one naming the product.
                return blocked[0].Unreadable
                    ? localiser.Text(PriceListsStringKeys.BarInvalid)
                    : localiser.Text(PriceListsStringKeys.BarBlockedOne, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = blocked[0].Name });
            }

            return blocked.Length > 1
                ? localiser.Plural(PriceListsStringKeys.BarBlockedMany, blocked.Length, CountArg(blocked.Length))
                : localiser.Text(PriceListsStringKeys.BarNote);
        }
    }

    public bool IsHowOpen => isHowOpen;
    public bool IsLeaveOpen => isLeaveOpen;
    public bool IsAnyDialogOpen => isHowOpen || isLeaveOpen;
    /// <summary>
    /// Only meaningful while a dialog is open; the leave dialog takes precedence over the
    /// explanation.
    /// </summary>
    public string DialogName => isLeaveOpen ? Words["leave_title"] : Words["how_title"];

    public string LeaveText => localiser.Plural(PriceListsStringKeys.LeaveText, pending.Count,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(pending.Count), ["group"] = GroupName });

    public string HowStep2Note => localiser.Text(PriceListsStringKeys.HowStep2Note, Amount("amount", 228m));
    public string HowStep3Note => localiser.Text(PriceListsStringKeys.HowStep3Note, new Dictionary<string, string>(StringComparer.Ordinal) { ["percent"] = formatter.Percent(0.04m) });
    public string HowExampleLead => localiser.Text(PriceListsStringKeys.HowExampleLead, Amount("price", 228m));
    public string HowExampleText => localiser.Text(PriceListsStringKeys.HowExampleText, Amount("mrp", 240m));
    public string HowFloor => localiser.Text(PriceListsStringKeys.HowFloor, Amount("minimum", 225m));

    /// <summary>
    /// Reads the group list only — the menu entry lands here and the page switches between the list
    /// and the grid itself, so every way into this screen reads the same first screen.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) => LoadListAsync(false, cancellationToken);

    public void OnShown(bool firstTime) {
        if (!firstTime) {
            // The first showing is loaded through LoadAsync; later showings refresh names and any
            // open grid.
            _ = RefreshAsync();
        }
    }

    public void OnHidden() { }

    public async Task RefreshAsync(CancellationToken cancellationToken = default) {
        await LoadListAsync(rereadNames: true, cancellationToken).ConfigureAwait(true);
        // The grid on screen is read again too; the list read above does not reach it.
        if (IsGrid && !disposed) {
            await LoadGridAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    private async Task LoadListAsync(bool rereadNames, CancellationToken cancellationToken) {
        if (disposed) {
            return;
        }

        // Every list or grid read takes a fresh generation; a result whose number is no longer
        // current was overtaken by a later read (or by Dispose) and is dropped untouched, so an
        // older, slower answer never paints over a newer one.
        int mine = ++generation;
        bool needNames = rereadNames || !namesRead;
        try {
            var who = actor();
            if (who is null) {
                Refuse(GuardVerdict.PermissionDenied);
                return;
            }

            // Names travel as ids and are resolved at this display edge only — and once, unless a
            // refresh asks for them again.
            (CoordinatorStanding held, var names, var makers, GuardedOutcome<IReadOnlyList<GroupPriceSummary>> outcome) = await Task.Run(async () => {
                // Runs off the UI thread together with the three reads below, so the lock
                // standing, the names and the summaries all land in one continuation and are
                // applied only if this read is still the latest.
                CoordinatorStanding heldLock = writeOwnership?.Read() ?? CoordinatorStanding.Solo;
                IReadOnlyList<PriceListCategory> names = needNames ? sources.Categories() : Array.Empty<PriceListCategory>();
                IReadOnlyList<PriceListBrand> makers = needNames ? sources.Brands() : Array.Empty<PriceListBrand>();
                var load = await pricing.GroupSummaries.InvokeAsync(who, new GroupPriceSummaryRequest(IncludeArchived: false), cancellationToken).ConfigureAwait(false);
                return (heldLock, names, makers, load);
            }, cancellationToken).ConfigureAwait(true);

            // Checked after the await: the screen may have been disposed, or another read started,
            // while this one was in flight.
            if (disposed || mine != generation) {
                return;
            }

            standing = held;
            if (needNames) {
                categories.Clear(); brands.Clear();
                categories.AddRange(names);
                brands.AddRange(makers);
                namesRead = true;
                Resolve();
            }

            if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } rows }) {
                Refuse(outcome.Verdict);
                return;
            }

            refusal = string.Empty;
            notice = string.Empty;
            summaries = rows;
            // Re-point the open group at its fresh summary — the grid's own captions read it — and
            // keep the old one if it is no longer on the list at all.
            openGroup = openGroup is { } open
                ? rows.FirstOrDefault(group => group.GroupUid == open.GroupUid) ?? open
                : null;
            RebuildGroups();
        } catch (OperationCanceledException) {
            // Leaving the screen: nothing to say, and no notice waiting for a ghost.
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            if (!disposed && mine == generation) {
                summaries = Array.Empty<GroupPriceSummary>();
                notice = localiser.Text(PriceListsStringKeys.Failed);
                RebuildGroups();
            }
        }
    }

    public Task OpenRowAsync(PriceListGroupRow row) {
        ArgumentNullException.ThrowIfNull(row);
        if (row.GroupUid is not { } uid) {
            return Task.CompletedTask;
        }

        return OpenGroupAsync(uid);
    }

    /// <summary>
    /// The bar's own road back: where every screen with a Products button keeps it, so the page
    /// that sent the operator here finds its product waiting. True when the screen left.
    /// </summary>
    public bool OpenProducts() => links.CanOpenProducts() && links.Products(ProductsIntent.Page(NavigationDestination.ProductsProducts));

    public bool OpenCustomerGroups() {
        if (!links.CanOpenCustomerGroups()) {
            return false;
        }

        // Left-editing a grid is what "Manage groups" reads as — and a settings drawer has nothing
        // worth throwing away, so a group with unsaved prices stops the walk it asked for.
        if (IsGrid && HasPending) {
            // Deferred rather than run: the leave dialog decides, and DiscardAndLeaveAsync walks
            // on only after the edits are dropped.
            afterLeave = () => OpenGroupsForHere();
            isLeaveOpen = true;
            Notify(string.Empty);
            return false;
        }

        return OpenGroupsForHere();
    }

    /// <summary>
    /// Customers has exactly one kind of group, so the group on the grid is the whole answer. Off
    /// the grid, or with no group open, it falls back to the list rather than to an empty manager.
    /// </summary>
    private bool OpenGroupsForHere() {
        // Falls back to the group list whenever no group is open or the list is showing.
        return openGroup is not { } group || !IsGrid
            ? links.CustomerGroups()
            : links.Customers(CustomerIntent.Group(group.GroupUid));
    }

    /// <summary>The drill-down a grid is reached by, whichever of the three calls it holds.</summary>
    public async Task OpenGroupAsync(Guid groupUid, Guid? productUid = null, CancellationToken cancellationToken = default) {
        // A group not yet in the summaries triggers one list read before giving up, so a link from
        // another screen works even when this page has not loaded yet.
        if (!summaries.Any(group => group.GroupUid == groupUid)) {
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }

        var group = summaries.FirstOrDefault(each => each.GroupUid == groupUid);
        if (group is null) {
            notice = localiser.Text(PriceListsStringKeys.GroupGone);
            Notify(string.Empty);
            return;
        }

        notice = string.Empty;
        openGroup = group;
        // Edits belong to one group; opening any group starts with an empty bar.
        pending.Clear();
        barNotice = string.Empty;
        barNoticeBlocks = false;
        ResetFilters();
        // A product that cannot be found still opens the grid; it is only the focus that has
        // nothing to be. Its code or name is carried into the search box too, so narrowing by hand
        // from here reaches it.
        PriceListProductLabel? target = productUid is { } wanted
            ? await Task.Run(() => sources.FindProduct(wanted), cancellationToken).ConfigureAwait(true)
            : null;
        // Only a product that was both asked for and found becomes the focus; otherwise the grid
        // opens unfiltered.
        if (productUid is { } focused && target is not null) {
            // The SKU is preferred as the search text and the name used when the SKU is empty.
            searchText = target.Sku.Length > 0 ? target.Sku : target.Name;
            searched = searchText;
            focusProduct = focused;
        } else {
            focusProduct = null;
        }

        mode = PriceListsMode.Grid;
        Notify(string.Empty);
        await LoadGridAsync(cancellationToken).ConfigureAwait(true);
    }

    public Task SearchAsync(CancellationToken cancellationToken = default) {
        searched = searchText.Trim();
        pageIndex = 0;
        // The product a page send us here for belongs to the old search; carrying it into the new
        // one would yank the view back to it on every page after the first.
        focusProduct = null;
        // Search always restarts at the first page.
        return LoadGridAsync(cancellationToken);
    }

    public async Task LoadGridAsync(CancellationToken cancellationToken = default) {
        if (disposed || openGroup is not { } group) {
            return;
        }

        int mine = ++generation;
        try {
            var who = actor();
            if (who is null) {
                Refuse(GuardVerdict.PermissionDenied);
                return;
            }

            // Offset is pageIndex times PageSize: page index 2 skips the first 50 rows.
            var query = new GroupPriceQuery(group.GroupUid, searched, selectedSource?.Filter ?? GroupPriceFilter.All,
                PageSize, pageIndex * PageSize,
                // One ancestor filter, not a parent check per rung: narrowing to a category has to
                // reach every category under it.
                selectedCategory?.Key is Guid category ? Subtree(category) : null,
                selectedBrand?.Key as Guid?);
            GuardedOutcome<GroupPricePage> outcome = await Task.Run(
                () => pricing.ListGroupPrices.InvokeAsync(who, query, cancellationToken), cancellationToken).ConfigureAwait(true);

            if (disposed || mine != generation) {
                return;
            }

            if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } page }) {
                gridRefusal = RefusedText(outcome.Verdict, PriceListsStringKeys.Failed);
                gridPage = null;
                Rows.Clear();
                Notify(string.Empty);
                return;
            }

            if (!page.GroupFound) {
                gridRefusal = localiser.Text(PriceListsStringKeys.GroupGone);
                gridPage = null;
                Rows.Clear();
                Notify(string.Empty);
                return;
            }

            gridRefusal = string.Empty;
            gridPage = page;
            // A page past the end comes back empty while rows still match (for instance after
            // saves shrank the set); jump to the last real page and read again. With 30 matching
            // rows and page index 2, PageCount is 2, so the index becomes 1.
            if (page.Rows.Count == 0 && pageIndex > 0 && page.Matching > 0) {
                pageIndex = PageCount - 1;
                await LoadGridAsync(cancellationToken).ConfigureAwait(true);
                return;
            }

            RebuildRows();
            Notify(string.Empty);
            // Last, once the rows are on the grid: scroll to the product a product page pointed
            // at, if this page holds it.
            if (focusProduct is { } wanted) {
                // Only cleared once the row is actually on this page, so the request fires at most
                // once.
                if (Rows.Any(row => row.ProductUid == wanted)) {
                    focusProduct = null;
                    RowFocusRequested?.Invoke(this, wanted);
                }
                // Left set otherwise, so a later read that does hold the row still scrolls to it.
            }
        } catch (OperationCanceledException) {
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            if (!disposed && mine == generation) {
                gridRefusal = localiser.Text(PriceListsStringKeys.Failed);
                Notify(string.Empty);
            }
        }
    }

    public bool RequestBack() {
        if (!IsGrid) {
            return false;
        }

        // Unsaved edits turn Back into the leave question instead of leaving.
        if (HasPending) {
            isLeaveOpen = true;
            Notify(string.Empty);
            return false;
        }

        _ = ShowListAsync();
        return true;
    }

    public void KeepEditing() {
        isLeaveOpen = false;
        // A destination waiting on leaving is not a question about this page: turning back to the
        // list must not walk on to it, or the page it was asked about would never have been left.
        afterLeave = null;
        Notify(string.Empty);
    }

    public Task DiscardAndLeaveAsync() {
        isLeaveOpen = false;
        pending.Clear();
        // A pending destination replaces the return to the list; without one, leaving goes back to
        // the group list.
        Action? walk = afterLeave;
        if (walk is not null) {
            afterLeave = null;
            walk();
            Notify(string.Empty);
            return Task.CompletedTask;
        }

        return ShowListAsync();
    }

    public void Discard() {
        pending.Clear();
        barNotice = string.Empty;
        barNoticeBlocks = false;
        foreach (PriceListProductRow row in Rows) {
            row.Discard();
        }

        Notify(string.Empty);
    }

    public void OpenHow() {
        isHowOpen = true;
        Notify(string.Empty);
    }

    public void CloseDialog() {
        isHowOpen = false;
        isLeaveOpen = false;
        // Closing either dialog forgets any deferred destination, the same as choosing to keep
        // editing.
        afterLeave = null;
        Notify(string.Empty);
    }

    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default) {
        if (isSaving || openGroup is not { } group || pending.Count == 0) {
            return false;
        }

        // Every pending edit is judged again before saving, so CanSave reflects the current text
        // and not the last keystroke's verdict.
        JudgeAll();
        barNotice = string.Empty;
        barNoticeBlocks = false;
        if (!CanSave) {
            Notify(string.Empty);
            return false;
        }

        isSaving = true;
        Notify(string.Empty);
        try {
            var who = actor();
            if (who is null) {
                return Stop(localiser.Text(PriceListsStringKeys.Refused));
            }

            // Split by intent: sets travel as one batch, clears as one request each.
            PendingEdit[] sets = pending.Values.Where(static edit => edit.Change == PriceChange.Set).ToArray();
            PendingEdit[] clears = pending.Values.Where(static edit => edit.Change == PriceChange.Clear).ToArray();
            int saved = 0;

            // Set together and cleared one at a time: a cleared row tells the server to fall back
            // to the minimum, so each goes as a command of its own.
            if (sets.Length > 0) {
                GroupPriceChange[] changes = sets.Select(edit => new GroupPriceChange(edit.ProductUid, edit.Price!.Value)).ToArray();
                GuardedOutcome<GroupPriceChangeOutcome> outcome = await Task.Run(
                    () => pricing.SetGroupPrices.InvokeAsync(who, new SetGroupPricesRequest(group.GroupUid, changes), cancellationToken), cancellationToken).ConfigureAwait(true);

                // A refusal of the whole request stops before any clear is sent, so nothing from
                // this save is half-applied on the client side.
                if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } done }) {
                    return Stop(RefusedText(outcome.Verdict, PriceListsStringKeys.Refused));
                }

                switch (done.Verdict) {
                    case GroupPriceVerdict.Applied:
                        saved += done.Changed;
                        break;
                    case GroupPriceVerdict.NoChange:
                        break;
                    case GroupPriceVerdict.Refused:
                        // Refused rows are marked on the pending edits and the visible rows, and
                        // the whole save stops; no set is removed from pending, so the user can
                        // correct and save again.
                        ShowRefusals(done.Refusals);
                        return Stop(localiser.Plural(PriceListsStringKeys.BarRefused, done.Refusals.Count, CountArg(done.Refusals.Count)));
                    case GroupPriceVerdict.GroupUnavailable:
                        return Stop(localiser.Text(PriceListsStringKeys.GroupGone));
                    default:
                        return Stop(localiser.Text(PriceListsStringKeys.BarTooMany));
                }

                // Sets leave the bar only after the batch came back Applied or NoChange.
                foreach (PendingEdit edit in sets) {
                    pending.Remove(edit.ProductUid);
                }
            }

            int failed = 0;
            foreach (PendingEdit edit in clears) {
                GroupPriceChangeOutcome? done = null;
                GuardedOutcome<GroupPriceChangeOutcome> outcome = await Task.Run(
                    () => pricing.ClearGroupPrice.InvokeAsync(who, new ClearGroupPriceRequest(group.GroupUid, edit.ProductUid), cancellationToken), cancellationToken).ConfigureAwait(true);
                // A failed clear is counted and the loop carries on; it stays pending so the next
                // save tries it again.
                if (outcome is { Verdict: GuardVerdict.Executed, Result: { } result }
                    && result.Verdict is GroupPriceVerdict.Applied or GroupPriceVerdict.NoChange) {
                    done = result;
                    saved += done.Changed;
                    pending.Remove(edit.ProductUid);
                } else {
                    failed++;
                }
            }

            if (saved > 0) {
                notifier.Info(localiser.Plural(PriceListsStringKeys.Saved, saved,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(saved), ["group"] = group.Name }));
            }

            // The list is read first so the open group's summary is fresh before the grid reads
            // it.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
            await LoadGridAsync(cancellationToken).ConfigureAwait(true);

            // Partial failure is reported only after the reload, so the grid shows what did save
            // while the bar names how many clears did not.
            if (failed > 0) {
                return Stop(localiser.Plural(PriceListsStringKeys.BarPartial, failed, CountArg(failed)));
            }

            barNotice = string.Empty;
            return true;
        } catch (OperationCanceledException) {
            return false;
        } finally {
            isSaving = false;
            Notify(string.Empty);
        }

        // Every stop marks the bar as blocked until the user touches a row; OnRowChanged clears
        // both fields.
        bool Stop(string message) {
            barNotice = message;
            barNoticeBlocks = true;
            return false;
        }
    }

    // ------------------------------------------------------------------ localisation

    /// <summary>Localised text once per culture and direction, not once per property on every redraw.</summary>
    protected override void Resolve() {
        Words = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["lead"] = localiser.Text(PriceListsStringKeys.Lead),
            ["how_button"] = localiser.Text(PriceListsStringKeys.HowButton),
            ["column_group"] = localiser.Text(PriceListsStringKeys.ColumnGroup),
            ["column_customers"] = localiser.Text(PriceListsStringKeys.ColumnCustomers),
            ["column_pricing"] = localiser.Text(PriceListsStringKeys.ColumnPricing),
            ["column_set"] = localiser.Text(PriceListsStringKeys.ColumnSet),
            ["column_held"] = localiser.Text(PriceListsStringKeys.ColumnHeld),
            ["column_changed"] = localiser.Text(PriceListsStringKeys.ColumnChanged),
            ["floor_lead"] = localiser.Text(PriceListsStringKeys.FloorLead),
            ["floor_text"] = localiser.Text(PriceListsStringKeys.FloorText),
            ["note_before"] = localiser.Text(PriceListsStringKeys.NoteBefore),
            ["note_link"] = localiser.Text(PriceListsStringKeys.NoteLink),
            ["note_after"] = localiser.Text(PriceListsStringKeys.NoteAfter),
            ["back"] = localiser.Text(PriceListsStringKeys.Back),
            ["search_placeholder"] = localiser.Text(PriceListsStringKeys.SearchPlaceholder),
            ["search_name"] = localiser.Text(PriceListsStringKeys.SearchName),
            ["search_clear"] = localiser.Text(PriceListsStringKeys.SearchClear),
            ["filter_category"] = localiser.Text(PriceListsStringKeys.FilterCategory),
            ["any_category"] = localiser.Text(PriceListsStringKeys.AnyCategory),
            ["filter_brand"] = localiser.Text(PriceListsStringKeys.FilterBrand),
            ["any_brand"] = localiser.Text(PriceListsStringKeys.AnyBrand),
            ["filter_source"] = localiser.Text(PriceListsStringKeys.FilterSource),
            ["no_matches"] = localiser.Text(PriceListsStringKeys.NoMatches),
            ["clear_filter"] = localiser.Text(PriceListsStringKeys.ClearFilter),
            ["column_product"] = localiser.Text(PriceListsStringKeys.ColumnProduct),
            ["column_retail"] = localiser.Text(PriceListsStringKeys.ColumnRetail),
            ["column_minimum"] = localiser.Text(PriceListsStringKeys.ColumnMinimum),
            ["column_vs_retail"] = localiser.Text(PriceListsStringKeys.ColumnVsRetail),
            ["column_where"] = localiser.Text(PriceListsStringKeys.ColumnWhere),
            ["panel_title"] = localiser.Text(PriceListsStringKeys.PanelTitle),
            ["panel_change"] = localiser.Text(PriceListsStringKeys.PanelChange),
            ["panel_change_plain"] = localiser.Text(PriceListsStringKeys.PanelChangePlain),
            ["panel_min_title"] = localiser.Text(PriceListsStringKeys.PanelMinTitle),
            ["panel_min_text"] = localiser.Text(PriceListsStringKeys.PanelMinText),
            ["panel_customers_title"] = localiser.Text(PriceListsStringKeys.PanelCustomersTitle),
            ["panel_customers_text"] = localiser.Text(PriceListsStringKeys.PanelCustomersText),
            ["panel_audit"] = localiser.Text(PriceListsStringKeys.PanelAudit),
            ["panel_empty_hint"] = localiser.Text(PriceListsStringKeys.PanelEmptyHint),
            ["bar_discard"] = localiser.Text(PriceListsStringKeys.BarDiscard),
            ["bar_save"] = localiser.Text(PriceListsStringKeys.BarSave),
            ["key_escape"] = localiser.Text(PriceListsStringKeys.KeyEscape),
            ["key_save"] = PageKeys.Label(SalesCommand.PageSave),
            ["key_find"] = PageKeys.Label(SalesCommand.PageFind),
            ["leave_title"] = localiser.Text(PriceListsStringKeys.LeaveTitle),
            ["leave_keep"] = localiser.Text(PriceListsStringKeys.LeaveKeep),
            ["leave_discard"] = localiser.Text(PriceListsStringKeys.LeaveDiscard),
            ["how_title"] = localiser.Text(PriceListsStringKeys.HowTitle),
            ["how_lead"] = localiser.Text(PriceListsStringKeys.HowLead),
            ["how_step1"] = localiser.Text(PriceListsStringKeys.HowStep1),
            ["how_step1_note"] = localiser.Text(PriceListsStringKeys.HowStep1Note),
            ["how_step2"] = localiser.Text(PriceListsStringKeys.HowStep2),
            ["how_step3"] = localiser.Text(PriceListsStringKeys.HowStep3),
            ["how_step4"] = localiser.Text(PriceListsStringKeys.HowStep4),
            ["how_step4_note"] = localiser.Text(PriceListsStringKeys.HowStep4Note),
            ["how_close"] = localiser.Text(PriceListsStringKeys.HowClose),
            ["n1"] = formatter.Count(1), ["n2"] = formatter.Count(2), ["n3"] = formatter.Count(3), ["n4"] = formatter.Count(4),
        };
        TableChrome = TableChromeText.From(localiser, formatter);
        SourceChoices = new[] {
            new PriceListSourceChoice(GroupPriceFilter.All, localiser.Text(PriceListsStringKeys.SourceAny)),
            new PriceListSourceChoice(GroupPriceFilter.SetPrice, localiser.Text(PriceListsStringKeys.SourceSet)),
            new PriceListSourceChoice(GroupPriceFilter.HeldAtMinimum, localiser.Text(PriceListsStringKeys.SourceHeld)),
        };
        // A binding whose current value has left the collection is reconciled back to null — and
        // without reconcile, a culture switch would then read the rebuilt filter as the caller
        // asking for "any".
        reconciling = true;
        try {
            // Picks the rebuilt choice matching the old filter, falling back to Any when none was
            // chosen, so a culture switch keeps the filter rather than losing it.
            selectedSource = SourceChoices.First(choice => choice.Filter == (selectedSource?.Filter ?? GroupPriceFilter.All));
            RebuildCategoryOptions();
            BrandOptions.Clear();
            foreach (PriceListBrand brand in brands.OrderBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase)) {
                BrandOptions.Add(new PickerOption(brand.Uid, brand.Name, string.Empty, null));
            }

            PickerOption? chosenBrand = selectedBrand;
            // Option objects are rebuilt, so the old selection is matched back by key; a brand
            // that is gone becomes null.
            selectedBrand = chosenBrand is null ? null : BrandOptions.FirstOrDefault(option => option.Key.Equals(chosenBrand.Key));
        } finally {
            reconciling = false;
        }

        RebuildGroups();
        if (gridPage is not null) {
            RebuildRows();
        }

        RebuildPanel();
    }

    private static Dictionary<string, string> Args(params (string name, string value)[] values)
        => values.ToDictionary(static value => value.name, static value => value.value, StringComparer.Ordinal);

    private Dictionary<string, string> CountArg(int count) => Args(("count", formatter.Count(count)));
    private Dictionary<string, string> Amount(string name, decimal amount) => Args((name, formatter.AmountPlain(Money.FromDecimal(amount, formatter.Profile.Currency))));

    private string RefusedText(GuardVerdict verdict, ResourceKey otherwise) => verdict switch {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
        GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        GuardVerdict.PermissionDenied => localiser.Text(PriceListsStringKeys.Refused),
        _ => localiser.Text(otherwise),
    };

    private void Refuse(GuardVerdict verdict) {
        summaries = Array.Empty<GroupPriceSummary>();
        refusal = RefusedText(verdict, PriceListsStringKeys.Refused);
        RebuildGroups();
    }

    private async Task ShowListAsync() {
        mode = PriceListsMode.List;
        openGroup = null;
        pending.Clear();
        Rows.Clear();
        Notify(string.Empty);
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Written straight to the fields under the reconcile flag so none of the setters fires a read;
    /// OpenGroupAsync then makes the one read itself.
    /// </summary>
    private void ResetFilters() {
        reconciling = true;
        try {
            searchText = string.Empty;
            searched = string.Empty;
            pageIndex = 0;
            selectedCategory = null;
            selectedBrand = null;
            selectedSource = SourceChoices[0];
        } finally {
            reconciling = false;
        }
    }

    /// <summary>The category and every rung under it, read from the same list this session holds.</summary>
    private HashSet<Guid> Subtree(Guid root) {
        var found = new HashSet<Guid> { root };
        var grew = true;
        while (grew) {
            grew = false;
            foreach (PriceListCategory category in categories) {
                // Repeats until a full pass adds nothing, so children listed before their parent
                // are still reached on a later pass; HashSet.Add returning false for an id already
                // found keeps a cycle from looping forever.
                if (category.ParentUid is { } parent && found.Contains(parent) && found.Add(category.Uid)) {
                    grew = true;
                }
            }
        }

        return found;
    }

    private void RebuildCategoryOptions() {
        var byUid = categories.ToDictionary(static category => category.Uid);
        CategoryOptions.Clear();
        foreach (PriceListCategory category in categories.OrderBy(Path, StringComparer.CurrentCultureIgnoreCase)) {
            CategoryOptions.Add(new PickerOption(category.Uid, Path(category), string.Empty, null));
        }

        PickerOption? chosen = selectedCategory;
        selectedCategory = chosen is null ? null : CategoryOptions.FirstOrDefault(option => option.Key.Equals(chosen.Key));

        // Only the direct parent is prefixed, so a deep category reads as "parent › child"; a
        // category that names itself as parent shows just its own name.
        string Path(PriceListCategory category) => category.ParentUid is { } parent && byUid.TryGetValue(parent, out PriceListCategory? up) && up.Uid != category.Uid
            ? up.Name + " › " + category.Name : category.Name;
    }

    private void RebuildGroups() {
        // The first row is a fixed retail entry with no group id; OpenRowAsync ignores it, and the
        // footer count below subtracts it.
        var rows = new List<PriceListGroupRow> {
            new(null, localiser.Text(PriceListsStringKeys.RetailName), localiser.Text(PriceListsStringKeys.RetailSub),
                localiser.Text(PriceListsStringKeys.RetailCustomers), string.Empty, localiser.Text(PriceListsStringKeys.RetailPricing),
                localiser.Text(PriceListsStringKeys.Nothing), false, localiser.Text(PriceListsStringKeys.Nothing), false,
                localiser.Text(PriceListsStringKeys.Nothing), localiser.Text(PriceListsStringKeys.RetailEdit)),
        };

        // Archived groups are skipped here even though the request already asks for none.
        foreach (GroupPriceSummary group in summaries.Where(static each => !each.IsArchived)) {
            rows.Add(new PriceListGroupRow(
                group.GroupUid,
                group.Name,
                localiser.Text(PriceListsStringKeys.GroupSub),
                localiser.Plural(PriceListsStringKeys.Customers, group.Members, CountArg(group.Members)),
                group.DiscountScaledPercentage == 0 ? string.Empty
                    : localiser.Text(PriceListsStringKeys.PricingOff, Args(("percent", Percent(group.DiscountScaledPercentage)))),
                group.DiscountScaledPercentage == 0 ? localiser.Text(PriceListsStringKeys.PricingSame) : localiser.Text(PriceListsStringKeys.PricingTail),
                group.SetPrices == 0 ? localiser.Text(PriceListsStringKeys.SetNone) : localiser.Plural(PriceListsStringKeys.SetCount, group.SetPrices, CountArg(group.SetPrices)),
                group.SetPrices > 0,
                group.HeldAtMinimum == 0 ? localiser.Text(PriceListsStringKeys.Nothing) : localiser.Plural(PriceListsStringKeys.HeldBadge, group.HeldAtMinimum, CountArg(group.HeldAtMinimum)),
                group.HeldAtMinimum > 0,
                group.LastChangedUtc is { } last ? formatter.DateAndTime(last) : localiser.Text(PriceListsStringKeys.Nothing),
                localiser.Text(PriceListsStringKeys.EditPrices)));
        }

        // keepPage holds the user on the same page of groups when the list is rebuilt after a
        // refresh or culture change.
        groupRows.Replace(rows, keepPage: true);
        // Excludes the retail row, so a store with no price groups counts 0 and shows the
        // empty-groups text unless the list was refused.
        int users = rows.Count - 1;
        Footer = localiser.Text(PriceListsStringKeys.Footer, Args(("groups", localiser.Plural(PriceListsStringKeys.FooterGroups, users, CountArg(users)))));
        EmptyGroups = users == 0 && refusal.Length == 0 ? localiser.Text(PriceListsStringKeys.EmptyGroups) : string.Empty;
        RebuildPanel();
        Notify(string.Empty);
    }

    private void RebuildPanel() {
        // With no group open all four panel texts are emptied so no caption from a previous group
        // lingers.
        if (openGroup is not { } group) {
            PanelOff = PanelWins = PanelHeld = PanelCustomers = string.Empty;
            return;
        }

        PanelOff = group.DiscountScaledPercentage == 0 ? localiser.Text(PriceListsStringKeys.PanelRetail)
            : localiser.Text(PriceListsStringKeys.PanelOff, Args(("percent", Percent(group.DiscountScaledPercentage))));
        PanelWins = group.SetPrices == 0 ? localiser.Text(PriceListsStringKeys.PanelWinsNone) : localiser.Plural(PriceListsStringKeys.PanelWins, group.SetPrices, CountArg(group.SetPrices));
        PanelHeld = group.HeldAtMinimum == 0 ? localiser.Text(PriceListsStringKeys.PanelHeldNone) : localiser.Plural(PriceListsStringKeys.PanelHeld, group.HeldAtMinimum, CountArg(group.HeldAtMinimum));
        PanelCustomers = localiser.Plural(PriceListsStringKeys.Customers, group.Members, CountArg(group.Members));
    }

    /// <summary>
    /// The summary carries the percentage scaled by a million; dividing gives the fraction the
    /// formatter takes, e.g. 40_000 becomes 0.04.
    /// </summary>
    private string Percent(long scaledPercentage) => formatter.Percent(scaledPercentage / 1_000_000m);

    private void RebuildRows() {
        var rows = new List<PriceListProductRow>();
        if (gridPage is not { } page || openGroup is not { } group) {
            Rows.ReplaceAll(rows);
            return;
        }

        foreach (GroupPriceRow read in page.Rows) {
            var row = new PriceListProductRow(read, page.DiscountScaledPercentage, group.Name, localiser, formatter);
            // An edit already on the books survives a page change: typed once, judged once, and
            // still in the bar when you come back.
            if (pending.TryGetValue(read.ProductUid, out PendingEdit? kept)) {
                row.Restore(kept.Text);
                if (kept.Refusal is { } given) {
                    row.Refuse(given);
                } else if (kept.Refused) {
                    row.Judge();
                }
            }

            // The row object is replaced on every rebuild; the handler only feeds the pending map,
            // which is keyed by product id.
            row.PropertyChanged += (_, _) => OnRowChanged(row);
            rows.Add(row);
        }

        Rows.ReplaceAll(rows);
        // The empty-cell note is only true when it really is: a page that mixes the two cannot
        // honestly read as either.
        GridCaption = page.Rows.Count == 0 ? string.Empty
            : page.Rows.All(static row => row.PriceIsTaxInclusive) ? localiser.Text(PriceListsStringKeys.TaxIncluded)
            : page.Rows.All(static row => !row.PriceIsTaxInclusive) ? localiser.Text(PriceListsStringKeys.TaxExcluded)
            : string.Empty;
        EmptyGrid = page.Rows.Count == 0 ? localiser.Text(PriceListsStringKeys.EmptyGrid) : string.Empty;
        RebuildPanel();
    }

    private void OnRowChanged(PriceListProductRow row) {
        if (row.IsPending) {
            PendingEdit? kept = pending.GetValueOrDefault(row.ProductUid);
            // A server refusal stays with the edit only while the text it refused is still what is typed.
            string fallback = row.Cell.Field.Text;
            // Rebuilt from the row on every change; the kept server refusal is carried over only
            // while the typed text is exactly the text that was refused.
            pending[row.ProductUid] = new PendingEdit(row.ProductUid, row.Name, row.Pending,
                row.TryGetPrice(out Money price) ? price : null, fallback, row.Source.Minimum, row.Blocks, row.IsRefused,
                Unreadable: !row.Cell.IsEmpty && !row.Cell.TryRead(out _),
                kept is not null && kept.Text == fallback ? kept.Refusal : null);
        } else {
            // A row that is back to its saved value drops out of the bar.
            pending.Remove(row.ProductUid);
        }

        barNotice = string.Empty;
        barNoticeBlocks = false;
        NotifyBar();
    }

    /// <summary>
    /// Judges every pending edit again: a row on this page through its own cell, which feeds the
    /// pending map back through OnRowChanged; an edit on another page from what it holds, where an
    /// unreadable set, a set under its minimum or a server refusal still standing blocks.
    /// </summary>
    private void JudgeAll() {
        foreach (PriceListProductRow row in Rows.Where(static row => row.IsPending).ToArray()) {
            row.Judge();
            OnRowChanged(row);
        }

        var shown = Rows.Select(static row => row.ProductUid).ToHashSet();
        foreach (PendingEdit edit in pending.Values.Where(edit => !shown.Contains(edit.ProductUid)).ToArray()) {
            bool blocks = edit.Refusal is not null
                || (edit.Change == PriceChange.Set
                    && (edit.Unreadable || edit.Price is not { } price || (edit.Floor is { } floor && price < floor)));
            pending[edit.ProductUid] = edit with { Blocks = blocks };
        }
    }

    /// <summary>Turn the server's per-row refusals into the same messages the client refuses on.</summary>
    private void ShowRefusals(IReadOnlyList<GroupPriceRefusal> refusals) {
        foreach (GroupPriceRefusal refused in refusals) {
            // Refusals for products no longer pending are ignored; the row may be on another page,
            // so only the pending entry is sure to be updated.
            if (!pending.TryGetValue(refused.ProductUid, out PendingEdit? edit)) {
                continue;
            }

            pending[refused.ProductUid] = edit with { Refused = true, Blocks = true, Refusal = refused };
            PriceListProductRow? row = Rows.FirstOrDefault(row => row.ProductUid == refused.ProductUid);
            row?.Refuse(refused);
        }
    }

    private void NotifyBar() {
        Notify(nameof(PendingCount));
        Notify(nameof(HasPending));
        Notify(nameof(BarCount));
        Notify(nameof(CanSave));
        Notify(nameof(IsBarBlocked));
        Notify(nameof(BarMessage));
        Notify(nameof(LeaveText));
    }

    public void Dispose() {
        // Bumping the generation as well as setting the flag makes every read still in flight fail
        // its "mine == generation" check on return.
        disposed = true;
        generation++;
    }

    /// <summary>
    /// What survives between keystrokes and page changes: the text typed, the price it reads as,
    /// and any refusal the server gave it.
    /// </summary>
    private sealed record PendingEdit(Guid ProductUid, string Name, PriceChange Change, Money? Price, string Text,
        Money? Floor, bool Blocks, bool Refused, bool Unreadable, GroupPriceRefusal? Refusal);
}
