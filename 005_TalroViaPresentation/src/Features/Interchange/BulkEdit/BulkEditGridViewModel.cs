using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

[EditionFeature(Feature.VariantsAndColours)]
public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>Rows above which work runs on a pool instead of inline.</summary>
    public const int PoolThreshold = 2_000;

    /// <summary>How many undo steps are kept; the oldest step drops off first.</summary>
    public const int UndoDepth = 200;

    /// <summary>The most cells the undo stack may keep across every saved step; a step bigger
    /// than this is let go of rather than crowding out the rest.</summary>
    public const int UndoCellBudget = 250_000;

    private BulkEditChangeModel? changeDialog;
    private BulkEditChoiceModel? choicePopover;
    private BulkEditColumnsPanelModel? columnsPanel;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    private readonly Func<Guid, Guid, IReadOnlyList<BulkEditLot>> lotsOf;
    private readonly Func<string, Guid?> resolveCode;
    private readonly Func<IReadOnlyList<string>, IReadOnlyDictionary<string, Guid>>? resolveCodes;
    private readonly IProductTaxRates? taxRates;

    private readonly Dictionary<(string Label, int Decimals), Unit> units = new();
    private readonly BulkEditColumnSetStore columnSets;
    private readonly BulkEditDraftStore drafts;
    private readonly INotifier? notifier;
    private readonly TimeProvider clock;

    private BulkEditSet? set;
    private BulkEditRow[] rows = [];
    private BulkEditColumnSpec[] specs = [];
    private int nameSpec = -1;
    private int skuSpec = -1;
    private int onHandSpec = -1;
    private int[] packSpecs = [];
    private int[] packSizeSpecs = [];
    private int profitSpec = -1;
    private int salePriceSpec = -1;

    private readonly Dictionary<BulkEditColumnKey, int> specIndex = new();
    private readonly Dictionary<Guid, int> rowIndex = new();

    private int[] headOf = [];
    private int[][] optionsOf = [];

    private BulkEditCellState?[] cells = [];
    private Dictionary<BulkEditColumnKey, BulkEditValue>?[] effective = [];
    private List<BulkEditStockEntry>?[] stock = [];
    private int[] rowPending = [];
    private readonly HashSet<int> skuRows = new();

    private HashSet<Guid> skuClashes = new();
    private HashSet<Guid> vacatedSkus = new();
    private bool[] ticked = [];
    private readonly HashSet<int> folded = [];

    private bool[] viewAllowed;

    private bool[] outsideRows;

    private bool offersNoPrice;

    private readonly List<BulkEditUndoStep> undo = new();
    private readonly List<BulkEditUndoStep> redo = new();

    private List<Guid> productUids = new();
    private string sourceSummary = string.Empty;
    private string viewDescription = string.Empty;
    private bool stockReasonPicked;
    private string findText = string.Empty;
    private string stockReason = "StockCorrection";
    private BulkEditGridViewModel.BulkEditFormulaHelp formulaHelp;
    private int stockRowCount;

    // The product categories the category column offers, re-read only when the category
    // version below changes.
    private int categoryVersion;
    private int categoryCachedVersion = -1;
    private IReadOnlyList<BulkEditShopCategory> shopCategories = [];
    private BulkEditSet? categoryCachedSet;
    private IReadOnlyList<string> pendingCategoryPaths = [];
    private BulkEditCellState[]? categoryCachedCells;
    private IReadOnlyList<string> categoryOffers = new string[0];
    private string wordNewCategory = string.Empty;
    private BulkEditPasteModel? pasteDialog;

    internal BulkEditSet? PasteSet()
    {
        return set;
    }

    internal const int SkipSpec = -1;
    internal const int ReasonSpec = -2;

    private BulkEditSearchIndex? searchIndex;
    private readonly BulkEditGridViewModel.BulkEditSheetSource sheet;
    // The columns pinned to the left, the cut-off the user set, and whether they chose it.
    private int frozenColumns;
    private int requestedFrozen;
    private bool columnsCustomised;
    private bool hasReasonColumn;
    private int[] visible = [];
    private SheetRowKind[] kinds = [];
    private string[] optionBadges = [];
    private readonly List<int> shown = new();
    private int[] slots = [];
    private List<SheetColumn> sheetColumns = new();
    private double rowHeight = 36;
    private double titleColumnWidth = 280;
    private string currentSet = "prices_and_stock";

    private readonly Dictionary<BulkEditColumnKey, double> widths = new();

    private SheetRange selection = SheetRange.Single(0, -1);
    private int activeColumn = -1;
    private int activeRow;

    private const string InStoreBarcodePrefix = "29";
    private const int BarcodeAttempts = 200;
    private BulkEditLotModel? lotPopover;

    private int changeCount;
    private int productCount;
    private int refusalCount;
    private BulkEditShow show;
    private readonly Dictionary<MovementReason, string> reasonTitles = new();
    private string wordVaries = string.Empty, wordEmpty = string.Empty;
    private string wordYes = string.Empty, wordNo = string.Empty;
    private string wordTicked = string.Empty, wordUnticked = string.Empty;
    private string wordActive = string.Empty, wordArchived = string.Empty;
    private int specCount;

    public BulkEditShowChoice? SelectedShow { get; set; }
    public string KeyHints { get; set; } = string.Empty;

    public IReadOnlyList<BulkEditColumnSetChoice> ColumnSetChoices { get; private set; }
        = System.Array.Empty<BulkEditColumnSetChoice>();

    public BulkEditGridViewModel(ILocaliser localiser, IValueFormatter formatter, Currency currency,
        Func<Guid, Guid, IReadOnlyList<BulkEditLot>> lotsOf, Func<string, Guid?> resolveCode,
        BulkEditColumnSetStore columnSets, BulkEditDraftStore drafts, INotifier? notifier = null,
        TimeProvider? clock = null,
        Func<IReadOnlyList<string>, IReadOnlyDictionary<string, Guid>>? resolveCodes = null,
        IProductTaxRates? taxRates = null)
    {
        // The remaining parameters may be null. Notifier and resolveCodes stay optional, and clock
        // defaults to the system clock.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(lotsOf);
        ArgumentNullException.ThrowIfNull(resolveCode);
        ArgumentNullException.ThrowIfNull(columnSets);
        ArgumentNullException.ThrowIfNull(drafts);
        this.localiser = localiser;
        this.formatter = formatter;
        this.currency = currency;
        this.lotsOf = lotsOf;
        this.resolveCode = resolveCode;
        this.resolveCodes = resolveCodes;
        this.taxRates = taxRates;
        this.columnSets = columnSets;
        this.drafts = drafts;
        this.notifier = notifier;
        this.clock = clock ?? TimeProvider.System;
        // The sheet source is created before Resolve and OnCreated run, so anything those calls
        // set up can already reach the sheet.
        sheet = new BulkEditSheetSource(this);
        Resolve();
        OnCreated();
    }

    /// <summary>Runs once the constructor has built the sheet source and resolved the words.</summary>
    partial void OnCreated();

    public BulkEditChangeModel ChangeDialog => changeDialog ??= new BulkEditChangeModel(this);

    /// <summary>
    /// Opens the change dialog, or says there were no rows to change.
    /// </summary>
    public void OpenChangeSelected()
    {
        ColumnsPanel.Close();
        // The change dialog is only asked to open once a set is loaded. Its Open returning false,
        // meaning no targets, leads to the same notice as having no set.
        if (set == null || !ChangeDialog.Open())
            notifier?.Info(localiser.Text(BulkEditGridStringKeys.ChangeNoneSelected));
    }

    internal BulkEditRow RowAt(int r) => rows[r];

    // ------------------------------------------------------------------
    // The value menu and the change dialog's targets.
    // ------------------------------------------------------------------

    /// <summary>The value the Choose menu offers for a column whose values sit outside the grid.</summary>
    internal IEnumerable<BulkEditChoiceItem> ChoiceItemsFor(BulkEditColumnSpec spec)
    {
        switch (spec.Key.Column)
        {
            case BulkEditColumn.Status:
                yield return new BulkEditChoiceItem(wordActive, null, BulkEditValue.OfState(ProductState.Active));
                yield return new BulkEditChoiceItem(wordArchived, null, BulkEditValue.OfState(ProductState.Archived));
                yield break;
            case BulkEditColumn.Unit:
                // The null-forgiving operator assumes a set is loaded. Callers reach this only
                // from a grid that is showing a set.
                foreach (var choice in set!.Lookups.Units)
                    yield return new BulkEditChoiceItem(choice.Title, choice.Detail, BulkEditValue.OfCode(choice.Code));
                yield break;
            case BulkEditColumn.Kind:
                foreach (var kind in KindChoiceItems()) yield return kind;
                yield break;
            case BulkEditColumn.Category:
                foreach (var item in CategoryChoiceItems()) yield return item;
                yield break;
        }

        // Reference columns always begin with an Empty entry that clears the reference. The four
        // columns handled in the switch offer no empty choice.
        yield return new BulkEditChoiceItem(localiser.Text(BulkEditGridStringKeys.ChoiceEmpty), null,
            BulkEditValue.OfReference(null));
        foreach (var choice in ChoicesOf(spec.Key.Column))
            yield return new BulkEditChoiceItem(choice.Title, choice.Detail, BulkEditValue.OfReference(choice.Uid));
    }

    /// <summary>The cells the current selection asks the change dialog about, in the columns that
    /// share the active column's kind of value.</summary>
    internal bool TargetsOfSelection(out List<(int Row, int Spec)> found, out int rowsSelected)
    {
        found = new List<(int Row, int Spec)>();
        rowsSelected = 0;
        if (set == null || visible.Length == 0) return false;
        var r = selection;
        // When the active column lies outside the selection's column range, the leftmost selected
        // column decides which kind of value the dialog asks about.
        var primary = SpecOfColumn(activeColumn >= r.Left && activeColumn <= r.Right ? activeColumn : r.Left);
        // The on-hand column is refused as the primary target unless its kind is Code, so a
        // plain stock count cannot lead a multi-column change.
        if (primary < 0 || primary == onHandSpec && specs[primary].Kind != BulkEditValueKind.Code) return false;
        var family = specs[primary].Kind;
        var seen = new HashSet<(int, int)>();
        // The visible.Length check stops a selection that reaches past the last shown row, for
        // example after a filter has shrunk the view, from reading beyond the array.
        for (var visibleRow = r.Top; visibleRow <= r.Bottom && visibleRow < visible.Length; visibleRow++)
        {
            var row = visible[visibleRow];
            rowsSelected++;
            for (var column = r.Left; column <= r.Right; column++)
            {
                var spec = SpecOfColumn(column);
                // Only columns whose kind matches the primary column take part, and derived
                // columns are never targets because their values are worked out from other cells.
                if (spec < 0 || specs[spec].Kind != family || specs[spec].Derived) continue;
                // A locked parent passes its column on to its options.
                if (optionsOf[row].Length != 0 && !BulkEditColumns.IsFamilyShared(specs[spec].Key.Column)
                    && IsLocked(row, spec))
                {
                    // AddTarget still checks each option's own lock, so an option that is itself
                    // locked drops out here.
                    foreach (var option in optionsOf[row]) AddTarget(found, seen, option, spec);
                    continue;
                }
                AddTarget(found, seen, row, spec);
            }
        }

        // The column the user is in answers first.
        var first = found.FindIndex(target => target.Spec == primary);
        if (first > 0)
        {
            var moved = found[first];
            found.RemoveAt(first);
            found.Insert(0, moved);
        }

        return found.Count > 0;
    }

    /// <summary>Files a cell the dialog may answer, once, unless it is locked.</summary>
    private void AddTarget(List<(int Row, int Spec)> found, HashSet<(int, int)> seen, int r, int s)
    {
        // The seen set stops a cell being listed twice when a parent hands down a column to an
        // option row that is also selected directly.
        if (IsLocked(r, s) || !seen.Add((r, s))) return;
        found.Add((r, s));
    }

    internal void ToastChange(int count, BulkEditEditOutcome outcome) =>
        notifier?.Info(localiser.Plural(BulkEditGridStringKeys.ChangeToast, count,
            new Dictionary<string, string> { ["count"] = formatter.Count(count) }));

    /// <summary>The spec index of the status column, or -1 when the set carries none.</summary>
    private int StatusSpec() =>
        Array.FindIndex(specs, spec => spec.Key.Column == BulkEditColumn.Status);

    // ------------------------------------------------------------------
    // Archive
    // ------------------------------------------------------------------

    /// <summary>Archive moves the Status cell to Archived.</summary>
    public bool CanArchive => set != null && StatusSpec() is var s && s >= 0 && specs[s].MayEdit;

    /// <summary>Refused when the selection holds a variant, since that would archive part of one product.</summary>
    public bool CanArchiveSelection => !SelectionHasVariant();

    public string? ArchiveWhyNot => !SelectionHasVariant() ? null
        : localiser.Text(BulkEditGridStringKeys.GridArchiveVariantReason);

    /// <summary>Whether the row's product is being archived through its parent in this same set.</summary>
    private bool ParentIsBeingArchived(int r)
    {
        var status = StatusSpec();
        // A row with headOf of -1 has no parent, so nothing is being archived through it.
        // Otherwise the check reads the parent's pending After value, not its stored state.
        if (status < 0 || headOf[r] is var head && head < 0) return false;
        // Cells are stored flat, row-major, one entry per spec. Row 3 with 10 specs and status
        // spec 2 sits at index 32.
        var after = cells[head * specCount + status]?.After;
        return after?.State == ProductState.Archived;
    }

    public void ArchiveSelected()
    {
        var status = StatusSpec();
        // These are the same checks as CanArchive and CanArchiveSelection, repeated so that a call
        // arriving without the UI guards still cannot archive part of a product.
        if (set == null || status < 0 || !specs[status].MayEdit || SelectionHasVariant()) return;
        var r = selection;
        var edits = new List<BulkEditCellEdit>();
        for (var visibleRow = r.Top; visibleRow <= r.Bottom; visibleRow++)
        {
            // Rows that no longer resolve, for example past the end of the visible list, are
            // skipped instead of stopping the whole archive.
            if (!ResolveRow(visibleRow, out var row)) continue;
            edits.Add(new BulkEditCellEdit(row, status,
                BulkEditValue.OfState(ProductState.Archived)));
        }
        // An empty edit list skips ApplyEdits, so no empty undo step is recorded. The toast then
        // reports nothing archived.
        var outcome = edits.Count == 0 ? new BulkEditEditOutcome() : ApplyEdits(edits, new BulkEditEditOutcome());
        // The count comes from the edits that landed, not the rows selected, so locked or refused
        // cells are not counted as archived.
        notifier?.Info(outcome.Landed == 0
            ? localiser.Text(BulkEditGridStringKeys.GridArchiveNothing)
            : localiser.Plural(BulkEditGridStringKeys.GridArchiveToast, outcome.Landed,
                new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Landed) }));
    }

    // ------------------------------------------------------------------
    // The choice popover and the reason column
    // ------------------------------------------------------------------

    public BulkEditChoiceModel ChoicePopover => choicePopover ??= new BulkEditChoiceModel(this);

    /// <summary>True when the row carries stock movements; the Reason cell locks on a row nothing
    /// books stock for.</summary>
    internal bool HasStockChange(int r) => stock[r] != null;

    /// <summary>A value column says whether the row keeps it; the Reason column says whether the
    /// change keeps a stock movement to book one, so it locks where none is booked.</summary>
    internal bool IsCellLocked(int r, int s) => s == ReasonSpec ? !HasStockChange(r) : IsLocked(r, s);

    /// <summary>Choose menu entry for the Reason column, refused where no stock movement is booked.</summary>
    public void ChooseReason(int visibleRow, MovementReason reason)
    {
        if (!ResolveRow(visibleRow, out var row)) return;
        // The before-snapshot is keyed by row so the undo step can restore exactly the bookings
        // this call replaced.
        var stockBefore = new Dictionary<int, List<BulkEditStockEntry>?>();
        // When nothing changes, no undo step is pushed, so undo never holds no-op entries.
        if (!PutReason(row, reason, stockBefore, new HashSet<int>())) return;
        var step = new BulkEditUndoStep();
        // The after list is cloned so that later edits to stock[row] cannot change what redo would
        // restore.
        step.Stock.Add(new BulkEditStockDelta(row, stockBefore[row], Clone(stock[row])));
        FinishStep(step, [row]);
    }

    /// <summary>Moves every booking on one row to a reason, refusing where they already sit on it.</summary>
    private bool PutReason(int r, MovementReason reason,
        Dictionary<int, List<BulkEditStockEntry>?> stockBefore, HashSet<int> touched)
    {
        var entries = stock[r];
        // A row with no bookings is refused, and so is a row where every booking already has this
        // reason explicitly picked. A reason that was only defaulted still counts as a change.
        if (entries == null || entries.TrueForAll(entry => entry.Reason == reason && entry.ReasonPicked)) return false;
        // Only the first snapshot of a row is kept, so several calls within one step restore the
        // state from before the whole step.
        if (!stockBefore.ContainsKey(r)) stockBefore[r] = Clone(entries);
        // Entries are rebuilt with the with expression rather than changed in place, so the cloned
        // before-list stays untouched.
        SetStock(r, entries.Select(entry => entry with { Reason = reason, ReasonPicked = true }).ToList());
        touched.Add(r);
        return true;
    }

    // ------------------------------------------------------------------
    // Column chooser, presets and column widths
    // ------------------------------------------------------------------

    internal event EventHandler? LayoutChanged;

    public BulkEditColumnsPanelModel ColumnsPanel => columnsPanel ??= new BulkEditColumnsPanelModel(this);

    public void ToggleColumnsPanel() => ColumnsPanel.Toggle();

    /// <summary>Moves a shown column earlier or later.</summary>
    internal void MoveShown(int spec, int delta)
    {
        var first = shown.IndexOf(spec);
        var target = first + delta;
        // Moves that would take the column outside the shown list are ignored. For example, moving
        // the first column by -1 does nothing.
        if (first < 0 || target < 0 || target >= shown.Count) return;
        shown.RemoveAt(first);
        shown.Insert(target, spec);
        // Marking the columns as customised records that the order no longer matches the chosen
        // column set.
        columnsCustomised = true;
        // The columns are rebuilt before the sheet reset, so the sheet redraws against the new
        // order before preferences are saved and listeners hear of the layout change.
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    event EventHandler IColumnChooserHost.LayoutChanged { add => LayoutChanged += value; remove => LayoutChanged -= value; }
    ILocaliser IColumnChooserHost.Localiser => Localiser;
    IValueFormatter IColumnChooserHost.Formatter => Formatter;
    bool IColumnChooserHost.ChooserReady => set != null;
    bool IColumnChooserHost.IsAnyDialogOpen => IsAnyDialogOpen;
    /// <summary>
    /// The spec array itself serves as identity. A newly loaded set brings a new array, which lets
    /// the chooser tell that the columns were replaced.
    /// </summary>
    object IColumnChooserHost.ColumnsIdentity => specs;

    IReadOnlyList<ColumnChooserEntry> IColumnChooserHost.ChooserColumns =>
        [.. specs.Select(spec => new ColumnChooserEntry(
            spec.Key, ColumnTitle(spec), (int)spec.Group, GroupTitle(spec.Group),
            spec.Key.Column == BulkEditColumn.Name))];

    IReadOnlyList<int> IColumnChooserHost.ShownSpecs => ShownSpecs;
    string IColumnChooserHost.CurrentColumnSet => CurrentColumnSet;
    bool IColumnChooserHost.ColumnsCustomised => ColumnsCustomised;
    IReadOnlyList<BulkEditColumnSetChoice> IColumnChooserHost.ColumnSetChoices => ColumnSetChoices;
    double IColumnChooserHost.RowHeight { get => RowHeight; set => RowHeight = value; }
    int IColumnChooserHost.FrozenColumns { get => FrozenColumns; set => FrozenColumns = value; }
    string IColumnChooserHost.KeepWithTitleLabel => Localiser.Text(BulkEditGridStringKeys.ColumnsKeepProductSku);
    void IColumnChooserHost.SelectColumnSet(string id) => SelectColumnSet(id);
    void IColumnChooserHost.ResetColumns() => ResetColumns();
    bool IColumnChooserHost.SaveCurrentAsSet(string name) => SaveCurrentAsSet(name);
    bool IColumnChooserHost.DeleteColumnSet(string name) => DeleteColumnSet(name);
    void IColumnChooserHost.ShowColumn(int spec) => ShowColumn(spec);
    void IColumnChooserHost.HideColumn(int spec) => HideColumn(spec);
    void IColumnChooserHost.MoveShown(int spec, int delta) => MoveShown(spec, delta);

    public event EventHandler? Changed;
    public event EventHandler<BulkEditCellRequestedEventArgs>? CellRequested;
    public event EventHandler? FiltersRequested;
    public void RequestFilters() => FiltersRequested?.Invoke(this, EventArgs.Empty);

    public ISheetSource Sheet => sheet;
    public BulkEditSet? Set => set;
    public string SourceSummary => sourceSummary;
    public int ChangeCount => changeCount;
    public int ProductCount => productCount;

    /// <summary>How many rows hold a reason the apply would refuse.</summary>
    public int RefusalCount => refusalCount;

    public bool HasChanges => changeCount > 0;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    public BulkEditShow Show
    {
        get => show;
        set
        {
            // Setting the same value again returns early, so the visible rows are not rebuilt and
            // no change notifications are raised.
            if (show == value) return;
            show = value;
            // The visible rows are rebuilt before the notifications go out, so listeners read row
            // counts that already match the new filter.
            RebuildVisible();
            Notify(nameof(Show));
            Notify(nameof(SelectedShow));
        }
    }

    /// <summary>The words the sheet draws.</summary>
    public SheetWords SheetWords { get; private set; } = SheetWords.Empty;

    /// <summary>The stock-reason picker's options.</summary>
    public IReadOnlyList<BulkEditReasonChoice> StockReasonChoices { get; private set; }
        = System.Array.Empty<BulkEditReasonChoice>();

    /// <summary>The choices the Show menu offers.</summary>
    public IReadOnlyList<BulkEditShowChoice> ShowChoices { get; private set; }
        = System.Array.Empty<BulkEditShowChoice>();

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string FindKeyHint { get; set; } = string.Empty;

    /// <summary>The change dialog's key hint text.</summary>
    public string ChangeKeyHint { get; set; } = string.Empty;

    public Currency Currency => currency;
    public IValueFormatter Formatter => formatter;
    public ILocaliser Localiser => localiser;
    public SheetRange Selection => selection;
    public int ActiveRow => activeRow;

    public int ActiveColumn => activeColumn;

    public int VisibleRowCount => visible.Length;
}
