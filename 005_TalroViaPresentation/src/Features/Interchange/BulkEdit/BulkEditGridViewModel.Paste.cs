using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

// Pasting and filling - a block of rows drawn onto the sheet at the
// selection - and reading the stock reason column
public sealed partial class BulkEditGridViewModel
{
    // a box-size cell reads in strips when pieces sit below it and the
    // composed cell is not merely advisory
    bool BoxShownInStrips(int r, int s)
    {
        if (!IsBoxSize(s) || BelowPiecesOf(r, s, true) is null) return false;

        var cell = ComposedSizeCell(rows[r], specs[s], ValueOfCell(r, s) ?? LoadedValueOf(r, s), SheetCellFlags.None);
        // An advisory composed cell does not switch the box column to strips.
        return cell is { } composed && (composed.Flags & SheetCellFlags.Advisory) == 0;
    }

    long? ComposedPiecesOf(int r, int s) =>
        BulkEditPackStock.CountOf(ValueOfCell(r, s) ?? LoadedValueOf(r, s));

    // the count of packs a row's pieces make, or the cell's own value for a
    // box size with nothing below it
    BulkEditValue? ComposedCountValue(int sourceRow, int s)
    {
        var below = BelowPiecesOf(sourceRow, s, true);
        // Without pieces below, a box size shows its own typed value, and any other size has no
        // count.
        if (below is null) return IsBoxSize(s) ? ValueOfCell(sourceRow, s) : null;

        var pieces = ComposedPiecesOf(sourceRow, s);
        // Pieces that do not make a whole count on the ladder give no count rather than a rounded
        // one.
        if (pieces is null || !PackLadder.TryCountOf(pieces.Value, below.Value, out var count)) return null;

        return BulkEditPackStock.ValueOfCount(count);
    }

    // strips carry onto boxes, then boxes onto cartons
    void FollowComposed(List<(int, int)> landed, Dictionary<int, BulkEditCellDelta> cellDeltas, HashSet<int> touched)
    {
        // Strips go first, so the boxes they change are already updated when boxes carry onto
        // cartons.
        FollowOnto(StripQualifier, BoxQualifier, landed, cellDeltas, touched);
        FollowOnto(BoxQualifier, CartonQualifier, landed, cellDeltas, touched);
    }

    // the packs typed for a product's unbatched stock, e.g. "2 cartons, 3 loose"
    public string PackTypedText(Guid product)
    {
        if (!rowIndex.TryGetValue(product, out var r)) return string.Empty;

        // Only the unbatched entry is read, and with no such entry the text is empty.
        var packs = stock[r]?.Find(entry => !entry.Batch.HasValue)?.Packs;
        if (packs is null || PackStateOf(r) is not { } state) return string.Empty;

        var facts = PacksOf(r);
        var parts = new List<string>();
        // The loop is bounded by both the pack facts and the pack state, so a mismatch in length
        // never indexes past either.
        for (var i = 0; i < facts.Count && i < state.Item1.Length; i++)
        {
            // Packs with a zero count are left out of the text.
            if (packs.Counts[i] <= 0) continue;
            parts.Add(localiser.Text(BulkEditGridStringKeys.GridPackCount, new Dictionary<string, string>
            {
                ["count"] = formatter.Count((int)Math.Min(int.MaxValue, packs.Counts[i])),
                ["unit"] = facts[i].UnitName,
            }));
        }

        // Loose stock is shown only when the loaded on-hand quantity supplies its unit.
        if (packs.LooseScaled > 0 && LoadedOnHand(r) is { } onHand)
        {
            parts.Add(localiser.Text(BulkEditGridStringKeys.GridPackLoose, new Dictionary<string, string>
            {
                ["count"] = formatter.QuantityPlain(Quantity.FromScaledUnits(packs.LooseScaled, onHand.Unit)),
            }));
        }

        return string.Join(", ", parts);
    }

    public BulkEditPasteModel PasteDialog => pasteDialog ??= new BulkEditPasteModel(this);

    // a block of codes opens the paste dialog; a big block is planned off the
    // UI thread; anything else lands at once
    public void Paste(string clipboardText)
    {
        ArgumentNullException.ThrowIfNull(clipboardText);

        var block = ReadBlock(clipboardText, out var heading, out var asksCode);
        if (block.Count == 0 || set is null || visible.Length == 0) return;

        var codes = asksCode ? ReadCodes(block) : null;
        if (codes is not null && OffersMatchByCode(block, codes))
        {
            PasteDialog.Open(block, heading, codes);
            return;
        }

        // Size is rows times the widest row. For example, 3 rows with at most 4 cells is 12, even
        // if other rows are shorter.
        if (CellCountOf(block) > PoolThreshold)
        {
            // The task is not awaited, so Paste returns at once and the toast comes later from
            // PasteBlockAsync. A fault in the task goes unobserved here.
            _ = PasteBlockAsync(block);
            return;
        }

        ToastPaste(PasteBlock(block), block);
    }

    public async System.Threading.Tasks.Task PasteAsync(string clipboardText)
    {
        ArgumentNullException.ThrowIfNull(clipboardText);

        var block = ReadBlock(clipboardText, out var heading, out var asksCode);
        if (block.Count == 0 || set is null || visible.Length == 0) return;

        if (asksCode)
        {
            // The code lookup may do one call per code, so it runs off the UI thread.
            // ConfigureAwait(true) resumes on the UI thread, which the grid state needs.
            var codes = await System.Threading.Tasks.Task.Run(() => ReadCodes(block)).ConfigureAwait(true);
            // The sheet can be closed or emptied while the codes resolve, so this check repeats
            // the guard above.
            if (set is null || visible.Length == 0) return;

            if (OffersMatchByCode(block, codes))
            {
                PasteDialog.Open(block, heading, codes);
                return;
            }
        }

        await PasteBlockAsync(block).ConfigureAwait(true);
    }

    public void FillSelection(string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);

        if (set is not null) FillTyped(selection, typed);
    }

    // the block's first-column codes, resolved to products
    internal BulkEditCodeBook ReadCodes(IReadOnlyList<IReadOnlyList<string>> block)
    {
        // Blank first cells drop out. Codes differing only in case are looked up once, and the
        // lookups ignore case as well.
        var codes = block
            .Select(row => row.Count > 0 ? (row[0] ?? string.Empty).Trim() : string.Empty)
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no codes left, no lookup runs at all.
        if (codes.Length == 0) return BulkEditCodeBook.Empty;

        // one round trip for all the codes where the host offers it,
        // otherwise one lookup per code
        var batch = resolveCodes;
        if (batch is not null) return new BulkEditCodeBook(batch(codes));

        var found = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
        {
            var on = resolveCode(code);
            // Codes that resolve to nothing are left out of the book rather than stored as empty.
            if (on is not null) found[code] = on.Value;
        }
        return new BulkEditCodeBook(found);
    }

    // whether the block's first column locates its rows by product code
    static bool OffersMatchByCode(IReadOnlyList<IReadOnlyList<string>> block, BulkEditCodeBook codes)
    {
        var natural = new List<string>();
        // These are the raw first cells, untrimmed and possibly null; BulkEditPaste decides how to
        // read them.
        natural.AddRange(block.Select(row => row.Count > 0 ? row[0] : string.Empty));
        return BulkEditPaste.OffersMatchByCode(natural, codes.Find);
    }

    // the row a product is drawn on
    internal bool TryRowOfProduct(Guid product, out int r) => rowIndex.TryGetValue(product, out r);

    // the columns a header title can name: the name, then the shown editable
    // columns, with the reason column (-2) right after on hand
    internal List<int> MappableSpecs()
    {
        var specs = new List<int>();
        if (nameSpec >= 0 && !this.specs[nameSpec].Derived && this.specs[nameSpec].MayEdit) specs.Add(nameSpec);
        foreach (var s in shown)
        {
            if (!this.specs[s].Derived)
            {
                // The Contains check keeps the name column from being listed twice when it is also
                // shown.
                if (!BulkEditColumns.IsDerived(this.specs[s].Key.Column) && this.specs[s].MayEdit && !specs.Contains(s)) specs.Add(s);
            }
            // on hand and its reason belong together
            if (s == onHandSpec && hasReasonColumn && specs.Contains(s)) specs.Add(-2);
        }
        return specs;
    }

    // a header row names columns: every cell is blank or does name one the
    // sheet has (case-insensitively). Anything else is data
    internal bool IsHeaderRow(IReadOnlyList<string> row)
    {
        var named = false;
        foreach (var cell in row)
        {
            var text = (cell ?? string.Empty).Trim();
            if (text.Length == 0) continue;
            named = true;
            if (!TitleExists(text)) return false;
        }
        // A row of blank cells is not a header, since it names nothing.
        return named;
    }

    internal bool TitleExists(string title)
    {
        // The title header and the stock reason heading count as names even though they are not
        // spec titles.
        if (string.Equals(title, localiser.Text(BulkEditGridStringKeys.GridTitleHeader), StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(title, localiser.Text(BulkEditGridStringKeys.GridColumnStockReason), StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var spec in specs)
        {
            if (string.Equals(ColumnTitle(spec), title, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // the column a header titles, or -1 - the reason column (-2) included
    internal int SpecByTitle(string title)
    {
        // Titles are trimmed before comparing. The reason column is tried before the specs, so it
        // wins a clash of titles.
        if (hasReasonColumn && string.Equals(PasteTitleOf(-2), title.Trim(), StringComparison.OrdinalIgnoreCase)) return -2;
        for (var an = 0; an < specCount; an++)
        {
            if (string.Equals(ColumnTitle(specs[an]), title.Trim(), StringComparison.OrdinalIgnoreCase)) return an;
        }
        return -1;
    }

    // the clipboard's rows, without a header row when the first one names
    // the sheet's columns
    IReadOnlyList<IReadOnlyList<string>> ReadBlock(string text, out IReadOnlyList<string>? heading, out bool asksCodes)
    {
        asksCodes = false;
        heading = null;
        var rows = BulkEditPaste.ParseClipboard(text);
        if (rows.Count == 0) return rows;

        // A lone row is never taken as a header, so pasting a single line of column titles writes
        // them as values.
        var headed = rows.Count > 1 && IsHeaderRow(rows[0]);
        var block = headed ? rows.Skip(1).ToArray() : rows;
        // the headings travel with the block: they decide what a cell means
        heading = headed ? rows[0] : null;

        // codes are only worth resolving when some row carries more than
        // one cell - a code and something to write
        asksCodes = block.Count > 0
            && block.Any(row => row.Count > 1);
        return block;
    }

    static int CellCountOf(IReadOnlyList<IReadOnlyList<string>> block)
    {
        var columns = 0;
        foreach (var row in block) columns = Math.Max(columns, row.Count);
        return block.Count * columns;
    }

    // row by row from the selection's corner; rows past the end of the
    // sheet are counted, not written
    internal (List<BulkEditCellEdit> Edits, int RowsLeft) PlanPasteHere(
        IReadOnlyList<IReadOnlyList<string>> block)
    {
        var blockRows = block.Count;
        var blockColumns = 0;
        foreach (var row in block) blockColumns = Math.Max(blockColumns, row.Count);

        var edits = new List<BulkEditCellEdit>();
        if (blockRows == 0 || blockColumns == 0 || visible.Length == 0) return (edits, 0);

        var sel = selection;
        var r0 = sel.Top;
        var c0 = sel.Left;
        // a selection that is a whole multiple of the block fills by
        // tiling it; otherwise the block lands once, from its corner
        var tile = sel.RowCount * sel.ColumnCount > 1
            && sel.RowCount % blockRows == 0 && sel.ColumnCount % blockColumns == 0
            || blockRows == 1 && blockColumns == 1;
        var outRows = tile ? sel.RowCount : blockRows;
        var outColumns = tile ? sel.ColumnCount : blockColumns;
        var rowsLeft = 0;

        for (var i = 0; i < outRows; i++)
        {
            var sheetRow = r0 + i;
            // This continues rather than breaks, so every planned row past the sheet's end is
            // counted and RowsLeft reports how many were lost.
            if (sheetRow >= visible.Length)
            {
                rowsLeft++;
                continue;
            }

            var r = visible[sheetRow];
            var blockLine = block[i % blockRows];
            for (var j = 0; j < outColumns; j++)
            {
                var column = c0 + j;
                // Columns run left to right, so once one falls past the last slot the rest of the
                // line does too.
                if (column >= slots.Length) break;

                var s = PasteSpecOfColumn(column);
                // The block column comes from j, not from how many columns were written, so
                // skipped columns keep later cells aligned with their headings.
                var bj = j % blockColumns;
                // a column with no spec drops out, the reason column (-2) aside
                if (s < 0 && s != -2) continue;
                // A short line in a ragged block leaves the remaining cells untouched; it does not
                // clear them.
                if (bj >= blockLine.Count) continue;

                edits.Add(ParsePasteEdit(r, s, blockLine[bj]));
            }
        }

        return (edits, rowsLeft);
    }

    internal BulkEditEditOutcome PasteBlock(IReadOnlyList<IReadOnlyList<string>> block)
    {
        if (set is null) return new BulkEditEditOutcome();
        var (edits, rowsLeft) = PlanPasteHere(block);
        return ApplyEdits(edits, new BulkEditEditOutcome { RowsLeft = rowsLeft }, true, true);
    }

    // a big block is planned off the UI thread, then applied as one step
    async System.Threading.Tasks.Task PasteBlockAsync(IReadOnlyList<IReadOnlyList<string>> block)
    {
        // Only the planning runs on the pool. ApplyEdits runs after the await, back on the UI
        // thread, so the edits land as one step.
        var sheetBefore = set;
        var rowsBefore = rows;
        var (edits, rowsLeft) = await System.Threading.Tasks.Task.Run(
            () => PlanPasteHere(block)).ConfigureAwait(true);
        // The sheet can be closed or reloaded while the block is planned, and the planned rows
        // then no longer match it.
        if (set is null || !ReferenceEquals(set, sheetBefore) || !ReferenceEquals(rows, rowsBefore)) return;

        var outcome = ApplyEdits(edits, new BulkEditEditOutcome { RowsLeft = rowsLeft }, true, true);
        ToastPaste(outcome, block);
    }

    // ---------------------------------------------------- paste feedback

    // tells what a paste did
    internal void ToastPaste(BulkEditEditOutcome outcome, IReadOnlyList<IReadOnlyList<string>> block)
    {
        if (notifier is null) return;

        notifier.Info(PasteToastText(outcome, block));
    }

    internal string PasteToastText(
        BulkEditEditOutcome outcome,
        IReadOnlyList<IReadOnlyList<string>> block)
    {
        // When nothing landed, cells without a source give the whole message, and the locked and
        // refused counts are not mentioned.
        if (outcome.Landed == 0)
        {
            // cells with no source say only that
            if (outcome.NoSource > 0)
                return localiser.Text(BulkEditGridStringKeys.FormulaNothing, new Dictionary<string, string>
                {
                    ["count"] = formatter.Count(outcome.NoSource),
                });

            var parts = new List<string> { localiser.Text(BulkEditGridStringKeys.PasteNothing) };
            if (outcome.Locked > 0) parts.Add(localiser.Text(BulkEditGridStringKeys.PasteSkippedLocked, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Locked) }));
            if (outcome.Refused > 0) parts.Add(localiser.Text(BulkEditGridStringKeys.PasteRefused, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Refused) }));
            return string.Join(" · ", parts);
        }

        var cells = formatter.Count(outcome.Landed);
        // The short message that quotes the pasted value appears only for a single-cell block with
        // nothing skipped, refused, lost or unsourced.
        if (block.Count == 1 && block[0].Count == 1 && outcome.Locked == 0
            && outcome.Refused == 0 && outcome.RowsLeft == 0 && outcome.NoSource == 0)
            return localiser.Text(BulkEditGridStringKeys.PasteDoneOne, new Dictionary<string, string>
            {
                ["value"] = block[0][0].Trim(),
                ["cells"] = cells,
            }) + " " + localiser.Text(BulkEditGridStringKeys.PasteChecked);

        var bits = new List<string> { localiser.Text(BulkEditGridStringKeys.PasteDone, new Dictionary<string, string> { ["cells"] = cells }) };
        if (outcome.Locked > 0) bits.Add(localiser.Text(BulkEditGridStringKeys.PasteSkippedLocked, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Locked) }));
        if (outcome.Refused > 0) bits.Add(localiser.Text(BulkEditGridStringKeys.PasteRefused, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Refused) }));
        if (outcome.RowsLeft > 0) bits.Add(localiser.Text(BulkEditGridStringKeys.PasteRowsLeft, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.RowsLeft) }));
        if (outcome.NoSource > 0) bits.Add(localiser.Text(BulkEditGridStringKeys.FormulaNoSource, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.NoSource) }));
        return string.Join(" · ", bits);
    }

    // how a value reads in a cell; on hand reads as a plain quantity
    internal string PreviewText(int r, int s, BulkEditValue value)
    {
        if (s != onHandSpec) return Format(rows[r], specs[s], value, SheetCellFlags.None).Text;

        // An unspecified quantity reads as the empty word rather than zero.
        return value.Quantity is { IsSpecified: true } quantity ? formatter.QuantityPlain(quantity) : wordEmpty;
    }

    internal string LoadedText(int r, int s) =>
        s == -2 ? ReasonTextOf(r) : PreviewText(r, s, LoadedValueOf(r, s));

    internal string NameOf(int r) => rows[r].Name;

    internal bool IsReasonColumn(int column) =>
        column >= 0 && column < slots.Length && slots[column] < 0;

    // the spec a pasted column writes, or -2 for the reason column
    internal int PasteSpecOfColumn(int column) =>
        IsReasonColumn(column) ? -2 : SpecOfColumn(column);

    internal string PasteTitleOf(int s) =>
        s == -2 ? localiser.Text(BulkEditGridStringKeys.GridColumnStockReason) : ColumnTitle(specs[s]);

    internal BulkEditCellEdit ParsePasteEdit(int r, int s, string text) =>
        s == -2 ? new BulkEditCellEdit(r, -2, null, text, null, false) : ParseEdit(r, s, text);

    // the offered reason a text names, when the row has stock movements
    // that the reason does not contradict
    internal MovementReason? ReadReason(string text, int r)
    {
        var typed = (text ?? string.Empty).Trim();
        // Unlike ReasonFitsRow, this reads no reason for a row without stock entries, because a
        // reason needs a movement to describe.
        if (typed.Length == 0 || set is null || stock[r] is not { Count: > 0 }) return null;

        foreach (var reason in set.Lookups.AdjustmentReasons)
        {
            // A reason must both match by title (trimmed, case-insensitively) and fit every
            // movement on the row. The first reason that does both wins.
            if (string.Equals(ReasonTitle(reason).Trim(), typed, StringComparison.OrdinalIgnoreCase) && ReasonFitsRow(r, reason)) return reason;
        }
        return null;
    }

    internal bool ReasonFitsRow(int r, MovementReason reason)
    {
        var entries = stock[r];
        // A row with no entries fits any reason.
        return entries is null || entries.Count == 0
            || entries.TrueForAll(entry => !BulkEditStockReasonRules.Contradicts(reason, entry.Delta));
    }

    internal bool NamesOfferedReason(string text)
    {
        var typed = text.Trim();
        if (typed.Length == 0 || set is null) return false;

        foreach (var reason in set.Lookups.AdjustmentReasons)
        {
            if (string.Equals(ReasonTitle(reason).Trim(), typed, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // a fill down the reason column repeats the source rows' reasons
    bool FillReasonColumn(int column, SheetRange source, SheetRange target, List<BulkEditCellEdit> edits)
    {
        // The column is clamped into the source's span, so a target column outside the source is
        // judged by the nearest source column.
        if (!IsReasonColumn(Math.Clamp(column, source.Left, source.Right))) return false;

        var titles = new List<string>();
        for (var sheetRow = source.Top; sheetRow <= source.Bottom; sheetRow++)
        {
            // Each source row gives its first entry's reason. Rows without stock give nothing, so
            // titles can be shorter than the source.
            if (ResolveRow(sheetRow, out var r) && stock[r] is { Count: > 0 } entries) titles.Add(ReasonTitle(entries[0].Reason));
        }

        // The titles cycle down the target; for example, two titles over five rows give A B A B A.
        // With no titles, nothing is written, yet true still claims the column so no other fill
        // handles it.
        for (var i = 0; titles.Count > 0 && i < target.RowCount; i++)
        {
            if (ResolveRow(target.Top + i, out var r)) edits.Add(new BulkEditCellEdit(r, -2, null, titles[i % titles.Count], null, false));
        }
        return true;
    }

    void ToastFill(BulkEditEditOutcome outcome)
    {
        if (notifier is null) return;

        var parts = new List<string>
        {
            outcome.Landed == 0
                ? localiser.Text(BulkEditGridStringKeys.FillNothing)
                : localiser.Text(BulkEditGridStringKeys.FillDone, new Dictionary<string, string> { ["cells"] = formatter.Count(outcome.Landed) }),
        };
        if (outcome.Locked > 0) parts.Add(localiser.Text(BulkEditGridStringKeys.PasteSkippedLocked, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Locked) }));
        if (outcome.Refused > 0) parts.Add(localiser.Text(BulkEditGridStringKeys.PasteRefused, new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Refused) }));
        notifier.Info(string.Join(" · ", parts));
    }

    // a reason lands only on a row with a stock change, and only one it fits
    void ApplyReasonEdit(BulkEditCellEdit edit, BulkEditEditOutcome outcome, Dictionary<int, List<BulkEditStockEntry>> stockBefore, HashSet<int> touched)
    {
        var r = edit.Row;
        // A reason on a row with no stock change counts as locked, not refused.
        if (!HasStockChange(r))
        {
            outcome.Locked++;
            return;
        }

        // Text that names no offered reason, or one that contradicts the row's movements, is
        // refused.
        if (ReadReason(edit.Raw, r) is not { } reason)
        {
            outcome.Refused++;
            return;
        }

        outcome.Landed++;
        PutReason(r, reason, stockBefore, touched);
    }

    internal string ReasonTextOf(int r) => ReasonCell(r).Text;

    internal string PreviewReason(int r, string text, out bool refused)
    {
        var reason = ReadReason(text, r);
        refused = reason is null;
        return reason is { } read ? ReasonTitle(read) : text;
    }

    // the products with edits waiting to be written
    public IReadOnlyList<Guid> ChangedProducts()
    {
        var changed = new List<Guid>();
        for (var r = 0; r < rows.Length; r++)
        {
            // A row is listed while it has any pending edit count above zero, in row order.
            if (rowPending[r] > 0) changed.Add(rows[r].ProductUid);
        }
        return changed;
    }

    internal string ProductName(Guid product) =>
        rowIndex.TryGetValue(product, out var r) ? rows[r].Name : string.Empty;

    internal string ColumnTitleOf(BulkEditColumnKey key) =>
        specIndex.TryGetValue(key, out var s) ? ColumnTitle(specs[s]) : string.Empty;
}
