using System.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using FluentIcons.Common;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    // ── commit --------------------------------------------------------------

    /// <summary>
    /// STOCK ADJUSTMENTS. A typed on-hand amount moves the product from its
    /// loaded level; a locked cell, an unreadable amount, a lot-tracked product
    /// or a product with no loaded level is refused.
    /// </summary>
    private void ApplyStockEdit(BulkEditCellEdit edit, BulkEditEditOutcome outcome,
        Dictionary<int, List<BulkEditStockEntry>?> stockBefore, HashSet<int> touched)
    {
        int r = edit.Row;
        if (IsLocked(r, onHandSpec)) { outcome.Locked++; return; }
        if (edit.Error is not null) { outcome.Refused++; return; }
        Quantity? delta = edit.Value?.Quantity;
        if (delta is null) { outcome.Refused++; return; }
        if (rows[r].Facts.LotTracked)
        {
            // A lot-tracked product cannot be moved by an amount at all.
            outcome.Refused++;
            return;
        }
        Quantity? loaded = LoadedOnHand(r);
        if (loaded is null) { outcome.Refused++; return; }
        outcome.Landed++;
        PutStockTotal(r, loaded.Value, delta.Value, null, stockBefore, touched);
    }

    private void FinishStep(BulkEditUndoStep step, IEnumerable<int> touched)
    {
        HashSet<int> target = new();
        foreach (int r in touched) target.Add(r);
        // An SKU and a stock level can be typed in the same paste — re-read the
        // clash set once the whole step has landed (plan-v11 F7).
        RecomputeSkuClashes(target);
        foreach (int r in target)
            Rejudge(r);
        undo.Add(step);
        TrimUndo();
        // A fresh action after undoing discards what the undo had put aside.
        redo.Clear();
        AfterAction();
    }

    /// <summary>
    /// The cells, stock rows and loaded values the undo history holds.
    /// </summary>
    public int UndoCellsHeld => undo.Sum(step => step.Cells.Count + step.Stock.Count + step.Loaded.Count);

    private void TrimUndo()
    {
        while (undo.Count > 200) undo.RemoveAt(0);
        int held = UndoCellsHeld;
        // At least one step is always kept, even when it alone holds more than UndoCellBudget.
        while (undo.Count > 1 && held > UndoCellBudget)
        {
            BulkEditUndoStep oldest = undo[0];
            // The running total is lowered by hand so the whole history is not summed again on
            // every removal.
            held -= oldest.Cells.Count + oldest.Stock.Count + oldest.Loaded.Count;
            undo.RemoveAt(0);
        }
    }

    private HashSet<int> ApplyStep(BulkEditUndoStep step, bool undoing)
    {
        HashSet<int> touched = new();
        // Loaded values are put back first, so the cell and stock steps after them judge against
        // the right loaded data.
        foreach (BulkEditLoadedDelta d in step.Loaded)
        {
            BulkEditRow row = rows[d.Row];
            Dictionary<BulkEditColumnKey, BulkEditValue> values = new(row.Values);
            BulkEditValue? back = undoing ? d.Before : d.After;
            if (back is null) values.Remove(d.Key);
            else values[d.Key] = back;
            rows[d.Row] = row with { Values = values };
            if (specIndex.TryGetValue(d.Key, out int s)) RefreshEffective(d.Row, s);
            touched.Add(d.Row);
        }
        foreach (BulkEditCellDelta d in step.Cells)
        {
            SetCell(d.Row, d.Spec, undoing ? d.Before : d.After);
            touched.Add(d.Row);
        }
        foreach (BulkEditStockDelta d in step.Stock)
        {
            List<BulkEditStockEntry>? back = undoing ? d.Before : d.After;
            // Entries are cloned so later edits to the sheet's lists cannot change what the undo
            // step holds.
            SetStock(d.Row, back is not null ? Clone(back) : null);
            touched.Add(d.Row);
        }
        return touched;
    }

    private void AfterHistoryMove(HashSet<int> touched)
    {
        RecomputeSkuClashes(touched);
        foreach (int r in touched) Rejudge(r);
        // With a filter on, a changed verdict can move a row in or out of view.
        if (show != BulkEditShow.All) RebuildVisible();
        AfterAction();
    }

    private void AfterAction()
    {
        // The reason column appears with the first stock adjustment and leaves
        // with the last, so the columns are rebuilt and the view must rebuild
        // its layout (Reset).
        if ((stockRowCount > 0) != hasReasonColumn && onHandSpec >= 0)
        {
            RebuildColumns();
            sheet.RaiseReset();
            NotifyLayout();
        }
        sheet.RaiseInvalidated();
        NotifyEverything();
        RaiseChanged();
        // Every action saves the draft; with nothing pending SaveDraft clears it instead.
        SaveDraft();
    }

    // ── applying + bookkeeping ----------------------------------------------

    private void SetCell(int r, int s, BulkEditCellState? next)
    {
        int i = r * specCount + s;
        BulkEditCellState? old = cells[i];
        // The same state object means no change, and skipping it keeps the refusal and pending
        // counts from being applied twice.
        if (ReferenceEquals(old, next)) return;
        cells[i] = next;
        if (specs[s].Key.Column == BulkEditColumn.Category) categoryVersion++;
        // The old state's refusal is taken off before the new one's is added, so replacing a
        // refused cell with a refused cell leaves the count as it was.
        if (old is not null && old.IsRefused) refusalCount--;
        if (next is not null && next.IsRefused) refusalCount++;
        // The SKU index walks only the rows that word one (plan-v11 F7).
        if (s == skuSpec)
        {
            if (next?.After is null) skuRows.Remove(r);
            else skuRows.Add(r);
        }

        // The effective view, maintained by hand; Cleared falls back to the
        // loaded value, which stays in rows untouched.
        BulkEditValue? after = next?.After;
        if (after is not null)
        {
            Effective(r)[specs[s].Key] = after;
        }
        else if (effective[r] is { } map)
        {
            if (rows[r].Values.TryGetValue(specs[s].Key, out BulkEditValue? loaded)) map[specs[s].Key] = loaded;
            else map.Remove(specs[s].Key);
        }

        // Only a cell turning pending or ceasing to be pending moves the count; replacing one
        // pending state with another leaves it alone.
        if (old is null && next is not null) AdjustPending(r, +1);
        else if (old is not null && next is null) AdjustPending(r, -1);
    }

    private void SetStock(int r, List<BulkEditStockEntry>? next)
    {
        List<BulkEditStockEntry>? old = stock[r];
        refusalCount -= RefusedCount(old);
        stock[r] = next is { Count: > 0 } ? next : null;
        // Pending counts one per stock entry, so a row with three entries adds three to the change
        // count, not one.
        int before = old?.Count ?? 0, after = stock[r]?.Count ?? 0;
        // stockRowCount counts rows with any entry; AfterAction compares it with zero to add or
        // drop the reason column.
        if (before == 0 && after > 0) stockRowCount++;
        else if (before > 0 && after == 0) stockRowCount--;
        // The entries are judged before their refusals are counted again; the
        // On-hand cell then shows the loaded total plus what the entries remove
        // or add, or falls back to the loaded value.
        JudgeStock(r);
        refusalCount += RefusedCount(stock[r]);
        if (onHandSpec >= 0)
        {
            BulkEditColumnKey key = specs[onHandSpec].Key;
            if (stock[r] is not null && TotalOnHand(r) is { } total) Effective(r)[key] = BulkEditValue.OfQuantity(total);
            else if (effective[r] is { } map)
            {
                if (rows[r].Values.TryGetValue(key, out BulkEditValue? loaded)) map[key] = loaded;
                else map.Remove(key);
            }
        }
        if (after != before) AdjustPending(r, after - before);
    }

    private void AdjustPending(int r, int delta)
    {
        int was = rowPending[r];
        rowPending[r] += delta;
        changeCount += delta;
        if (was == 0 && rowPending[r] > 0) productCount++;
        else if (was > 0 && rowPending[r] == 0) { productCount--; effective[r] = null; }
    }

    private void RefreshEffective(int r, int s)
    {
        Dictionary<BulkEditColumnKey, BulkEditValue>? map = effective[r];
        // A cell with a typed value keeps that value in the effective map; only cleared or
        // untouched cells follow the loaded value.
        if (map is null || cells[r * specCount + s] is { After: not null }) return;
        BulkEditColumnKey key = specs[s].Key;
        if (rows[r].Values.TryGetValue(key, out BulkEditValue? loaded)) map[key] = loaded;
        else map.Remove(key);
    }

    /// <summary>
    /// Re-judges every pending cell and stock entry of a row, keeping the
    /// refusal count in step.
    /// </summary>
    private void Rejudge(int r)
    {
        // Rows with nothing pending have no cells or entries to judge.
        if (rowPending[r] == 0) return;
        for (int s = 0; s < specCount; s++)
        {
            BulkEditCellState? cell = cells[r * specCount + s];
            if (cell?.After is not { } after) continue;
            bool was = cell.IsRefused;
            cell.Verdict = Judge(r, s, after);
            refusalCount += (cell.IsRefused ? 1 : 0) - (was ? 1 : 0);
        }
        // The stock entries' refusals are counted again around their judging.
        refusalCount -= RefusedCount(stock[r]);
        JudgeStock(r);
        refusalCount += RefusedCount(stock[r]);
    }

    private BulkEditVerdict Judge(int r, int s, BulkEditValue value)
    {
        BulkEditColumnKey key = specs[s].Key;
        // The SKU-clash rule needs the sheet's own new-SKU set, which only
        // exists here; the remaining rules live in BulkEditRules.Check.
        if (key.Column == BulkEditColumn.Sku && skuClashes.Contains(rows[r].ProductUid))
            return BulkEditVerdict.Refused(BulkEditRefusalReason.SkuTaken);
        BulkEditVerdict verdict = BulkEditRules.Check(
            rows[r], EffectiveOf(r), key, value, set!.Lookups);
        if (key.Column == BulkEditColumn.Status && verdict.Kind != BulkEditVerdictKind.Refused)
        {
            // The variant rule needs to know whether the parent is being
            // archived in this same pass.
            BulkEditVerdict siblings = BulkEditRules.CheckVariantArchive(
                rows[r].ParentUid, value, ParentIsBeingArchived(r));
            if (siblings.Kind == BulkEditVerdictKind.Refused) return siblings;
        }
        // The KIND FENCE — provisional only: a row already refused for another
        // reason keeps that verdict.
        if (key.Column is BulkEditColumn.Kind && verdict.Kind != BulkEditVerdictKind.Refused)
        {
            BulkEditVerdict kind = BulkEditKindRules.Check(
                rows[r].Facts.Type,
                value,
                stock[r] is { Count: > 0 },
                HasPendingLevel(r));
            if (kind.Kind == BulkEditVerdictKind.Refused) return kind;
        }
        // SKU DEPARTURES: a SKU in use is not refused when its owner is giving
        // it up in this pass.
        if (key.Column == BulkEditColumn.Sku && verdict.Kind == BulkEditVerdictKind.Refused
            && verdict.Reason == BulkEditRefusalReason.SkuTaken && SkuIsBeingVacated(value.Text))
            return BulkEditVerdict.Ok;
        return verdict;
    }

    private bool HasPendingLevel(int r)
    {
        for (int s = 0; s < specCount; s++)
        {
            if (!BulkEditKindRules.IsLevelColumn(specs[s].Key.Column)) continue;
            if (cells[r * specCount + s]?.After is { } value && BulkEditKindRules.SetsLevel(value))
                return true;
        }
        return false;
    }

    private bool SkuIsBeingVacated(string? sku)
    {
        string wanted = (sku ?? "").Trim();
        if (wanted.Length == 0 || vacatedSkus.Count == 0) return false;
        foreach (var (existing, owner) in set!.Lookups.SkuOwners)
            if (string.Equals(existing.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                return vacatedSkus.Contains(owner);
        return false;
    }

    /// <summary>
    /// Stock entries are judged against the level they leave the product at.
    /// A refused level refuses every entry; otherwise an entry whose reason is
    /// refused keeps that verdict and an accepted one carries the level's.
    /// </summary>
    private void JudgeStock(int r)
    {
        List<BulkEditStockEntry>? entries = stock[r];
        if (entries is null || onHandSpec < 0) return;
        // With no loaded level the entries are judged on their reasons alone against an Ok level.
        BulkEditVerdict level = TotalOnHand(r) is { } total
            ? BulkEditRules.Check(rows[r], EffectiveOf(r), specs[onHandSpec].Key, BulkEditValue.OfQuantity(total), set!.Lookups)
            : BulkEditVerdict.Ok;
        foreach (BulkEditStockEntry entry in entries)
        {
            BulkEditVerdict reason = level.Kind == BulkEditVerdictKind.Refused
                ? level
                : BulkEditStockReasonRules.Check(entry.Reason, entry.Delta);
            // An accepted reason takes the level's verdict, so a level warning reaches each entry.
            entry.Verdict = reason.Kind == BulkEditVerdictKind.Ok ? level : reason;
        }
    }

    /// <summary>The entry that stands between a product and a commit — a
    /// refused one if there is one, otherwise the first (plan-v11 F9).</summary>
    private static BulkEditStockEntry RefusedOrFirst(List<BulkEditStockEntry> entries)
    {
        // The list is never empty here, as SetStock stores an empty list as null.
        return entries.Find(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused) ?? entries[0];
    }

    private static int RefusedCount(List<BulkEditStockEntry>? entries)
    {
        int count = 0;
        if (entries is not null)
            foreach (BulkEditStockEntry entry in entries)
                if (entry.Verdict.Kind == BulkEditVerdictKind.Refused) count++;
        return count;
    }

    /// <summary>
    /// Recomputes which rows are in a provisional SKU clash, so only rows whose
    /// clash fact CHANGED are rejudged. Only the column that words a SKU is
    /// scanned.
    /// </summary>
    private void RecomputeSkuClashes(HashSet<int> rowsToJudge)
    {
        // With no SKU typed and no clashes or vacated SKUs left from before, there is nothing to
        // recompute.
        if (skuSpec < 0 || (skuRows.Count == 0 && skuClashes.Count == 0 && vacatedSkus.Count == 0)) return;
        // Only rows that word a SKU this pass, with pending SKUs as the "new
        // value" (plan-v11 F7).
        var values = new List<(Guid Product, string? NewSku)>(skuRows.Count);
        foreach (int r in skuRows)
            values.Add((rows[r].ProductUid, cells[r * specCount + skuSpec]?.After?.Text ?? ""));
        HashSet<Guid> clashed = new();
        foreach (Guid product in BulkEditRules.SkuClashesInSet(values).Select(clash => clash.ProductUid))
            clashed.Add(product);
        // Both directions: the last clash member may stop being one, and a row
        // may become one.
        foreach (Guid product in clashed.Except(skuClashes).Concat(skuClashes.Except(clashed)))
            if (rowIndex.TryGetValue(product, out int found)) rowsToJudge.Add(found);
        skuClashes = clashed;

        // Which old SKUs are being left this pass. Only rows that word a SKU
        // can leave one.
        HashSet<Guid> vacated = new();
        foreach (int r in skuRows)
        {
            string current = rows[r].Values.TryGetValue(specs[skuSpec].Key, out BulkEditValue? loaded)
                ? (loaded.Text ?? "").Trim() : "";
            string target = (cells[r * specCount + skuSpec]?.After?.Text ?? "").Trim();
            // Setting the same SKU in another case is not counted as leaving it.
            if (current.Length > 0 && !string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
                vacated.Add(rows[r].ProductUid);
        }
        // A change in the vacated set can flip any SKU row's verdict, so all of them are rejudged.
        if (!vacated.SetEquals(vacatedSkus))
        {
            vacatedSkus = vacated;
            foreach (int r in skuRows) rowsToJudge.Add(r);
        }
    }

    private static List<BulkEditStockEntry> Clone(List<BulkEditStockEntry> entries)
    {
        return entries.Select(entry => entry with { }).ToList();
    }

    /// <summary>The loaded on-hand level of a row. Null when no level was
    /// loaded, which leaves nothing to take a movement away from.</summary>
    private Quantity? LoadedOnHand(int r)
    {
        return onHandSpec >= 0
            && rows[r].Values.TryGetValue(specs[onHandSpec].Key, out BulkEditValue? loaded)
            && loaded.Quantity is { IsSpecified: true } quantity
            ? quantity
            : null;
    }

    /// <summary>What the level will be once the pending adjustments are
    /// counted: the loaded level plus every movement (plan-v11 F9). Null when
    /// the loaded level itself is not on hand.</summary>
    private Quantity? TotalOnHand(int r)
    {
        if (LoadedOnHand(r) is not { } loaded) return null;
        long units = loaded.ScaledUnits;
        if (stock[r] is { } entries)
            foreach (BulkEditStockEntry entry in entries) units += entry.Delta.ScaledUnits;
        return Quantity.FromScaledUnits(units, loaded.Unit);
    }

    // ── draft ----------------------------------------------------------------

    private void SaveDraft()
    {
        if (set is null) return;
        BulkEditDraft? draft = BuildDraft();
        if (draft is not null) drafts.Save(draft);
        else drafts.Clear();
    }

    /// <summary>
    /// The pending cells and stock entries as a draft, or null when nothing
    /// is pending.
    /// </summary>
    public BulkEditDraft? BuildDraft()
    {
        // Nothing pending gives no draft, and SaveDraft then clears the saved one.
        if (set is null || changeCount == 0) return null;
        List<BulkEditDraftChange> changes = new();
        List<BulkEditDraftStock> stockLines = new();
        for (int r = 0; r < rows.Length; r++)
        {
            if (rowPending[r] == 0) continue;
            for (int s = 0; s < specCount; s++)
            {
                BulkEditCellState? cell = cells[r * specCount + s];
                if (cell?.After is not { } after) continue;
                BulkEditColumnKey key = specs[s].Key;
                changes.Add(new BulkEditDraftChange(rows[r].ProductUid, (int)key.Column, key.Qualifier,
                    BulkEditDraftValue.From(after), cell.Filled));
            }
            if (stock[r] is { } entries)
                foreach (BulkEditStockEntry entry in entries)
                    stockLines.Add(new BulkEditDraftStock(rows[r].ProductUid, entry.Batch,
                        entry.Loaded.ScaledUnits, entry.Delta.ScaledUnits,
                        entry.Loaded.Unit.Code, entry.Loaded.Unit.DecimalPlaces, (int)entry.Reason));
        }
        return new BulkEditDraft(clock.GetUtcNow(), set.LocationUid, sourceSummary, productUids,
            changes, stockLines, null, LockKey, LockTitle);
    }

    /// <summary>
    /// Lays a saved draft back onto the sheet and returns how many changes
    /// landed. Cells and products the set no longer holds are skipped, and the
    /// restored cells and stock are undone together.
    /// </summary>
    public int RestoreDraft(BulkEditDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (set is null) return 0;
        List<BulkEditCellEdit> edits = new();
        foreach (BulkEditDraftChange change in draft.Changes)
        {
            BulkEditColumnKey key = new((BulkEditColumn)change.Column, change.Qualifier);
            if (rowIndex.TryGetValue(change.Product, out int r) && specIndex.TryGetValue(key, out int s))
                edits.Add(new BulkEditCellEdit(r, s, change.After.ToValue(), null, null, change.Filled));
        }
        int stepsBefore = undo.Count;
        // The cells are applied first so the stock entries meet the restored values when they are
        // judged.
        int restored = ApplyEdits(edits, new BulkEditEditOutcome(), false, false).Landed;

        Dictionary<int, List<BulkEditStockEntry>> restoredStock = new();
        foreach (BulkEditDraftStock line in draft.Stock)
        {
            // Stock lines for products missing from the set, or with no loaded level, are skipped
            // as in ApplyStockEdit.
            if (!rowIndex.TryGetValue(line.Product, out int r) || LoadedOnHand(r) is null) continue;
            Unit unit = Unit.CreateBase(line.Unit, line.UnitDecimals);
            if (!restoredStock.TryGetValue(r, out List<BulkEditStockEntry>? entries))
            {
                entries = new List<BulkEditStockEntry>();
                restoredStock[r] = entries;
            }
            Quantity delta = Quantity.FromScaledUnits(line.DeltaScaled, unit);
            MovementReason reason = (MovementReason)line.Reason;
            entries.Add(new BulkEditStockEntry(line.Batch, Quantity.FromScaledUnits(line.LoadedScaled, unit),
                delta, reason, null, reason != ReasonForNewChange(delta)));
            restored++;
        }
        if (restoredStock.Count > 0)
        {
            BulkEditUndoStep step = new();
            foreach (var (r, entries) in restoredStock)
            {
                step.Stock.Add(new BulkEditStockDelta(r, stock[r] is { } before ? Clone(before) : null, null));
                SetStock(r, entries);
                step.Stock[^1] = step.Stock[^1] with { After = Clone(entries) };
            }
            FinishStep(step, restoredStock.Keys);
        }
        // The cells and the stock landed as two steps; undo takes them back as one.
        if (undo.Count - stepsBefore == 2)
        {
            BulkEditUndoStep last = undo[^1];
            BulkEditUndoStep first = undo[^2];
            undo.RemoveRange(undo.Count - 2, 2);
            // The cell step is kept and takes on the stock step's deltas, so one undo takes back
            // the whole restore.
            first.Stock.AddRange(last.Stock);
            first.Cells.AddRange(last.Cells);
            first.Loaded.AddRange(last.Loaded);
            undo.Add(first);
        }
        return restored;
    }

    private void FillTyped(SheetRange range, string text)
    {
        if (set is null || visible.Length == 0) return;
        // Text that names a reason may also land in the reason column.
        bool withNames = NamesOfferedReason(text);
        var cells = new List<(int Row, int Spec)>();
        for (int r = range.Top; r <= range.Bottom; r++)
        {
            // Range rows are positions in the visible list and are mapped to sheet rows; ones that
            // do not resolve are skipped.
            if (!ResolveRow(r, out int row)) continue;
            for (int c = range.Left; c <= range.Right; c++)
            {
                int s = SpecOfColumn(c);
                if (s >= 0) cells.Add((row, s));
                else if (withNames && IsReasonColumn(c)) cells.Add((row, -2));
            }
        }
        var outcome = new BulkEditEditOutcome();
        BulkEditGridViewModel.FormulaPlan planned = PlanTyped(cells, text, outcome, false);
        // A problem in the typed text stops the whole fill, so nothing lands partly.
        if (planned.Problem is not null) { SayProblem(planned.Problem); return; }
        ToastPaste(ApplyEdits(planned.Edits, outcome, true, true), [[text]]);
    }

    /// <summary>The spec a formula's column name refers to, or -1 when no
    /// referable column goes by that name.</summary>
    private int ReferenceSpec(string name)
    {
        // Names are compared by their formula key, so spellings that give the same key match.
        string wanted = BulkEditFormula.Key(name);
        for (int s = 0; s < specCount; s++)
            if (BulkEditColumns.CanBeReferenced(specs[s].Key.Column))
                foreach (string reference in ReferenceNames(specs[s]))
                    if (BulkEditFormula.Key(reference) == wanted) return s;
        return -1;
    }
}
