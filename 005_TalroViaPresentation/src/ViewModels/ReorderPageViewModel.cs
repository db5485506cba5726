using System.Collections.ObjectModel;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;
using ILocaliser = TalroVia.Presentation.Localisation.ILocaliser;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Reorder page viewmodel — presentation for the low-stock report: three count tiles,
/// filter chips (All / Low / Out), a paged, selectable table, the set-levels dialog, export
/// of the filtered list and purchase orders created from the selection.
/// </summary>
[EditionFeature(Feature.StockManagement)]
public sealed class ReorderPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>The table's page size — one screenful, with its pager.</summary>
    public const int PageSize = 25;

    /// <summary>Printing this page's list — exporting the document through <c>report.export.inventory</c>.</summary>
    public static PermissionKey ExportPermission { get; } = PermissionKey.For("report.export.inventory");

    private readonly ViewReorderListOperation list;
    private CreateOrdersFromReorderOperation? orders;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly Func<StockIntent, bool> route;
    private Func<PurchasesIntent, bool>? routeToPurchases;
    private Func<NavigationDestination, bool>? canOpenPurchases;
    private readonly Func<DateOnly> today;
    private readonly Func<Guid, ReorderLevelsSeed?> resolve;
    private Func<Guid>? newOrdersKey;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly PackStockReader? packStock;
    private readonly INotifier notifier;
    private readonly System.Collections.Generic.HashSet<Guid> selected = new();
    private List<ReorderListRow> filtered = [];
    private PackStockLabels packLabels;
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>>? export;
    private ReorderListPage? last;
    private string searchText = string.Empty;
    private ReorderChip chip;
    private ChipOption? selectedChip;
    private bool reconciling;
    private int pageIndex;
    private int pendingUnrepresentable;
    private TableExportFormat pendingFormat;
    private Guid? pendingLevels;
    private TableSelection? rowSelection;
    private string refusal = string.Empty;
    private int loadGeneration;
    private DraftLeaveGuard? draftLeave;
    private IDisposable? leaveRegistration;
    private IReadOnlyList<string> ordersDrafts = [];
    private IReadOnlyList<string> ordersNotPlaced = [];
    private string ordersDone = string.Empty;
    private string ordersNotPlacedHeading = string.Empty;
    private bool creatingOrders;

    /// <summary>
    /// Builds the page. <paramref name="list"/> is the only way the page reads stock, and its
    /// verdict — not an empty list — is what separates a refusal from "no level configured".
    /// </summary>
    public ReorderPageViewModel(ILocaliser localiser, IValueFormatter formatter, ViewReorderListOperation list, ReorderLevelsViewModel levels, IActorSource actors, IPermissionSet permissions, Func<StockIntent, bool> route, Func<DateOnly> today, Func<Guid, ReorderLevelsSeed?> resolve, IWriteOwnershipQuery? writeOwnership = null, PackStockReader? packStock = null, INotifier? notifier = null, DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(resolve);
        Localiser = localiser;
        Formatter = formatter;
        Levels = levels;
        this.list = list;
        this.actors = actors;
        this.permissions = permissions;
        this.route = route;
        this.today = today;
        this.resolve = resolve;
        this.writeOwnership = writeOwnership;
        this.packStock = packStock;
        packLabels = PackStockLabels.Plain(formatter);
        this.notifier = notifier ?? Status.NullNotifier.Instance;
        this.draftLeave = draftLeave;
        // Answering yes to the leave question discards the dialog's changes. A leave request
        // raised by the dialog itself proceeds to nothing beyond that discard.
        LeaveQuestion = new DraftLeaveQuestion(localiser, () => Levels.Discard());
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialog();
        Levels.LeaveRequested += (_, _) => LeaveQuestion.Ask(() => { });
        // After a save, the count is announced, every tick is cleared, and the list is read again
        // without waiting, so the new levels show.
        Levels.Saved += (_, count) =>
        {
            Say(Counted(ReorderPageStringKeys.LevelsSaved, count));
            selected.Clear();
            _ = LoadAsync();
        };
        Levels.Closed += (_, _) => NotifyDialog();
        Levels.PropertyChanged += (_, _) => NotifyDialog();
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PageSave);
        // Words are resolved once here, so bound text is filled before the first load. Later
        // changes go through Refresh.
        Resolve();
    }

    /// <summary>The page's name — the title of the list and of its export.</summary>
    private string ListTitle => Localiser.Text(ReorderPageStringKeys.ListTitle);

    /// <summary>The empty area's glyph.</summary>
    public Symbol NoneGlyph { get; } = (Symbol)1352;

    /// <summary>The table's rows on the page showing.</summary>
    public BatchCollection<ReorderRowViewModel> Rows { get; } = new();

    /// <summary>The chip row's options — All, Low and Out, each with its count.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = new();

    /// <summary>This page's shortcut map.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The locale this page is translated in.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The locale's formatter.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The set-levels dialog's body.</summary>
    public ReorderLevelsViewModel Levels { get; }

    /// <summary>The table's own words.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The chip row's current choice.</summary>
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // A null value, a rebuild in progress or the same option is ignored. This keeps
            // ReconcileChips from feeding its own changes back in.
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }

            selectedChip = value;
            var next = ChipOf(value.Key);
            if (next != chip)
            {
                chip = next;
                // A new chip resets to the first page, since the old index may lie past the end of
                // the narrower list.
                pageIndex = 0;
                Refresh();
            }
        }
    }

    /// <summary>Which standing the list shows.</summary>
    public ReorderChip Chip => chip;

    /// <summary>The search box's text — what is asked for, at once.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // A null value becomes empty, and comparison is ordinal, so only a real change in the
            // text resets the page and filters again.
            var next = value ?? string.Empty;
            if (string.Equals(next, searchText, StringComparison.Ordinal))
            {
                return;
            }

            searchText = next;
            pageIndex = 0;
            Refresh();
        }
    }

    /// <summary>The page showing, clamped to the pages there are.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // For example, with 0 rows PageCount is 0 and the index clamps to 0. With 51 rows
            // there are 3 pages, so the index is at most 2.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped != pageIndex)
            {
                pageIndex = clamped;
                Refresh();
            }
        }
    }

    /// <summary>The pages the filtered list spans.</summary>
    public int PageCount => (int)Math.Ceiling(filtered.Count / (double)PageSize);

    /// <summary>The rows the filter leaves, before the page takes them.</summary>
    public int TotalRows => filtered.Count;

    /// <summary>Whether a level is configured and the read was allowed — the summary, chips and table show.</summary>
    public bool HasList => last is { AnyLevelsConfigured: true } && !IsRefused;

    /// <summary>Whether the list was read but no reorder level is configured yet.</summary>
    public bool IsNoLevels => last is { AnyLevelsConfigured: false } && !IsRefused;

    /// <summary>Why the read was refused — empty when it was allowed.</summary>
    public string Refusal => refusal;

    /// <summary>Whether the read was refused.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>Whether the open set-levels dialog has changes the office could lose.</summary>
    public bool IsDirty => Levels.IsOpen && Levels.IsDirty;

    /// <summary>The leave question — its yes discards the set-levels dialog.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>This page's destination.</summary>
    public NavigationDestination Destination => NavigationDestination.StockReorder;

    /// <summary>Asks the leave question before proceeding.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Whether the set-levels dialog shows — not while the leave question is open.</summary>
    public bool ShowsLevels => Levels.IsOpen && !LeaveQuestion.IsOpen;

    /// <summary>The set-levels dialog sits at the inline end; the leave question is centred.</summary>
    public ModalDialogPlacement DialogPlacement => ShowsLevels ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>The open dialog's width.</summary>
    public double DialogWidth => ShowsLevels ? 860 : 480;

    /// <summary>Both dialogs' own names — the window announces whichever.</summary>
    public string DialogName =>
        ShowsLevels ? Levels.Title : LeaveQuestion.Dialog?.Title ?? string.Empty;

    /// <summary>The requiredness mark — resolved in the current language.</summary>
    public string RequiredText => Localiser.Text(Localisation.CommonStringKeys.Required);

    /// <summary>Whether the actor may set the selected products' levels.</summary>
    public bool CanSetLevels => permissions.Has(ReorderLevelsViewModel.Permission);

    /// <summary>The page's search box label.</summary>
    public string SearchPlaceholder { get; private set; } = string.Empty;

    /// <summary>The screen-reader name over the search box.</summary>
    public string SearchName { get; private set; } = string.Empty;

    /// <summary>The accessible name of the search box's clear button — naming what a glyph does, the core rule.</summary>
    public string SearchClearLabel { get; private set; } = string.Empty;

    /// <summary>The find field's hint — the shortcut's own keyboard label, rebound keys shown rebound.</summary>
    public string FindKey { get; private set; } = string.Empty;

    /// <summary>Whether an exporter is attached, the actor may export and the list shows.</summary>
    public bool IsExportAvailable => export is not null && permissions.Has(ExportPermission) && HasList;

    /// <summary>The action bar's Print — the list, every row this search leaves, printed.</summary>
    public string PrintLabel { get; private set; } = string.Empty;

    /// <summary>The action bar's Set levels — the dialog that writes every selected product's levels.</summary>
    public string SetLevelsLabel { get; private set; } = string.Empty;

    /// <summary>Whether Print may run — nothing to print is not run.</summary>
    public bool CanPrint => IsExportAvailable && filtered.Count > 0;

    /// <summary>The tile "Low" — below a reorder point, not yet gone.</summary>
    public string LowLabel { get; private set; } = string.Empty;

    /// <summary>The low tile's own words.</summary>
    public string LowText { get; private set; } = string.Empty;

    /// <summary>The tile's explanation, under its words.</summary>
    public string LowLine { get; private set; } = string.Empty;

    /// <summary>The tile "Out" — nothing left on hand.</summary>
    public string OutLabel { get; private set; } = string.Empty;

    /// <summary>The Out tile's own words.</summary>
    public string OutText { get; private set; } = string.Empty;

    /// <summary>The Out tile's explanation, under its words.</summary>
    public string OutLine { get; private set; } = string.Empty;

    /// <summary>The tile that counts the rows holding a level.</summary>
    public string LevelsLabel { get; private set; } = string.Empty;

    /// <summary>That tile's own words.</summary>
    public string LevelsText { get; private set; } = string.Empty;

    /// <summary>The tile's explanation, under its words.</summary>
    public string LevelsLine { get; private set; } = string.Empty;

    /// <summary>The accessible name of the chip row — three things chosen from, not one command.</summary>
    public string ChipsName { get; private set; } = string.Empty;

    /// <summary>The table's Product column.</summary>
    public string ColumnProduct { get; private set; } = string.Empty;

    /// <summary>The table's On hand column.</summary>
    public string ColumnOnHand { get; private set; } = string.Empty;

    /// <summary>The table's Minimum column.</summary>
    public string ColumnMinimum { get; private set; } = string.Empty;

    /// <summary>The table's Reorder at column.</summary>
    public string ColumnReorderPoint { get; private set; } = string.Empty;

    /// <summary>The table's Reorder by column.</summary>
    public string ColumnReorderQuantity { get; private set; } = string.Empty;

    /// <summary>The table's Suggested column.</summary>
    public string ColumnSuggested { get; private set; } = string.Empty;

    /// <summary>The table's Supplier column.</summary>
    public string ColumnSupplier { get; private set; } = string.Empty;

    /// <summary>The whole caption — what the tiles say together, for the screen reader.</summary>
    public string Caption { get; private set; } = string.Empty;

    /// <summary>The empty table's sentence, one per filter.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>The empty area's heading — a finished state, not an error.</summary>
    public string NoneHeading { get; private set; } = string.Empty;

    /// <summary>The empty area's sentence — the designed state that explains itself.</summary>
    public string NoneText { get; private set; } = string.Empty;

    /// <summary>The empty area's setup action — only for those who could do it.</summary>
    public string NoneSetLevelsLabel { get; private set; } = string.Empty;

    /// <summary>The empty area's other promise — the branch's on-hand screen, reachable to all.</summary>
    public string NoneOpenStockLabel { get; private set; } = string.Empty;

    /// <summary>The count of ticked rows.</summary>
    public int SelectedCount => selected.Count;

    /// <summary>Whether any of the page's dialogs is open.</summary>
    public bool IsAnyDialogOpen => Levels.IsOpen || LeaveQuestion.IsOpen;

    /// <summary>Whether the unrepresentable-characters question is open.</summary>
    public bool IsExportConfirming => pendingUnrepresentable > 0;

    /// <summary>The format the pending write would have gone out as.</summary>
    public TableExportFormat PendingExportFormat => pendingFormat;

    /// <summary>The question's prompt.</summary>
    public string ExportConfirmText { get; private set; } = string.Empty;

    /// <summary>The question's accept.</summary>
    public string ExportSaveAnywayLabel { get; private set; } = string.Empty;

    /// <summary>The question's cancel.</summary>
    public string ExportCancelLabel { get; private set; } = string.Empty;

    /// <summary>The suggested file name — the list title in the current language.</summary>
    public string ExportFileStem => ListTitle;

    /// <summary>Whether Create orders may run — an attached generator, a shown list and the permission.</summary>
    public bool CanCreateOrders => orders is not null && HasList
        && permissions.Has(Permissions.PurchaseOrderCreate);

    /// <summary>Whether this visit has an order result to show.</summary>
    public bool HasOrdersResult => ordersDone.Length > 0 || ordersNotPlaced.Count > 0;

    /// <summary>The result's summary sentence; empty when there is none.</summary>
    public string OrdersDone => ordersDone;

    /// <summary>The drafts' one-line descriptions — the office's own confirmation, one per order.</summary>
    public IReadOnlyList<string> OrdersDrafts => ordersDrafts;

    /// <summary>Whether any draft exists.</summary>
    public bool HasOrdersDrafts => ordersDrafts.Count > 0;

    /// <summary>Whether the result lists rows that were left out.</summary>
    public bool HasOrdersNotPlaced => ordersNotPlaced.Count > 0;

    /// <summary>The card's heading over its lines — a reason, never a failure.</summary>
    public string OrdersNotPlacedHeading => ordersNotPlacedHeading;

    /// <summary>The rows left out, each with its reason.</summary>
    public IReadOnlyList<string> OrdersNotPlaced => ordersNotPlaced;

    /// <summary>«Create orders» — the primary action.</summary>
    public string CreateOrdersLabel { get; private set; } = string.Empty;

    /// <summary>«Open orders» — the purchase orders page.</summary>
    public string OpenOrdersLabel { get; private set; } = string.Empty;

    /// <summary>«Dismiss» — the result card's one motion out.</summary>
    public string DismissOrdersLabel { get; private set; } = string.Empty;

    /// <summary>Whether the result card shows at all — only after a run that left lines out.</summary>
    public bool ShowsOrdersCard => ordersNotPlaced.Count > 0;

    /// <summary>Whether «Open orders» may route — a draft exists and the destination's own gate allows it, so the button never navigates into a declined page.</summary>
    public bool CanOpenPurchaseOrders => ordersDrafts.Count > 0
        && (canOpenPurchases?.Invoke(NavigationDestination.PurchasesOrders) ?? false);

    /// <summary>Wires order creation: the generator, the route to purchases, its destination's gate and the key source.</summary>
    public void AttachOrders(CreateOrdersFromReorderOperation operation, Func<PurchasesIntent, bool> route, Func<NavigationDestination, bool> canOpen, Func<Guid> newKey)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(canOpen);
        ArgumentNullException.ThrowIfNull(newKey);
        orders = operation;
        routeToPurchases = route;
        canOpenPurchases = canOpen;
        newOrdersKey = newKey;
        // Attaching may enable ticking and Create orders, so the bound state is refreshed.
        Refresh();
    }

    /// <summary>Wires the exporter that writes the list.</summary>
    public void AttachExport(Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> exporter)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        export = exporter;
        Refresh();
    }

    /// <summary>The table's selection when rows may be ticked, absent otherwise — built once.</summary>
    public ITableSelection? RowSelection =>
        (CanSetLevels || CanCreateOrders) ? rowSelection ??= new(() => selected.Count,
            null, SelectThisPage, SelectAllShown, ClearSelection) : null;

    /// <summary>Whether any row is ticked.</summary>
    public bool HasSelection => selected.Count > 0;

    /// <summary>Ticks every row on the page showing.</summary>
    public void SelectThisPage()
    {
        // Ticking adds to the set and never removes from it, so ticks on other pages remain.
        foreach (var row in filtered.Skip(pageIndex * PageSize).Take(PageSize))
        {
            selected.Add(row.ProductUid);
        }

        Refresh();
        Notify(nameof(HasSelection));
        rowSelection?.Changed();
    }

    /// <summary>Ticks every row the search left, pager or not.</summary>
    public void SelectAllShown()
    {
        foreach (var row in filtered)
        {
            selected.Add(row.ProductUid);
        }

        Refresh();
        Notify(nameof(HasSelection));
        rowSelection?.Changed();
    }

    /// <summary>Clears every tick.</summary>
    public void ClearSelection()
    {
        selected.Clear();
        Refresh();
        Notify(nameof(HasSelection));
        rowSelection?.Changed();
    }

    /// <summary>Reads the list off the UI thread, with pack stock for rows that may be ordered; only the latest load applies.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each call takes a fresh generation number; a load that finishes after a newer one has
        // started sees a different number and drops its result, so an older read never overwrites
        // a newer one.
        var mine = ++loadGeneration;
        // The actor is taken on the UI thread before the work moves off it, so the read runs as
        // whoever started it.
        var actor = actors.BeginActionAs();
        (GuardedOutcome<ReorderListPage> outcome, PackStockView pack) = await Task.Run(async () =>
        {
            // The read always asks for the full list. Chip and search are applied locally in
            // Filter, so changing them never calls the operation again.
            var read = await list.InvokeAsync(actor, new ReorderListRequest { Filter = ReorderListFilter.All }, cancellationToken)
                .ConfigureAwait(false);
            // Pack stock is read only for allowed reads, and only for rows with a non-zero
            // suggested or reorder quantity. With no reader attached, or on a refusal, the view is
            // None.
            var packs = packStock is not null && read.Verdict == GuardVerdict.Executed && read.Result is { } rows
                ? packStock.Read(rows.Rows.Where(row => row.SuggestedQuantity.ScaledUnits > 0 || row.ReorderQuantity.ScaledUnits > 0).Select(row => row.ProductUid))
                : PackStockView.None;
            return (read, packs);
        }, cancellationToken).ConfigureAwait(true);
        // A newer load started while this one was running, so its result is stale. Returning here
        // also skips the pending set-levels intent, which the newer load will handle.
        if (mine != loadGeneration)
        {
            return;
        }

        // A refusal clears the list, so HasList and IsNoLevels both turn false and only the
        // refusal sentence shows. A missing result is treated as a refusal.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } loaded)
        {
            last = null;
            refusal = RefusalFor(outcome.Verdict);
            Refresh();
            return;
        }

        refusal = string.Empty;
        last = loaded;
        // The labels are rebuilt from the pack view read together with this list, so the rows and
        // the dialog show figures from the same moment.
        packLabels = new PackStockLabels(pack, Formatter);
        // The selection keeps only rows the list still holds.
        selected.IntersectWith(loaded.Rows.Select(row => row.ProductUid));
        Refresh();
        // A set-levels intent taken before the list arrived is used once, now that the rows can
        // seed the dialog. It is cleared first so a later load does not open the dialog again.
        if (pendingLevels is { } product)
        {
            pendingLevels = null;
            OpenLevelsFor(product);
        }
    }

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // Registering with the leave guard happens only once per showing, because ??= skips it
        // while a registration is held. OnHidden releases it, so the next showing registers again.
        leaveRegistration ??= draftLeave?.Register(this);
        // On the first showing the host is expected to start the load itself; only later showings
        // reload here.
        if (!firstTime)
        {
            // Shown again: drop the last run's order result and reload quietly.
            ClearOrdersResult();
            // A reload started by a showing is run without waiting, while the rows already shown
            // stay in place.
            KeptPageRefresh.RunAsync(() => LoadAsync());
        }
    }

    void IPageLifecycle.OnHidden()
    {
        // While hidden, the page is not consulted by the leave guard.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>Action bar: Set levels opens the dialog on every selected row.</summary>
    public void OpenLevels()
    {
        // Without the permission, or before any list has loaded, Set levels does nothing rather
        // than open an empty dialog.
        if (!CanSetLevels || last is not { } page)
        {
            return;
        }

        // The dialog gets the ticked rows that the latest list still holds, plus every row of that
        // list keyed by product, so it can look up products beyond the selection.
        Levels.Begin(page.LocationUid, [.. page.Rows.Where(row => selected.Contains(row.ProductUid)).Select(Seed)], Known(page), packLabels);
        NotifyDialog();
    }

    /// <summary>Takes a navigation intent — a set-levels intent opens its product's dialog after the next load.</summary>
    public void Take(StockIntent? intent)
    {
        // The product is only remembered here. LoadAsync opens its dialog once the rows are in,
        // because OpenLevelsFor needs the loaded list.
        if (intent is { Kind: StockIntentKind.SetLevels, ProductUid: { } product })
        {
            pendingLevels = product;
        }
    }

    /// <summary>Opens the on-hand stock page.</summary>
    public bool OpenStockOnHand() => route(StockIntent.Page(NavigationDestination.StockOnHand));

    /// <summary>The shared keys' close — the leave question, else the set-levels dialog.</summary>
    public void Dismiss()
    {
        // Close works from the top down: the leave question sits over the set-levels dialog, so it
        // closes first. RequestClose lets the dialog raise LeaveRequested if it has unsaved
        // changes.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
        }
        else if (Levels.IsOpen)
        {
            Levels.RequestClose();
        }

        NotifyDialog();
    }

    /// <summary>Action bar: Print exports the list as PDF — every row this search leaves, printed.</summary>
    public Task PrintAsync(Func<byte[], CancellationToken, Task<bool>> save, CancellationToken cancellationToken = default) =>
        ExportAsync(TableExportFormat.Pdf, save, cancellationToken: cancellationToken);

    /// <summary>Exports the filtered list in the given format.</summary>
    public async Task ExportAsync(TableExportFormat format, Func<byte[], CancellationToken, Task<bool>> save, bool acceptUnrepresentable = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        // With no exporter attached or no list loaded, nothing is exported and no message is
        // shown.
        if (export is null || last is not { } page)
        {
            return;
        }

        // The exporter may stop before writing and answer Unrepresentable. The view then asks the
        // user and calls again with acceptUnrepresentable set to true, in the format kept in
        // pendingFormat.
        var result = await export(format, ExportData(page), save, acceptUnrepresentable, cancellationToken);
        // Any earlier question is cleared first, so only an Unrepresentable answer from this call
        // leaves the question open.
        pendingUnrepresentable = 0;
        switch (result.Kind)
        {
            case RecordExportKind.Done:
                Say(Localiser.Plural(ReorderPageStringKeys.ExportDone, result.Rows, new Dictionary<string, string> { ["count"] = Formatter.Count(result.Rows) }));
                break;
            case RecordExportKind.Unrepresentable:
                pendingUnrepresentable = result.UnrepresentableCharacters;
                pendingFormat = format;
                break;
            case RecordExportKind.Refused:
                Say(Localiser.Text(ReorderPageStringKeys.ExportRefused), problem: true);
                break;
            case RecordExportKind.FileFailed:
                Say(Localiser.Text(ReorderPageStringKeys.ExportFileFailed), problem: true);
                break;
        }

        // Refresh runs Resolve again, which rebuilds ExportConfirmText from
        // pendingUnrepresentable; the question's prompt appears or clears through it.
        Refresh();
    }

    /// <summary>Dismisses the question — nothing was written; the panel is back as it was.</summary>
    public void CancelExport()
    {
        pendingUnrepresentable = 0;
        Refresh();
    }

    /// <summary>The format's own name, as the table's export menu words it.</summary>
    public string ExportFormatName(TableExportFormat format) => format switch
    {
        TableExportFormat.Pdf => TableChrome.ExportPdf,
        TableExportFormat.Xlsx => TableChrome.ExportExcel,
        _ => TableChrome.ExportCsv
    };

    /// <summary>The filtered list as export data — grouped by supplier, with the chip and search as its filter line.</summary>
    internal RecordExportData ExportData(ReorderListPage page)
    {
        // The filter line describes exactly what the rows below it hold: the current chip, and the
        // trimmed search term only when one was typed.
        var chipName = ChipName(chip);
        var term = searchText.Trim();
        var filters = term.Length > 0
            ? Localiser.Text(ReorderPageStringKeys.ExportFiltersSearch, new Dictionary<string, string> { ["chip"] = chipName, ["term"] = term })
            : Localiser.Text(ReorderPageStringKeys.ExportFilters, new Dictionary<string, string> { ["chip"] = chipName });
        var rows = new List<IReadOnlyList<RecordExportCell>>();
        foreach (var group in Grouped(page))
        {
            // Rows without a supplier are grouped under the localised no-supplier words instead of
            // a blank cell.
            var supplier = SupplierOf(group);
            foreach (var row in group.Rows)
            {
                rows.Add([
                    new RecordExportCell(supplier, null),
                    new RecordExportCell(row.Name, null),
                    new RecordExportCell(row.Sku, null),
                    Figure(row.OnHand),
                    Figure(row.Minimum),
                    Figure(row.ReorderPoint),
                    Figure(row.ReorderQuantity),
                    Figure(row.SuggestedQuantity),
                    new RecordExportCell(row.OnHand.Unit.Code, null)
                ]);
            }
        }

        // Every column is passed with the same false flag, including the quantity columns. The
        // numbers reach the writers through each cell's raw value instead.
        return new RecordExportData(ListTitle, filters,
        [
            new RecordExportColumn(ColumnSupplier, false),
            new RecordExportColumn(ColumnProduct, false),
            new RecordExportColumn(Localiser.Text(ReorderPageStringKeys.ColumnSku), false),
            new RecordExportColumn(ColumnOnHand, false),
            new RecordExportColumn(ColumnMinimum, false),
            new RecordExportColumn(ColumnReorderPoint, false),
            new RecordExportColumn(ColumnReorderQuantity, false),
            new RecordExportColumn(ColumnSuggested, false),
            new RecordExportColumn(Localiser.Text(ReorderPageStringKeys.ColumnUnit), false)
        ], rows);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // Resolve runs on every Refresh, not only on a language change. Order matters here: Filter
        // must run before ReconcileChips and ReconcileRows, and before EmptyText, because all of
        // them read the freshly filtered list.
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(ReorderPageStringKeys.Search);
        SearchName = Localiser.Text(ReorderPageStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(ReorderPageStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        Levels.RefreshKeys();
        PrintLabel = Localiser.Text(ReorderPageStringKeys.Print);
        SetLevelsLabel = Localiser.Text(ReorderPageStringKeys.SetLevels);
        LowLabel = Localiser.Text(ReorderPageStringKeys.TileLow);
        LowLine = Localiser.Text(ReorderPageStringKeys.TileLowLine);
        OutLabel = Localiser.Text(ReorderPageStringKeys.TileOut);
        OutLine = Localiser.Text(ReorderPageStringKeys.TileOutLine);
        LevelsLabel = Localiser.Text(ReorderPageStringKeys.TileLevels);
        LevelsLine = Localiser.Text(ReorderPageStringKeys.TileLevelsLine);
        ChipsName = Localiser.Text(ReorderPageStringKeys.Chips);
        ColumnProduct = Localiser.Text(ReorderPageStringKeys.ColumnProduct);
        ColumnOnHand = Localiser.Text(ReorderPageStringKeys.ColumnOnHand);
        ColumnMinimum = Localiser.Text(ReorderPageStringKeys.ColumnMinimum);
        ColumnReorderPoint = Localiser.Text(ReorderPageStringKeys.ColumnReorderPoint);
        ColumnReorderQuantity = Localiser.Text(ReorderPageStringKeys.ColumnReorderQuantity);
        ColumnSuggested = Localiser.Text(ReorderPageStringKeys.ColumnSuggested);
        ColumnSupplier = Localiser.Text(ReorderPageStringKeys.ColumnSupplier);
        NoneHeading = Localiser.Text(ReorderPageStringKeys.NoneHeading);
        NoneText = Localiser.Text(ReorderPageStringKeys.NoneText);
        NoneOpenStockLabel = Localiser.Text(ReorderPageStringKeys.NoneOpenStock);
        // The setup promise repeats only where the button it promises exists.
        NoneSetLevelsLabel = CanSetLevels ? SetLevelsLabel : string.Empty;
        ExportSaveAnywayLabel = Localiser.Text(ReorderPageStringKeys.ExportSaveAnyway);
        ExportCancelLabel = Localiser.Text(ReorderPageStringKeys.Cancel);
        // The prompt exists only while the question is open. For example, 3 unrepresentable
        // characters give the plural form with count "3".
        ExportConfirmText = pendingUnrepresentable == 0
            ? string.Empty
            : Localiser.Plural(ReorderPageStringKeys.ExportUnrepresentable, pendingUnrepresentable,
                new Dictionary<string, string> { ["count"] = Formatter.Count(pendingUnrepresentable) });
        ResolveOrderWords();
        ResolveTiles();
        Filter();
        ReconcileChips();
        ReconcileRows();
        // The caption counts products needing action, Low plus Out, from the whole list and not
        // the filtered one. For example, 4 low and 2 out give 6. With no list it is 0.
        var needing = last?.Low + last?.Out ?? 0;
        Caption = Counted(ReorderPageStringKeys.Caption, needing);
        var term = searchText.Trim();
        // The empty-table sentence appears only when a list is loaded and the filter leaves
        // nothing. When a search term is present it takes priority over the chip's sentence.
        EmptyText = filtered.Count > 0 || last is null
            ? string.Empty
            : term.Length > 0
                ? Localiser.Text(ReorderPageStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = term })
                : Localiser.Text(chip switch
                {
                    ReorderChip.Low => ReorderPageStringKeys.EmptyLow,
                    ReorderChip.Out => ReorderPageStringKeys.EmptyOut,
                    _ => ReorderPageStringKeys.EmptyAll
                });
    }

    /// <summary>
    /// Any key other than "low" or "out" falls back to All. It must stay the inverse of KeyOf, or
    /// ReconcileChips will not find the chip currently chosen.
    /// </summary>
    private static ReorderChip ChipOf(string key) => key switch
    {
        "low" => ReorderChip.Low,
        "out" => ReorderChip.Out,
        _ => ReorderChip.All
    };

    private static string KeyOf(ReorderChip each) => each switch
    {
        ReorderChip.Low => "low",
        ReorderChip.Out => "out",
        _ => "all"
    };

    /// <summary>A row as the dialog's seed.</summary>
    private static ReorderLevelsSeed Seed(ReorderListRow row) => new(
        row.ProductUid, row.Name, row.OnHand.Unit, row.OnHand, Levels: row);

    /// <summary>
    /// ToDictionary throws on a duplicate ProductUid, so this relies on the list holding each
    /// product once.
    /// </summary>
    private static Dictionary<Guid, ReorderListRow> Known(ReorderListPage page) =>
        page.Rows.ToDictionary(row => row.ProductUid);

    /// <summary>One table cell for a quantity — the grid's own display figure, the raw figure alongside for the writers.</summary>
    private RecordExportCell Figure(Core.Quantities.Quantity quantity) =>
        new(Formatter.QuantityPlain(quantity), quantity.ToDecimal());

    /// <summary>One row's level dialog: the list's seed when the product is in it; else the resolver's.</summary>
    private void OpenLevelsFor(Guid product)
    {
        if (!CanSetLevels || last is not { } page)
        {
            return;
        }

        // A product in the list is seeded from its row. Otherwise the resolver is asked. If that
        // returns null, no dialog opens.
        var seed = page.Rows.FirstOrDefault(row => row.ProductUid == product) is { } row
            ? Seed(row)
            : resolve(product);
        if (seed is null)
        {
            return;
        }

        Levels.Begin(page.LocationUid, [seed], Known(page), packLabels);
        NotifyDialog();
    }

    private IReadOnlyList<ReorderSupplierGroup> Grouped(ReorderListPage page) =>
        new ReorderListPage(page.LocationUid, filtered, page.AnyLevelsConfigured, page.Low, page.Out).BySupplier;

    private string SupplierOf(ReorderSupplierGroup group) =>
        group.SupplierName.Length > 0 ? group.SupplierName : Localiser.Text(ReorderPageStringKeys.RowNoSupplier);

    private string ChipName(ReorderChip each) => Localiser.Text(each switch
    {
        ReorderChip.Low => ReorderPageStringKeys.ChipLow,
        ReorderChip.Out => ReorderPageStringKeys.ChipOut,
        _ => ReorderPageStringKeys.ChipAll
    });

    private void ResolveTiles()
    {
        if (last is not { } page)
        {
            LowText = OutText = LevelsText = string.Empty;
            return;
        }

        LowText = Formatter.Count(page.Low);
        OutText = Formatter.Count(page.Out);
        // This tile counts every row the list returned, including Ok rows, so it is not Low plus
        // Out.
        LevelsText = Formatter.Count(page.Rows.Count);
    }

    private void Filter()
    {
        if (last is not { } page)
        {
            filtered = [];
            return;
        }

        var term = searchText.Trim();
        // All shows only rows that are not Ok, which is why the All chip's count is Low plus Out.
        filtered = page.Rows
            .Where(row => chip switch
            {
                ReorderChip.Low => row.Condition == StockCondition.LowStock,
                ReorderChip.Out => row.Condition == StockCondition.OutOfStock,
                _ => row.Condition != StockCondition.InStock
            })
            .Where(row => term.Length == 0
                || row.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || row.Sku.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A narrower filter can shrink the page count, so the index is clamped here, setting it
        // directly rather than through PageIndex to avoid a nested Refresh. For example, 30 rows
        // at 25 a page give 2 pages, and index 1 stays valid only while more than 25 rows remain.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
    }

    private void ReconcileChips()
    {
        // Before any list loads, the chips show no count at all instead of a misleading 0.
        string Of(int count) => last is null ? string.Empty : Formatter.Count(count);
        // Clearing and refilling Chips makes the bound control push selection changes back into
        // SelectedChip. The flag makes the setter ignore those, so rebuilding cannot change the
        // filter or start a nested Refresh.
        reconciling = true;
        try
        {
            Chips.Clear();
            var low = last?.Low ?? 0;
            var out_ = last?.Out ?? 0;
            Chips.Add(new ChipOption(KeyOf(ReorderChip.All), ChipName(ReorderChip.All), Of(low + out_), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ReorderChip.Low), ChipName(ReorderChip.Low), Of(low), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ReorderChip.Out), ChipName(ReorderChip.Out), Of(out_), StatTone.Warn));
            // First never fails, because ChipOf maps every added key back to one of the three
            // chips and chip always holds one of them.
            selectedChip = Chips.First(each => ChipOf(each.Key) == chip);
        }
        finally
        {
            reconciling = false;
        }

        // The notification comes after the flag is cleared, so the control's write-back sees the
        // same chip and is ignored by the Equals check.
        Notify(nameof(SelectedChip));
    }

    private void ReconcileRows()
    {
        var canSelect = CanSetLevels || CanCreateOrders;
        // Rows are built again on every Refresh from the current page slice, each carrying its
        // tick from the selection set. That set outlives paging and filtering, while the row
        // objects do not.
        KeptPageRefresh.Replace(Rows, filtered
            .Skip(pageIndex * PageSize)
            .Take(PageSize)
            .Select(row => new ReorderRowViewModel(row, Formatter, Localiser, canSelect: canSelect, isSelected: selected.Contains(row.ProductUid), selectionChanged: OnSelectionChanged, packs: packLabels))
            .ToList());
    }

    /// <summary>A row's tick flipped.</summary>
    private void OnSelectionChanged(ReorderRowViewModel row)
    {
        // Only the selection set and its counts change here. No Refresh runs, so ticking a box
        // does not rebuild the table under the pointer.
        if (row.IsSelected)
        {
            selected.Add(row.ProductUid);
        }
        else
        {
            selected.Remove(row.ProductUid);
        }

        Notify(nameof(SelectedCount));
        Notify(nameof(HasSelection));
        rowSelection?.Changed();
    }

    /// <summary>The one refusal sentence for what the read answered.</summary>
    private string RefusalFor(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(writeOwnership?.Read() ?? CoordinatorStanding.Solo, Localiser),
        GuardVerdict.LicenceLocked => Localiser.Text(TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice),
        _ => Localiser.Text(ReorderPageStringKeys.NotPermitted)
    };

    private string Counted(Localisation.ResourceKey key, int count) =>
        Localiser.Plural(key, count, new Dictionary<string, string> { ["count"] = Formatter.Count(count) });

    private void NotifyDialog()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(ShowsLevels));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogName));
    }

    private void Say(string sentence, bool problem = false)
    {
        // Empty sentences are dropped, so a localiser that answers with nothing raises no blank
        // notice.
        if (sentence.Length == 0)
        {
            return;
        }

        if (problem) notifier.Warning(sentence); else notifier.Info(sentence);
    }

    /// <summary>«Open orders» — routes to the purchase orders page when it may.</summary>
    public bool OpenPurchaseOrders() =>
        CanOpenPurchaseOrders && (routeToPurchases?.Invoke(PurchasesIntent.Page(NavigationDestination.PurchasesOrders)) ?? false);

    /// <summary>
    /// «Create orders»: one draft purchase order per supplier for the ticked rows (every row shown when none is
    /// ticked), each at its suggested quantity, then the result card: the drafts opened and the rows left out with
    /// why. The list is read again afterwards.
    /// </summary>
    public async Task CreateOrdersAsync(CancellationToken cancellationToken = default)
    {
        if (!CanCreateOrders || orders is not { } create || last is not { } page) return;
        var rows = (selected.Count == 0 ? filtered : page.Rows.Where(row => selected.Contains(row.ProductUid)))
            .Where(row => row.SuggestedQuantity.ScaledUnits > 0)
            .Select(row => new ReorderOrderLine(row.ProductUid, row.SuggestedQuantity))
            .ToList();
        ClearOrdersResult();
        if (rows.Count == 0)
        {
            Say(Localiser.Text(ReorderOrdersStringKeys.Nothing), problem: true);
            Refresh();
            return;
        }
        var outcome = await create.InvokeAsync(actors.BeginActionAs(),
            new CreateOrdersFromReorder(Guid.NewGuid(), page.LocationUid, today(), rows), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Say(Localiser.Text(ReorderOrdersStringKeys.NotPermitted), problem: true);
            Refresh();
            return;
        }
        var result = outcome.Result;
        var names = page.Rows.ToDictionary(row => row.ProductUid, row => row.Name);
        ordersDrafts = [.. result.Drafts.Select(draft => Localiser.Text(ReorderOrdersStringKeys.DraftLine,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = draft.DocumentNumber,
                ["total"] = Formatter.Amount(draft.Total),
            }))];
        ordersNotPlaced = [.. result.Unplaced.Select(unplaced => Localiser.Text(ReorderOrdersStringKeys.NotPlacedLine,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = names.GetValueOrDefault(unplaced.ProductUid, string.Empty),
                ["reason"] = Localiser.Text(ReasonOf(unplaced.Reason)),
            }))];
        ordersNotPlacedHeading = ordersNotPlaced.Count > 0 ? Localiser.Text(ReorderOrdersStringKeys.NotPlacedHeading) : string.Empty;
        ordersDone = result.Drafts.Count > 0 ? Localiser.Text(ReorderOrdersStringKeys.Done) : string.Empty;
        selected.Clear();
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        Refresh();
    }

    /// <summary>«Dismiss» — the order result goes away.</summary>
    public void DismissOrdersResult()
    {
        ClearOrdersResult();
        Refresh();
    }

    private static Localisation.ResourceKey ReasonOf(ReorderNotPlacedReason reason) => reason switch
    {
        ReorderNotPlacedReason.NoPreferredSupplier => ReorderOrdersStringKeys.ReasonNoSupplier,
        ReorderNotPlacedReason.NothingToOrder => ReorderOrdersStringKeys.ReasonNothing,
        ReorderNotPlacedReason.UnknownProduct => ReorderOrdersStringKeys.ReasonUnknown,
        _ => ReorderOrdersStringKeys.ReasonRefused
    };

    private void ClearOrdersResult()
    {
        ordersDrafts = [];
        ordersNotPlaced = [];
        ordersDone = string.Empty;
        ordersNotPlacedHeading = string.Empty;
    }

    private void ResolveOrderWords()
    {
        CreateOrdersLabel = Localiser.Text(ReorderOrdersStringKeys.Create);
        OpenOrdersLabel = Localiser.Text(ReorderOrdersStringKeys.Open);
        DismissOrdersLabel = Localiser.Text(ReorderOrdersStringKeys.Dismiss);
    }
}
