using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The screen's model: rows from the lens, cell state above the rows, and every
/// edit going through one door (<see cref="ApplyEdits"/>) so the grid, the copy and the undo
/// agree.
/// </summary>
public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>Two values are the same when both are empty, or when they share a kind and
    /// match: text by ordinal, a reference by its id, anything else by equality.</summary>
    internal static bool SameValue(BulkEditValue left, BulkEditValue right)
    {
        // Two empty values count as the same even when their kinds differ.
        if (left.IsEmpty && right.IsEmpty)
            return true;
        if (left.Kind != right.Kind)
            return false;
        return left.Kind switch
        {
            BulkEditValueKind.Text => string.Equals(left.Text, right.Text, StringComparison.Ordinal),
            BulkEditValueKind.Reference => left.Reference == right.Reference,
            _ => left.Equals(right),
        };
    }

    // One unit per (code, decimals), shared across rows: the base unit the levels are read and stored in.
    private Unit UnitOf(BulkEditRow row)
    {
        var key = (row.Facts.BaseUnitCode ?? row.Facts.UnitCode, row.Facts.UnitDecimals);
        // The lock keeps two callers from each creating a unit for the same key.
        lock (units)
        {
            if (!units.TryGetValue(key, out var unit))
            {
                unit = Unit.CreateBase(key.Item1, row.Facts.UnitDecimals);
                units[key] = unit;
            }
            return unit;
        }
    }

    internal IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> EffectiveOf(int r) =>
        effective[r] is { } working ? working : rows[r].Values;

    private Dictionary<BulkEditColumnKey, BulkEditValue> Effective(int r) =>
        effective[r] ??= new Dictionary<BulkEditColumnKey, BulkEditValue>(rows[r].Values);

    public bool IsAnyDialogOpen => ChangeDialog.IsOpen || PasteDialog.IsOpen;

    public bool IsDialogHostOpen => IsAnyDialogOpen || ColumnsPanel.IsOpen;

    // The columns panel is reference material — the grid stays in charge of the keyboard while
    // it opens, so the row's input keeps landing in the grid rather than being captured.
    public ModalDialogPlacement DialogPlacement =>
        ColumnsPanel.IsOpen && !IsAnyDialogOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    public double DialogMinWidth => DialogMaxWidth;

    public double DialogMaxWidth => DialogPlacement == ModalDialogPlacement.InlineEnd ? 460
        : ChangeDialog.IsOpen ? 640 : 960;

    public string ActiveDialogName => ChangeDialog.IsOpen ? ChangeDialog.Title
        : PasteDialog.IsOpen ? PasteDialog.Title
        : ColumnsPanel.IsOpen ? ColumnsPanel.Words["title"] : string.Empty;

    /// <summary>Esc's invoker: a dialog closes without writing, the columns
    /// panel shuts the same way — all three keep their working list, so the grid behind is
    /// unchanged.</summary>
    public void DismissDialog()
    {
        if (ChangeDialog.IsOpen)
            ChangeDialog.Cancel();
        else if (PasteDialog.IsOpen)
            PasteDialog.Cancel();
        else
            ColumnsPanel.Close();
    }

    private void OnDialogChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means every property changed, so the dialog properties are
        // notified then too.
        if (e.PropertyName is "" or nameof(ChangeDialog.IsOpen))
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(IsDialogHostOpen));
            Notify(nameof(DialogPlacement));
            Notify(nameof(DialogMinWidth));
            Notify(nameof(DialogMaxWidth));
            Notify(nameof(ActiveDialogName));
        }
    }

    public void Undo()
    {
        if (undo.Count == 0)
            return;
        // The step moves from undo to redo only after it has been applied, so each step sits on
        // exactly one of the two lists.
        BulkEditUndoStep step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        HashSet<int> touched = ApplyStep(step, true);
        redo.Add(step);
        AfterHistoryMove(touched);
    }

    public void Redo()
    {
        if (redo.Count == 0)
            return;
        BulkEditUndoStep step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        HashSet<int> touched = ApplyStep(step, false);
        undo.Add(step);
        AfterHistoryMove(touched);
    }

    // The selection's top row fills the rows beneath it.
    public void FillDown()
    {
        SheetRange range = selection;
        // A single-row selection has no rows below its top row to fill.
        if (range.RowCount < 2)
            return;
        Fill(new SheetRange(range.Top, range.Left, range.Top, range.Right),
            new SheetRange(range.Top + 1, range.Left, range.Bottom, range.Right));
    }

    public void Fill(SheetRange source, SheetRange target)
    {
        var edits = new List<BulkEditCellEdit>();
        var outcome = new BulkEditEditOutcome();
        bool reasonsFilled = false;
        // Sideways means the target shares the source's rows exactly and lies wholly to its left
        // or right; anything else fills downward by column.
        bool sideways = source.Top == target.Top && source.Bottom == target.Bottom
            && (target.Left > source.Right || target.Right < source.Left);
        if (sideways)
        {
            // Each row repeats its own source cells across the target columns.
            for (int vr = target.Top; vr <= target.Bottom; vr++)
            {
                if (!ResolveRow(vr, out int i))
                    continue;
                var values = new List<BulkEditValue?>();
                for (int c = source.Left; c <= source.Right; c++)
                    values.Add(ValueOfCell(i, SpecOfColumn(c)));
                for (int c = target.Left; c <= target.Right; c++)
                {
                    int s = SpecOfColumn(c);
                    // Source columns repeat across the target by position: with a two-column
                    // source, target offsets 0, 1, 2, 3 take source values 0, 1, 0, 1.
                    BulkEditValue? value = values.Count == 0 ? null : values[(c - target.Left) % values.Count];
                    // A value is skipped when the target is a lens column or its kind differs, so
                    // a fill never writes text into a money column.
                    if (s < 0 || value is null || value.Kind != specs[s].Kind)
                        continue;
                    int origin = SpecOfColumn(source.Left + (c - target.Left) % values.Count);
                    if (IsCartonSize(s) || IsCartonSize(origin))
                        continue;
                    if (IsBoxSize(s) && BelowPiecesOf(i, s, true) is not null)
                        continue;
                    if (IsBoxSize(origin) && BelowPiecesOf(i, origin, true) is not null)
                        continue;
                    edits.Add(new BulkEditCellEdit(i, s, value, null, default, false));
                }
            }
        }
        else
        {
            int count = target.RowCount;
            for (int c = target.Left; c <= target.Right; c++)
            {
                if (IsReasonColumn(c))
                {
                    reasonsFilled |= FillReasonColumn(c, source, target, edits);
                    continue;
                }
                int s = SpecOfColumn(c);
                // Target columns outside the source's width clamp to its nearest edge column, so a
                // one-column source fills every target column from that column.
                int origin = SpecOfColumn(Math.Clamp(c, source.Left, source.Right));
                // Source and target must agree on kind and on being a composed size; a mismatch
                // skips the whole column.
                if (s < 0 || origin < 0 || specs[origin].Kind != specs[s].Kind
                    || IsComposedSize(s) != IsComposedSize(origin))
                    continue;
                bool composed = IsComposedSize(s);
                // A composed size fills only from the same composition.
                if (composed && specs[s].Key.Qualifier != specs[origin].Key.Qualifier)
                    continue;
                var pattern = new List<BulkEditValue>();
                for (int vr = source.Top; vr <= source.Bottom; vr++)
                    if (ResolveRow(vr, out int from)
                        && (composed ? ComposedCountValue(from, origin) : ValueOfCell(from, origin)) is { } v)
                        pattern.Add(v);
                // The source cells that hold values become the pattern, which
                // BulkEditOperations.Fill stretches to the target's row count.
                IReadOnlyList<BulkEditValue> filled = BulkEditOperations.Fill(pattern, count);
                for (int k = 0; k < filled.Count; k++)
                    if (ResolveRow(target.Top + k, out int to))
                        edits.Add(composed && BulkEditPackStock.CountOf(filled[k]) is { } packs
                            ? ParseComposedCount(to, s, packs.ToString(CultureInfo.InvariantCulture))
                            : new BulkEditCellEdit(to, s, filled[k], null, default, false));
            }
        }
        ApplyEdits(edits, outcome);
        // Only a fill that touched a reason column raises the fill toast.
        if (reasonsFilled)
            ToastFill(outcome);
    }

    public void CommitText(int visibleRow, int column, string text, SheetRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (range is { } typed)
        {
            FillTyped(typed, text);
            return;
        }
        if (!ResolveRow(visibleRow, out int i))
            return;
        int s = SpecOfColumn(column);
        if (s < 0)
            return;
        // Retyping the row's shown title changes nothing.
        if (column == -1 && text == TitleOf(i))
            return;
        var outcome = new BulkEditEditOutcome();
        var plan = PlanTyped([(i, s)], text, outcome, true);
        ApplyEdits(plan.Edits, outcome);
        // A problem reported by the plan is shown in place of the no-source toast.
        if (plan.Problem is { } problem)
            SayProblem(problem);
        else if (outcome.NoSource > 0)
            ToastTyped(outcome, text);
    }

    public void ToggleTick(int visibleRow, int column)
    {
        if (!ResolveRow(visibleRow, out int i))
            return;
        int s = SpecOfColumn(column);
        if (s < 0 || specs[s].Kind != BulkEditValueKind.Flag)
            return;
        // A cell with no value counts as off, so the first toggle always turns it on.
        bool on = ValueOfCell(i, s) is { Flag: true };
        ApplyEdits([new BulkEditCellEdit(i, s, BulkEditValue.OfFlag(!on), null, default, false)],
            new BulkEditEditOutcome());
    }

    public void Clear(SheetRange range)
    {
        var edits = new List<BulkEditCellEdit>();
        for (int r = range.Top; r <= range.Bottom; r++)
            if (ResolveRow(r, out int i))
                for (int c = range.Left; c <= range.Right; c++)
                    // The on-hand total and a pack count are not cleared.
                    if (SpecOfColumn(c) is var s && s >= 0 && s != onHandSpec
                        && specs[s].Key.Column != BulkEditColumn.PackStock)
                        edits.Add(new BulkEditCellEdit(i, s,
                            specs[s].Kind == BulkEditValueKind.Flag ? BulkEditValue.OfFlag(false)
                            : EmptyOf(specs[s]), null, default, false));
        ApplyEdits(edits, new BulkEditEditOutcome());
    }

    public void ChooseValue(int visibleRow, int column, BulkEditValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (ResolveRow(visibleRow, out int i) && SpecOfColumn(column) is var s && s >= 0)
            ApplyEdits([new BulkEditCellEdit(i, s, value, null, default, false)], new BulkEditEditOutcome());
    }

    // The selection as tab-separated text; the header row leads a full-height selection.
    public string CopySelection()
    {
        SheetRange range = selection;
        if (visible.Length == 0)
            return string.Empty;
        var text = new StringBuilder();
        // The header line is added only when the selection starts at the first visible row and
        // reaches the last one.
        if (range.Top == 0 && range.Bottom >= visible.Length - 1)
        {
            for (int c = range.Left; c <= range.Right; c++)
                text.Append(c == range.Left ? string.Empty : "\t").Append(HeaderOf(c));
            text.Append('\n');
        }
        // Rows past the visible count are skipped, and no newline follows the last row.
        for (int r = range.Top; r <= range.Bottom && r < visible.Length; r++)
        {
            for (int c = range.Left; c <= range.Right; c++)
            {
                if (c != range.Left)
                    text.Append('\t');
                text.Append(CopyText(r, c));
            }
            if (r < range.Bottom && r < visible.Length - 1)
                text.Append('\n');
        }
        return text.ToString();
    }

    // The next refused cell after the active one in sheet order, wrapping to the first.
    public void NextRefusal()
    {
        if (refusalCount == 0 || @set is null)
            return;
        List<int> order = ColumnsInSheetOrder().ToList();
        // With no active cell the search starts before row 0 and before the first column, so the
        // first refused cell in sheet order is chosen.
        int fromRow = activeRow >= 0 && activeRow < visible.Length ? visible[activeRow] : -1;
        int fromColumn = activeColumn < 0 ? -1 : order.IndexOf(SpecOfColumn(activeColumn));
        (int Row, int Spec)? first = null;
        (int Row, int Spec)? next = null;
        for (int r = 0; r < rows.Length; r++)
        {
            // Rows with nothing pending are skipped as they hold no refusals.
            if (rowPending[r] == 0)
                continue;
            for (int k = 0; k < order.Count; k++)
            {
                int s = order[k];
                // The on-hand total is also refused when any of the row's stock entries was
                // refused.
                bool refused = cells[r * specCount + s] is { IsRefused: true }
                    || s == onHandSpec && stock[r] is { } entries
                        && entries.Exists(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused);
                if (!refused)
                    continue;
                first ??= (r, s);
                // The first refusal past the active cell wins; if there is none, the search wraps
                // to the first refusal found overall.
                if ((r > fromRow || r == fromRow && k > fromColumn) && next is null)
                    next = (r, s);
            }
        }
        if ((next ?? first) is { } found)
            GoTo(rows[found.Row].ProductUid, specs[found.Spec].Key);
    }

    internal BulkEditValue? ValueOfCell(int r, int s)
    {
        if (s < 0)
            return null;    // a lens column: no value
        if (s == onHandSpec)
            return TotalOnHand(r) is { } q ? BulkEditValue.OfQuantity(q) : null;
        var key = specs[s].Key;
        if (key.Column == BulkEditColumn.PackStock)
            return PackIndexOf(r, s) < 0 || PackStateOf(r) is null
                ? null : BulkEditPackStock.ValueOfCount(PackCountOf(r, s));
        if (s == profitSpec)
            return optionsOf[r].Length > 0 || BulkEditProfit.Of(EffectiveOf(r)) is not { } profit
                ? null : BulkEditValue.OfMoney(profit);
        if (key.Column == BulkEditColumn.Markup && ComputedMarkup(r) is { } result)
            return result;
        // A pending cell's after-value wins; a cell with no state, or one refused with no
        // after-value, shows the loaded value.
        return cells[r * specCount + s]?.After ?? LoadedValueOf(r, s);
    }

    internal BulkEditValue? LoadedValueOf(int r, int s) =>
        rows[r].Values.TryGetValue(specs[s].Key, out var v) ? v : EmptyOf(specs[s]);

    /// <summary>Locked unless an edit would land: a derived column, a column the
    /// user may not change, a row outside the lock, a cell the row itself locks, and a
    /// markup that is blocked. None of this is persisted.</summary>
    internal bool IsLocked(int r, int s)
    {
        BulkEditColumnSpec spec = specs[s];
        return spec.Derived || BulkEditColumns.IsDerived(spec.Key.Column) || !spec.MayEdit
            || IsOutsideLock(r)
            || rows[r].Locks.TryGetValue(spec.Key, out BulkEditLockReason lockReason)
                && lockReason != BulkEditLockReason.None
            || spec.Key.Column == BulkEditColumn.Markup && MarkupIsBlocked(r);
    }

    /// <summary>
    /// The door every cell change goes through — paste, fill, clear, toggle, pick — so the
    /// grid, the copy and the undo agree.
    /// </summary>
    internal BulkEditEditOutcome ApplyEdits(
        List<BulkEditCellEdit> requested, BulkEditEditOutcome outcome,
        bool spread = true, bool derivePackPrices = true)
    {
        var box = new Dictionary<int, BulkEditCellDelta>();
        var boxes = new Dictionary<int, List<BulkEditStockEntry>>();
        var moi = new HashSet<int>();
        var landed = new List<(int R, int S)>();
        var edited = new HashSet<(int R, int S)>();
        var loosened = new HashSet<int>();
        bool priceFollows = derivePackPrices && salePriceSpec >= 0 && packSpecs.Length > 0;
        // Categories are resolved and markups turned into price edits before Spread runs, so
        // spreading and locking act on the edits that will really be written.
        requested = ResolveTypedCategories(requested);
        // The markup is the price taken as the division by the cost — the same number in two
        // notations, so the division edits the price.
        requested = PriceEditsForMarkup(requested);
        // Spec -2 marks a reason edit; reasons, the on-hand total and pack counts each take their
        // own path and never reach the lock check below.
        foreach (BulkEditCellEdit cell in spread ? Spread(requested) : requested)
        {
            if (cell.Spec == -2)
            {
                ApplyReasonEdit(cell, outcome, boxes, moi);
                continue;
            }
            if (cell.Spec == onHandSpec && onHandSpec >= 0)
            {
                ApplyStockEdit(cell, outcome, boxes, moi);
                continue;
            }
            // A pack's number of packs is its own door too: no pack columns to land into.
            if (cell.Spec >= 0 && specs[cell.Spec].Key.Column == BulkEditColumn.PackStock)
            {
                ApplyPackStockEdit(cell, outcome, boxes, box, moi);
                continue;
            }
            int r = cell.Row;
            int s = cell.Spec;
            if (IsLocked(r, s))
            {
                outcome.Locked++;
                continue;
            }
            int k = r * specCount + s;
            // The previous state is read before SetCell so the undo delta can restore it; reading
            // it afterwards would record the new state as the old one.
            BulkEditCellState? before = cells[k];
            // An edit carrying an error lands as a refused cell that keeps the raw text; an edit
            // back to the loaded value clears the cell state to null instead of storing a copy of
            // what was loaded.
            BulkEditCellState? after = cell.Error is { } reason
                ? new BulkEditCellState { Raw = cell.Raw, Verdict = BulkEditVerdict.Refused(reason) }
                : SameValue(cell.Value, LoadedValueOf(r, s)) ? null
                : new BulkEditCellState { After = cell.Value, Filled = cell.Filled };
            // Landed counts each (row, spec) pair once even when Spread yields the same cell
            // twice, while landed keeps every occurrence for the follow-up passes below.
            if (edited.Add((r, s)))
                outcome.Landed++;
            landed.Add((r, s));
            if (priceFollows && s == salePriceSpec && cell.Error is null)
                loosened.Add(r);
            // Nothing was pending and nothing is pending now, so there is no delta to record; the
            // cell still counts as landed.
            if (before is null && after is null)
                continue;
            // A cell set again to the value it already holds: no edit, nothing to put back.
            var haveIt = before?.After;
            var want = after?.After;
            if (haveIt is { } h && want is { } w && SameValue(h, w))
                continue;
            // A cell touched twice in one batch keeps its first before-state and only its latest
            // after-state, so one undo returns it to where the batch began.
            if (box.TryGetValue(k, out var d))
                d = d with { After = after };
            else
                d = new BulkEditCellDelta(r, s, before, after);
            box[k] = d;
            SetCell(r, s, after);
            moi.Add(r);
        }
        // A sale price given to a loose row: the full packs follow. Full packs alone stand —
        // a sale is set, never unset, by editing packs.
        if (loosened.Count > 0)
            FillPackPrices(loosened, landed, box, moi);
        if (derivePackPrices)
            FollowComposed(landed, box, moi);
        // Sizes renamed this batch: their crossing counts travel with them.
        var packRenamed = new HashSet<int>();
        foreach ((int R, int S) in landed)
            if (specs[S].Key.Column == BulkEditColumn.PackSize)
                packRenamed.Add(R);
        if (packRenamed.Count > 0)
        {
            FollowPackStock(packRenamed, boxes, moi);
            // New full packs take the loose shelf price through the new crossings — in
            // either direction.
            if (derivePackPrices)
                FillPackPricesForSize(landed, box, moi);
        }
        // One undo step for the whole batch: the cells and the stock together.
        var step = new BulkEditUndoStep();
        // Stock deltas pair the entries collected in boxes with a clone of the row's current
        // stock, or null when the row has none; the clone keeps later edits from reaching into the
        // undo history.
        step.Cells.AddRange(box.Values);
        foreach (KeyValuePair<int, List<BulkEditStockEntry>> kv in boxes)
            step.Stock.Add(new BulkEditStockDelta(kv.Key, kv.Value, stock[kv.Key] is { } been
                ? Clone(been) : null));
        // An empty step is not pushed, so a batch that changed nothing leaves the undo and redo
        // lists as they were.
        if (!step.IsEmpty)
            FinishStep(step, moi);
        // Refusals are counted after every follow-up pass, from the final cell states, so a cell
        // refused and then settled later in the batch is not counted.
        foreach ((int r, int s) in edited)
            if (cells[r * specCount + s] is { IsRefused: true })
                outcome.Refused++;
        return outcome;
    }

    // The row's sale price, when the grid has one.
    private Money? PieceOf(int r) =>
        salePriceSpec >= 0 && EffectiveOf(r).TryGetValue(specs[salePriceSpec].Key, out BulkEditValue? value)
            ? value.Money : null;
}
