using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>Reads a parsed sheet onto the grid as the new baseline, discarding any earlier one.</summary>
    /// <param name="loaded">The parsed sheet.</param>
    /// <param name="summary">What was opened, for the window's footer.</param>
    public void Load(BulkEditSet loaded, string summary)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        @set = loaded;
        sourceSummary = summary ?? string.Empty;
        rows = [.. loaded.Rows];
        specs = [.. loaded.Columns];
        specCount = specs.Length;
        specIndex.Clear();
        rowIndex.Clear();
        productUids = [.. rows.Select(row => row.ProductUid)];
        nameSpec = skuSpec = onHandSpec = salePriceSpec = -1;
        viewAllowed = null;
        outsideRows = null;
        viewDescription = string.Empty;
        for (var c = 0; c < specs.Length; c++)
        {
            specIndex[specs[c].Key] = c;
            switch (specs[c].Key.Column)
            {
                case BulkEditColumn.SalePrice: salePriceSpec = c; break;
                case BulkEditColumn.Name: nameSpec = c; break;
                case BulkEditColumn.Sku: skuSpec = c; break;
                case BulkEditColumn.OnHand: onHandSpec = c; break;
            }
        }
        packSpecs = Enumerable.Range(0, specs.Length)
            .Where(index => specs[index].Key.Column == BulkEditColumn.PackPrice).ToArray();
        packSizeSpecs = Enumerable.Range(0, specs.Length)
            .Where(index => specs[index].Key.Column == BulkEditColumn.PackSize).ToArray();
        profitSpec = Array.FindIndex(specs, spec => spec.Key.Column == BulkEditColumn.Profit);
        for (var r = 0; r < rows.Length; r++)
        {
            rowIndex[rows[r].ProductUid] = r;
        }
        headOf = new int[rows.Length];
        optionsOf = new int[rows.Length][];
        Array.Fill(headOf, -1);
        Array.Fill(optionsOf, []);
        var owned = new Dictionary<Guid, List<int>>();
        for (var r = 0; r < rows.Length; r++)
        {
            if (rows[r].ParentUid is { } parent && rowIndex.TryGetValue(parent, out var head) && head != r)
            {
                headOf[r] = head;
                if (!owned.TryGetValue(parent, out var mine))
                {
                    mine = new List<int>();
                    owned[parent] = mine;
                }
                mine.Add(r);
            }
        }
        foreach (var (parent, mine) in owned)
        {
            optionsOf[rowIndex[parent]] = mine.ToArray();
        }
        cells = new BulkEditCellState[rows.Length * specCount];
        effective = new Dictionary<BulkEditColumnKey, BulkEditValue>[rows.Length];
        stock = new List<BulkEditStockEntry>[rows.Length];
        rowPending = new int[rows.Length];
        ticked = new bool[rows.Length];
        folded.Clear();
        skuRows.Clear();
        skuClashes = [];
        vacatedSkus = [];
        changeCount = productCount = refusalCount = 0;
        undo.Clear();
        redo.Clear();
        findText = string.Empty;
        show = BulkEditShow.All;
        selection = SheetRange.Single(0, -1);
        activeRow = 0;
        activeColumn = -1;
        searchIndex = null;
        optionBadges = new string[rows.Length];
        stockReason = DefaultStockReason(loaded.Lookups.AdjustmentReasons, LockKey is not null).ToString();
        stockReasonPicked = false;
        ApplyInitialLayout();
        RebuildVisible();
        sheet.RaiseReset();
        NotifyEverything();
    }

    /// <summary>What would be written, for the window's preview and for the write-back.</summary>
    /// <remarks>Read from the sheet, so it is what is on screen and what Apply sends, never a second copy.</remarks>
    public IReadOnlyList<BulkEditChange> PendingChanges()
    {
        var pending = new List<BulkEditChange>();
        for (var r = 0; r < rows.Length; r++)
        {
            if (rowPending[r] == 0)
            {
                continue;
            }
            for (var c = 0; c < specCount; c++)
            {
                if (cells[r * specCount + c]?.After is not { } after)
                {
                    continue;
                }
                var key = specs[c].Key;
                pending.Add(new BulkEditChange(rows[r].ProductUid, key,
                    rows[r].Values.TryGetValue(key, out var was) ? was : EmptyOf(specs[c]), after));
            }
        }
        return pending;
    }

    /// <summary>The stock set held on the sheet, for the preview and the write-back.</summary>
    public IReadOnlyList<BulkEditStockChange> PendingStock()
    {
        var pending = new List<BulkEditStockChange>();
        for (var r = 0; r < rows.Length; r++)
        {
            if (stock[r] is not { } entries)
            {
                continue;
            }
            foreach (var entry in entries)
            {
                pending.Add(new BulkEditStockChange(rows[r].ProductUid, entry.Batch, entry.Loaded, entry.Delta, entry.Reason));
            }
        }
        return pending;
    }

    /// <summary>
    /// Every cell value and stock adjustment the server refused, as the shape its errors list uses.
    /// </summary>
    public IReadOnlyList<BulkEditRefusal> PendingRefusals()
    {
        var pending = new List<BulkEditRefusal>();
        for (var r = 0; r < rows.Length; r++)
        {
            if (rowPending[r] == 0)
            {
                continue;
            }
            foreach (var c in ColumnsInSheetOrder())
            {
                var cell = cells[r * specCount + c];
                if (cell is { IsRefused: true })
                {
                    pending.Add(new BulkEditRefusal(rows[r].ProductUid, specs[c].Key, cell.Verdict.Reason ?? BulkEditRefusalReason.NotEditable, null, null, null));
                }
            }
            if (stock[r] is { } entries)
            {
                foreach (var entry in entries)
                {
                    if (entry.Verdict.Kind == BulkEditVerdictKind.Refused)
                    {
                        pending.Add(new BulkEditRefusal(rows[r].ProductUid,
                            onHandSpec < 0 ? null : specs[onHandSpec].Key, entry.Verdict.Reason ?? BulkEditRefusalReason.NotEditable, null, null, entry.Reason));
                    }
                }
            }
        }
        return pending;
    }

    /// <summary>
    /// Takes a current value as the row's loaded value, dropping the typed cell unless it is to be
    /// kept and still differs. Undoable like every other edit.
    /// </summary>
    public void Rebase(Guid product, BulkEditColumnKey key, BulkEditValue current, bool keepMine)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!rowIndex.TryGetValue(product, out var r) || !specIndex.TryGetValue(key, out var c))
        {
            return;
        }
        var step = new BulkEditUndoStep();
        var loaded = rows[r];
        var values = new Dictionary<BulkEditColumnKey, BulkEditValue>(loaded.Values) { [key] = current };
        rows[r] = loaded with { Values = values };
        step.Loaded.Add(new BulkEditLoadedDelta(r, key, loaded.Values.TryGetValue(key, out var was) ? was : null, current));
        var cell = cells[r * specCount + c];
        if (cell is not null)
        {
            var after = cell.After;
            if (!keepMine || (after is not null && SameValue(after, current)))
            {
                step.Cells.Add(new BulkEditCellDelta(r, c, cell, null));
                SetCell(r, c, null);
            }
            else
            {
                RefreshEffective(r, c);
            }
        }
        FinishStep(step, [r]);
    }

    /// <summary>
    /// Clears a cell back to its loaded value, undoably. For the on-hand column it drops every held
    /// stock adjustment on the row.
    /// </summary>
    public void Drop(Guid product, BulkEditColumnKey key)
    {
        if (!rowIndex.TryGetValue(product, out var r) || !specIndex.TryGetValue(key, out var c))
        {
            return;
        }
        var step = new BulkEditUndoStep();
        if (key.Column == BulkEditColumn.OnHand && stock[r] is { } held)
        {
            step.Stock.Add(new BulkEditStockDelta(r, Clone(held), null));
            SetStock(r, null);
        }
        else if (cells[r * specCount + c] is { } cell)
        {
            step.Cells.Add(new BulkEditCellDelta(r, c, cell, null));
            SetCell(r, c, null);
        }
        else
        {
            return;
        }
        FinishStep(step, [r]);
    }

    /// <summary>Moves the cursor to a product and, where one is named, a column — showing it when it is hidden.</summary>
    public void GoTo(Guid product, BulkEditColumnKey? key)
    {
        if (!rowIndex.TryGetValue(product, out var r))
        {
            return;
        }
        var spec = key is { } k && specIndex.TryGetValue(k, out var found) ? found : nameSpec;
        if (spec >= 0 && spec != nameSpec && ColumnOfSpec(spec) < 0)
        {
            ShowColumn(spec);
        }
        var visibleRow = VisibleIndexOf(r);
        if (visibleRow < 0)
        {
            if (headOf[r] >= 0)
            {
                folded.Remove(headOf[r]);
            }
            findText = string.Empty;
            show = BulkEditShow.All;
            viewAllowed = null;
            viewDescription = string.Empty;
            Notify(nameof(HasViewFilter));
            Notify(nameof(ViewFilterText));
            RebuildVisible();
            Notify(nameof(Show));
            visibleRow = VisibleIndexOf(r);
        }
        if (visibleRow < 0)
        {
            return;
        }
        var column = spec >= 0 && spec != nameSpec ? ColumnOfSpec(spec) : -1;
        activeRow = visibleRow;
        activeColumn = column;
        selection = SheetRange.Single(visibleRow, column);
        NotifyCellBar();
        CellRequested?.Invoke(this, new BulkEditCellRequestedEventArgs(visibleRow, column));
    }

    /// <summary>Lets go of the held rows when nothing is pending; changed, refused or stock edits keep them.</summary>
    public void Release()
    {
        if (@set is null || changeCount > 0 || refusalCount > 0 || stockRowCount > 0)
        {
            return;
        }
        @set = null;
        rows = [];
        specs = [];
        packSpecs = [];
        packSizeSpecs = [];
        profitSpec = -1;
        specCount = 0;
        specIndex.Clear();
        rowIndex.Clear();
        productUids = [];
        nameSpec = skuSpec = onHandSpec = salePriceSpec = -1;
        viewAllowed = null;
        outsideRows = null;
        viewDescription = string.Empty;
        headOf = [];
        optionsOf = [];
        cells = [];
        effective = [];
        stock = [];
        rowPending = [];
        ticked = [];
        folded.Clear();
        skuRows.Clear();
        skuClashes = [];
        vacatedSkus = [];
        undo.Clear();
        redo.Clear();
        findText = string.Empty;
        show = BulkEditShow.All;
        selection = SheetRange.Single(0, -1);
        activeRow = 0;
        activeColumn = -1;
        searchIndex = null;
        optionBadges = [];
        visible = [];
        kinds = [];
        shown.Clear();
        slots = [];
        sheetColumns = [];
        stockRowCount = 0;
        hasReasonColumn = false;
        sheet.RaiseReset();
        NotifyEverything();
        RaiseChanged();
    }

    /// <summary>Discards what was typed and the history, and shows the loaded sheet as it was.</summary>
    public void Discard()
    {
        if (@set is null)
        {
            return;
        }
        cells = new BulkEditCellState[rows.Length * specCount];
        effective = new Dictionary<BulkEditColumnKey, BulkEditValue>[rows.Length];
        stock = new List<BulkEditStockEntry>[rows.Length];
        rowPending = new int[rows.Length];
        changeCount = productCount = refusalCount = 0;
        stockRowCount = 0;
        skuRows.Clear();
        skuClashes = [];
        vacatedSkus = [];
        undo.Clear();
        redo.Clear();
        drafts.Clear();
        RebuildColumns();
        if (show != BulkEditShow.All)
        {
            RebuildVisible();
        }
        sheet.RaiseInvalidated();
        NotifyEverything();
        RaiseChanged();
    }

    /// <summary>Records where the cursor is and what is selected. Takes no history step.</summary>
    public void SetSelection(SheetRange range, int row, int column)
    {
        selection = range;
        activeRow = row;
        activeColumn = column;
        NotifyCellBar();
    }

    /// <summary>The products ticked, in sheet order.</summary>
    public IReadOnlyList<Guid> TickedProducts()
    {
        var ticked = new List<Guid>();
        for (var r = 0; r < rows.Length; r++)
        {
            if (this.ticked[r])
            {
                ticked.Add(rows[r].ProductUid);
            }
        }
        return ticked;
    }

    partial void OnCreated()
    {
        ChangeDialog.PropertyChanged += OnDialogChanged;
        PasteDialog.PropertyChanged += OnDialogChanged;
        ColumnsPanel.PropertyChanged += OnDialogChanged;
    }

    protected override void Resolve()
    {
        wordVaries = localiser.Text(BulkEditGridStringKeys.GridVaries);
        wordEmpty = localiser.Text(BulkEditGridStringKeys.GridEmpty);
        wordYes = localiser.Text(BulkEditGridStringKeys.GridTrue);
        wordNo = localiser.Text(BulkEditGridStringKeys.GridFalse);
        wordTicked = localiser.Text(BulkEditGridStringKeys.GridTicked);
        wordUnticked = localiser.Text(BulkEditGridStringKeys.GridUnticked);
        wordActive = localiser.Text(BulkEditGridStringKeys.GridStatusActive);
        wordArchived = localiser.Text(BulkEditGridStringKeys.GridStatusArchived);
        wordNewCategory = localiser.Text(BulkCreateStringKeys.WordNew);
        optionBadges = new string[rows.Length];
        ResolveShowChoices();
        Words = BuildWords();
        SheetWords = new SheetWords(
            localiser.Text(BulkEditGridStringKeys.GridStateChanged),
            localiser.Text(BulkEditGridStringKeys.GridStateRefused),
            localiser.Text(BulkEditGridStringKeys.GridStateAdvisory),
            localiser.Text(BulkEditGridStringKeys.GridStateLocked));
        if (@set is not null)
        {
            ResolveLayoutWords();
        }
    }

    private void ResolveShowChoices()
    {
        List<BulkEditShowChoice> base_ =
        [
            new(BulkEditShow.All, localiser.Text(BulkEditGridStringKeys.GridShowAll)),
            new(BulkEditShow.Changed, localiser.Text(BulkEditGridStringKeys.GridShowChanged)),
            new(BulkEditShow.Ticked, localiser.Text(BulkEditGridStringKeys.GridShowTicked))
        ];
        if (offersNoPrice)
        {
            base_.Add(new BulkEditShowChoice(BulkEditShow.NoPrice, localiser.Text(
                BulkEditGridStringKeys.GridShowNoPrice)));
        }
        ShowChoices = base_;
    }

    /// <summary>Offers or withdraws the no-price show choice.</summary>
    public void OfferNoPriceFilter(bool offer)
    {
        if (offersNoPrice == offer)
        {
            return;
        }
        offersNoPrice = offer;
        ResolveShowChoices();
        Notify(nameof(ShowChoices));
        Notify(nameof(SelectedShow));
        Notify(nameof(UnpricedCount));
    }

    /// <summary>What is locking the sheet down, set by the caller; null for none.</summary>
    public string? LockKey { get; set; }

    /// <summary>The caller's title for the lock; null for none.</summary>
    public string? LockTitle { get; set; }

    public bool HasViewFilter => viewAllowed is not null;

    /// <summary>The price-view filter in the caller's words, for the banner; empty when there is none.</summary>
    public string ViewFilterText => viewDescription;

    /// <summary>
    /// Applies a group over the loaded sheet — rows outside the set are hidden, not removed, so
    /// clearing the view (null) gets them back.
    /// </summary>
    public void SetViewFilter(IReadOnlySet<Guid>? allowed, string description)
    {
        if (@set is null)
        {
            return;
        }
        if (allowed is null)
        {
            viewAllowed = null;
            viewDescription = string.Empty;
        }
        else
        {
            var map = new bool[rows.Length];
            for (var r = 0; r < rows.Length; r++)
            {
                map[r] = allowed.Contains(rows[r].ProductUid);
            }
            viewAllowed = map;
            viewDescription = description ?? string.Empty;
        }
        RebuildVisible();
        Notify(nameof(HasViewFilter));
        Notify(nameof(ViewFilterText));
    }

    /// <summary>Loaded rows with no sale price.</summary>
    public int UnpricedCount
    {
        get
        {
            var count = 0;
            for (var r = 0; r < rows.Length; r++)
            {
                if (IsUnpriced(r))
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// A row counts as unpriced when its sale price is blank or not above zero; rows with options
    /// and device-tracked rows never do.
    /// </summary>
    internal bool IsUnpriced(int r)
    {
        if (salePriceSpec < 0 || optionsOf[r].Length > 0 || rows[r].OptionCount > 0 || rows[r].Facts.DeviceTracked)
        {
            return false;
        }
        return !(ValueOfCell(r, salePriceSpec)?.Money is { } price && price.ScaledUnits > 0);
    }

    /// <summary>Locks down every loaded row <paramref name="members"/> does not list.</summary>
    public void LockRowsOutside(IReadOnlySet<Guid> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var map = new bool[rows.Length];
        var any = false;
        for (var r = 0; r < rows.Length; r++)
        {
            map[r] = !members.Contains(rows[r].ProductUid);
            any |= map[r];
        }
        outsideRows = any ? map : null;
        sheet.RaiseInvalidated();
    }

    internal bool IsOutsideLock(int r)
    {
        var mask = outsideRows;
        return mask is not null && (uint)r < (uint)mask.Length && mask[r];
    }

    /// <summary>
    /// Moves the cursor to the first visible unpriced row whose price cell is not locked, through
    /// <see cref="GoTo"/>.
    /// </summary>
    public void GoToFirstUnpriced()
    {
        if (@set is null || salePriceSpec < 0)
        {
            return;
        }
        for (var v = 0; v < visible.Length; v++)
        {
            var r = visible[v];
            if (IsUnpriced(r) && !IsLocked(r, salePriceSpec))
            {
                GoTo(rows[r].ProductUid, specs[salePriceSpec].Key);
                return;
            }
        }
    }

    /// <summary>Whether a sale price has been typed on the row and not yet applied.</summary>
    internal bool HasPendingPrice(int r)
    {
        if (salePriceSpec >= 0 && cells[r * specCount + salePriceSpec] is { } priceCell)
        {
            return priceCell.After is not null;
        }
        return false;
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void NotifyEverything()
    {
        Notify(nameof(ChangeCount));
        Notify(nameof(ProductCount));
        Notify(nameof(RefusalCount));
        Notify(nameof(HasChanges));
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        Notify(nameof(CanArchive));
        Notify(nameof(FooterRows));
        Notify(nameof(UnpricedCount));
        Notify(nameof(HasViewFilter));
        Notify(nameof(ViewFilterText));
        Notify(nameof(IsStockBarVisible));
        NotifyStockBar();
        NotifyCellBar();
    }

    private void NotifyStockBar()
    {
        Notify(nameof(StockNote));
        Notify(nameof(StockReasonChoices));
        Notify(nameof(SelectedStockReason));
        Notify(nameof(StockReason));
        Notify(nameof(StockReasonForNext));
    }

    /// <summary>What a kind of column holds when nothing is set.</summary>
    private static BulkEditValue EmptyOf(BulkEditColumnSpec spec) => spec.Kind switch
    {
        BulkEditValueKind.Text => BulkEditValue.OfText(null),
        BulkEditValueKind.Money => BulkEditValue.OfMoney(null),
        BulkEditValueKind.Quantity => BulkEditValue.OfQuantity(null),
        BulkEditValueKind.Reference => BulkEditValue.OfReference(null),
        BulkEditValueKind.Code => BulkEditValue.OfCode(null),
        BulkEditValueKind.Flag => new() { Kind = BulkEditValueKind.Flag },
        BulkEditValueKind.State => new() { Kind = BulkEditValueKind.State },
        _ => BulkEditValue.OfPercent(null)
    };

    /// <summary>
    /// Opening stock for new products where it is offered, else correction where it is offered or
    /// nothing is, else the first reason offered.
    /// </summary>
    private static MovementReason DefaultStockReason(IReadOnlyList<MovementReason> offered, bool newProducts)
        => newProducts && offered.Contains(MovementReason.OpeningStock)
            ? MovementReason.OpeningStock
            : offered.Count > 0 && offered.Contains(MovementReason.Correction)
                ? MovementReason.Correction
                : offered.Count > 0
                    ? offered[0]
                    : MovementReason.Correction;

    /// <summary>
    /// The sheet's reason, unless it was not picked by hand and runs against a negative delta, when
    /// the default reason takes over.
    /// </summary>
    private MovementReason ReasonForNewChange(Quantity delta)
    {
        var preset = StockReason;
        return stockReasonPicked || !delta.IsNegative || MovementReasons.DirectionOf(preset) != MovementDirection.Increase
            ? preset
            : DefaultStockReason(@set!.Lookups.AdjustmentReasons, newProducts: false);
    }

    /// <summary>The reason a held adjustment is to send — its own once picked, else the sheet's.</summary>
    private MovementReason ReasonOf(BulkEditStockEntry? held, Quantity delta) =>
        held is null || !held.ReasonPicked ? ReasonForNewChange(delta) : held.Reason;

}
