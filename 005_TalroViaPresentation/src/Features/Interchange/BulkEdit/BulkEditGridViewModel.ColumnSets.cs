using Avalonia;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost {
    // Saves the current columns under a new name and makes it the one to
    // open next time. A name matching a shipped set's title is refused.
    internal bool SaveCurrentAsSet(string name) {
        // Null is read as empty, so a null or blank name is refused like an empty one. Names are
        // compared case-insensitively against the localised titles of the shipped sets.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0
            || BulkEditColumnSets.Shipped.Any(id => string.Equals(
                localiser.Text(BulkEditColumnSets.TitleOf(id)), trimmed, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Read just before saving, so fields this method does not set, such as the title width,
        // are carried over from what is stored.
        var before = columnSets.Read();
        // Save replaces one with the same name; the rest are read once to
        // do that, and written back below.
        var sets = before.Sets
            .Where(each => !string.Equals(each.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Columns are stored in their current shown order, so a saved set brings back the order as
        // well as the choice.
        var columns = shown.Select(s => BulkEditColumnSetStore.ColumnId(specs[s].Key));
        sets.Add(new BulkEditSavedColumnSet(trimmed, columns.ToList()));
        currentSet = trimmed;
        // The layout now matches the saved set exactly, so the set in use can be remembered again.
        columnsCustomised = false;

        columnSets.Save(before with {
            LastSet = trimmed,
            RowHeight = rowHeight, FrozenColumns = requestedFrozen, Sets = sets
        });
        // The chooser itself is asked to move: built once, it never
        // learns of the new set on its own.
        BuildColumnSetChoices();
        NotifyLayout();
        return true;
    }

    // Sets that only the user saved. Shipped sets cannot be removed.
    // Deleting the set being used puts back what a fresh open would
    // apply; columns the user changed afterwards are kept.
    internal bool DeleteColumnSet(string name) {
        var choice = ColumnSetChoices.FirstOrDefault(
            each => !each.Shipped && string.Equals(each.Id, name, StringComparison.OrdinalIgnoreCase));
        // Both a shipped set and a name that is not in the chooser return false before anything is
        // deleted from the store.
        if (choice is null || !columnSets.Delete(choice.Id)) {
            return false;
        }

        var viewChanged = false;
        if (string.Equals(currentSet, choice.Id, StringComparison.OrdinalIgnoreCase)) {
            if (columnsCustomised) {
                // The columns were changed by hand, so they are left as they are; only the
                // remembered set falls back, and the view does not change.
                currentSet = "prices_and_stock";
            } else {
                // Taken before the fallback is applied, so a redraw happens only when the shown
                // columns really changed.
                var before = shown.ToArray();
                if (!TryApplySet("prices_and_stock")) {
                    // When the fallback cannot be applied, the columns stay as they were and count
                    // as customised, so the deleted name is never remembered as the last set.
                    currentSet = "prices_and_stock";
                    columnsCustomised = true;
                }
                viewChanged = !before.SequenceEqual(shown);
            }
        }
        if (viewChanged) {
            // The shown columns changed, so the sheet is redrawn.
            sheet.RaiseReset();
        }

        // Saved after the fallback, so LastSet holds the fallback, or the stored value when the
        // columns are customised.
        SavePreferences();
        BuildColumnSetChoices();
        NotifyLayout();
        // The message names the fallback only when the shown columns changed; otherwise it just
        // confirms the deletion.
        notifier?.Info(viewChanged
            ? localiser.Text(BulkEditGridStringKeys.ColumnsSetDeletedFallback, new Dictionary<string, string> {
                ["name"] = choice.Title,
                ["fallback"] = localiser.Text(BulkEditColumnSets.TitleOf("prices_and_stock"))
            })
            : localiser.Text(BulkEditGridStringKeys.ColumnsSetDeleted, new Dictionary<string, string> {
                ["name"] = choice.Title
            }));
        return true;
    }

    // The set in use is remembered only while its columns are unchanged;
    // row height, frozen columns and title width are always kept.
    void SavePreferences() {
        var before = columnSets.Read();
        // Read first so the stored set list and any fields not set here stay as they are.
        columnSets.Save(before with {
            LastSet = columnsCustomised ? before.LastSet : currentSet,
            RowHeight = rowHeight, FrozenColumns = requestedFrozen,
            TitleWidth = titleColumnWidth == 280d ? 0 : titleColumnWidth
        });
    }

    // Every property a control binds, without reloading anything.
    void NotifyLayout() {
        // Raised together, so a control can count on seeing the stock bar, the chooser and the
        // frozen columns change at the same time.
        Notify(nameof(IsStockBarVisible));
        Notify(nameof(ColumnSetChoices));
        Notify(nameof(SelectedColumnSet));
        Notify(nameof(FrozenColumns));
        NotifyCellBar();
        OnLayoutNotified();
    }

    void OnLayoutNotified() {
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    int CategorySpec {
        // -1 when the grid has no category column; callers test for a negative value.
        get => specIndex.TryGetValue(new BulkEditColumnKey(BulkEditColumn.Category, null), out var index)
            ? index : -1;
    }

    // The category cell's choices: the shop's categories, then the
    // new-category offers.
    internal IEnumerable<BulkEditChoiceItem> CategoryChoiceItems() {
        if (set is null) {
            yield break;
        }
        // Refreshed first so the offers reflect the latest cell edits; both lists come from that
        // one refresh.
        EnsureCategoryOffers();
        foreach (var choice in set.Lookups.Categories) {
            yield return new BulkEditChoiceItem(choice.Title, choice.Detail,
                BulkEditValue.OfReference(choice.Uid), null, false, true);
        }
        foreach (var path in categoryOffers) {
            yield return new BulkEditChoiceItem(path, wordNewCategory,
                BulkEditNewCategories.ValueOf(path), null, false, true);
        }
    }

    // The line under the category cell while it is showing what was typed,
    // or null when there is nothing worth saying.
    internal string? CategoryTypedNote(string typed) {
        if (set is null) {
            return null;
        }
        EnsureCategoryOffers();
        // The typed text is checked against the shop's categories and the paths already pending,
        // so it reads as new, refused or existing.
        var text = BulkEditNewCategories.Resolve(typed, shopCategories, pendingCategoryPaths);
        return text.Kind switch {
            BulkEditCategoryTextKind.New => wordNewCategory,
            BulkEditCategoryTextKind.Refused => RuleText(
                text.Reason ?? BulkEditRefusalReason.UnknownReference, null, null),
            _ => null
        };
    }

    // A category cell holding a not-yet-saved path says so, rather than
    // reading as an existing category.
    string? PendingCategoryText(BulkEditColumn column, BulkEditValue value) {
        if (column != BulkEditColumn.Category || !BulkEditNewCategories.IsPending(value)) {
            return null;
        }
        return localiser.Text(
            BulkEditGridStringKeys.ReviewNewCategoryValue,
            new Dictionary<string, string> { ["path"] = value.Text });
    }

    // The new categories the pending changes would create.
    internal BulkEditNewCategoryPlan NewCategoryPlan() {
        // An empty plan with no refusals when nothing is loaded or there is no category column to
        // hold new paths.
        if (set is null || CategorySpec < 0) {
            return new BulkEditNewCategoryPlan(Array.Empty<BulkEditNewCategory>(),
                Array.Empty<BulkEditRefusal>());
        }
        EnsureCategoryOffers();
        return BulkEditNewCategories.Plan(PendingChanges(), shopCategories);
    }

    // The shop's own map and the paths in play, recomputed only when the
    // set, the cells or the category version change.
    void EnsureCategoryOffers() {
        var background = set;
        if (background is null) {
            return;
        }
        // All three must match for the cache to be reused: a new set, a new cells array or a
        // bumped category version rebuilds the offers.
        if (ReferenceEquals(categoryCachedSet, background)
            && ReferenceEquals(categoryCachedCells, cells)
            && categoryCachedVersion == categoryVersion) {
            return;
        }
        // The shop map depends only on the loaded set, so it is rebuilt only when the set itself
        // changes.
        if (!ReferenceEquals(categoryCachedSet, background)) {
            shopCategories = BulkEditNewCategories.ShopFrom(background.Lookups.Categories);
        }
        var pending = new List<string>();
        var spec = CategorySpec;
        if (spec >= 0) {
            // Only rows with pending edits count, and each new path once.
            var seen = new HashSet<Guid>();
            for (var r = 0; r < rows.Length; r++) {
                // A row with no pending edits is skipped even if its cell holds a new path, so
                // paths from undone edits drop out.
                if (rowPending[r] > 0) {
                    var value = cells![r * specCount + spec]?.After;
                    if (value is not null && BulkEditNewCategories.IsPending(value)
                        && seen.Add(value.Reference!.Value)) {
                        pending.Add(value.Text);
                    }
                }
            }
        }

        pendingCategoryPaths = pending;
        // With nothing pending there is nothing to offer, and Offers is not called.
        categoryOffers = pending.Count == 0
            ? Array.Empty<string>()
            : BulkEditNewCategories.Offers(background.Lookups.Categories, pending);
        categoryCachedSet = background;
        categoryCachedCells = cells;
        categoryCachedVersion = categoryVersion;
    }

    // ---- Pack stock: counts per size derived from the stored on-hand
    // total; cells keep integers. ----

    // A row without pack facts has none.
    IReadOnlyList<BulkEditPackFact> PacksOf(int r) => rows[r].Facts.Packs ?? Array.Empty<BulkEditPackFact>();

    int PackIndexOf(int r, int s) {
        var packs = PacksOf(r);
        for (var i = 0; i < packs.Count; i++) {
            // Qualifiers are compared exactly; -1 means this row has no pack of the column's size.
            if (packs[i].Qualifier == specs[s].Key.Qualifier) {
                return i;
            }
        }
        return -1;
    }

    // The pack sizes in root units, with pending factor edits applied.
    long[] RootSizesOf(int r) {
        var now = EffectiveOf(r);
        return BulkEditPackStock.RootSizes(PacksOf(r), rows[r].Facts.UnitFactorToBase,
            pack => BulkEditRules.EffectiveFactor(pack, now));
    }

    // The same, as loaded.
    long[] LoadedRootSizesOf(int r) {
        return BulkEditPackStock.RootSizes(PacksOf(r), rows[r].Facts.UnitFactorToBase, null);
    }

    // Counts per size and leftover: the remembered counts are kept exactly
    // while they still total the current on-hand, otherwise the total is
    // split afresh.
    (long[] Counts, long Loose)? PackStateOf(int r) {
        if (TotalOnHand(r) is not { } total) {
            return null;
        }
        var sizes = RootSizesOf(r);
        var memory = stock[r]?.Find(entry => entry.Batch is null)?.Packs;
        // Example: counts [2, 3] with loose 4 against sizes [100, 10] total 234; if on-hand is
        // still 234 those counts are kept as typed, and if it is now 240 the total is split again.
        if (memory is not null && memory.Counts.Count == sizes.Length
            && BulkEditPackStock.TryTotal(sizes, memory.Counts, memory.LooseScaled, out var totalNow)
            && totalNow == total.ScaledUnits) {
            // Copied, so a caller that edits the counts leaves the stored memory untouched.
            return (memory.Counts.ToArray(), memory.LooseScaled);
        }
        var split = BulkEditPackStock.Split(total.ScaledUnits, sizes);
        return (split.Counts.ToArray(), split.LooseScaled);
    }

    long PackCountOf(int r, int s) {
        var index = PackIndexOf(r, s);
        return index < 0 || PackStateOf(r) is not { } state ? 0 : state.Counts[index];
    }

    // The count of this size in the split of the loaded total.
    long LoadedPackCount(int r, int s) {
        var index = PackIndexOf(r, s);
        return index < 0 || LoadedOnHand(r) is not { } loaded ? 0
            : BulkEditPackStock.Split(loaded.ScaledUnits, LoadedRootSizesOf(r)).Counts[index];
    }

    // A pack-size stock cell: the typed text while an edit is held,
    // otherwise this size's count, marked when it differs from the loaded
    // count or a stock entry was refused.
    SheetCell PackStockCell(int r, int s, SheetCellFlags flags) {
        // A held edit always wins, even a refused one, so the user sees what they typed.
        if (cells![r * specCount + s] is { Raw: { } raw } state) {
            return new SheetCell(raw, flags | SheetCellFlags.Changed
                | (state.IsRefused ? SheetCellFlags.Refused : 0));
        }
        // List rows, sizes this row lacks and rows without a known on-hand total show a muted
        // blank.
        if (optionsOf[r].Length != 0 || PackIndexOf(r, s) < 0 || PackStateOf(r) is not { } layout) {
            return new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
        }
        var count = PackCountOf(r, s);
        var extra = flags;
        var staged = stock[r];
        // Marks apply only once stock is staged; an untouched row is never marked as changed.
        if (staged is { Count: > 0 }) {
            if (count != LoadedPackCount(r, s)) {
                extra |= SheetCellFlags.Changed;
            }
            if (staged.Exists(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused)) {
                extra |= SheetCellFlags.Refused;
            }
        }
        return new SheetCell(formatter.QuantityPlain(BulkEditPackStock.ValueOfCount(count)!.Quantity!.Value), extra);
    }

    // The row's profit; a list row, or one whose profit cannot be known,
    // shows a muted blank.
    SheetCell ProfitCell(int r, SheetCellFlags flags) =>
        optionsOf[r].Length == 0 && BulkEditProfit.Of(EffectiveOf(r)) is { } profit
            ? profit.IsNegative
                ? new SheetCell("−" + formatter.AmountPlain(Money.Zero(profit.Currency) - profit),
                    flags | SheetCellFlags.Strong | SheetCellFlags.ToneNegative)
                : new SheetCell(formatter.AmountPlain(profit), profit.ScaledUnits == 0
                    ? flags | SheetCellFlags.Strong
                    : flags | SheetCellFlags.Strong | SheetCellFlags.TonePositive)
            : new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);

    // A typed pack count: the row's stock total is restated with this
    // size changed and every other size and the loose rest kept.
    void ApplyPackStockEdit(BulkEditCellEdit edit, BulkEditEditOutcome outcome,
        Dictionary<int, List<BulkEditStockEntry>?> stockBefore,
        Dictionary<int, BulkEditCellDelta> cellDeltas, HashSet<int> touched) {
        var r = edit.Row;
        var s = edit.Spec;

        if (IsLocked(r, s)) {
            outcome.Locked++;
            return;
        }
        var index = PackIndexOf(r, s);
        if (edit.Error is { } read) {
            SetPackStockRefusal(r, s, new BulkEditCellState {
                Raw = edit.Raw, Verdict = BulkEditVerdict.Refused(read)
            }, cellDeltas, touched);
            outcome.Refused++;
            return;
        }
        // Refused without a cell state, so nothing is drawn for these cases.
        if (edit.Value is null || index < 0 || LoadedOnHand(r) is not { } loaded || PackStateOf(r) is not { } state) {
            outcome.Refused++;
            return;
        }
        var asked = BulkEditPackStock.CountOf(edit.Value);
        // Null means the value is not a whole count; a negative count is out of range.
        if (asked is not { } count || count < 0) {
            SetPackStockRefusal(r, s, new BulkEditCellState {
                Raw = BulkEditText(edit.Value),
                Verdict = BulkEditVerdict.Refused(asked is null ? BulkEditRefusalReason.NotANumber : BulkEditRefusalReason.Negative)
            }, cellDeltas, touched);
            outcome.Refused++;
            return;
        }

        var sizes = RootSizesOf(r);
        var counts = state.Counts.ToArray();
        // Only this size changes; the other counts and the loose rest are carried as they are.
        counts[index] = count;
        // Fails when the total would overflow; the stock is then left unchanged.
        if (!BulkEditPackStock.TryTotal(sizes, counts, state.Loose, out var total)) {
            SetPackStockRefusal(r, s, new BulkEditCellState {
                Raw = BulkEditText(edit.Value),
                Verdict = BulkEditVerdict.Refused(BulkEditRefusalReason.PackStockTooLarge)
            }, cellDeltas, touched);
            outcome.Refused++;
            return;
        }

        // Clears any earlier refusal on this cell before the new total is staged.
        SetPackStockRefusal(r, s, null, cellDeltas, touched);
        outcome.Landed++;
        PutStockTotal(r, loaded, Quantity.FromScaledUnits(total, loaded.Unit),
            new BulkEditPackMemory(counts, state.Loose), stockBefore, touched);
    }

    string BulkEditText(BulkEditValue value) =>
        value.Quantity is { IsSpecified: true } quantity ? formatter.QuantityPlain(quantity) : "";

    // Stages the row's stock total as one unbatched entry, or none when it
    // equals the loaded total; the first change keeps what the row held
    // before.
    void PutStockTotal(int r, Quantity loaded, Quantity total, BulkEditPackMemory? memory,
        Dictionary<int, List<BulkEditStockEntry>?> stockBefore, HashSet<int> touched) {
        var delta = Quantity.FromScaledUnits(total.ScaledUnits - loaded.ScaledUnits, loaded.Unit);
        var entries = stock[r];
        var entry = entries?.Find(candidate => candidate.Batch is null);
        // Nothing is staged when there is no entry and no change, or when the entry already holds
        // this delta and memory, so repeating an edit is a no-op.
        if (entry is null && delta.IsZero || entry is not null && entry.Delta == delta && SameMemory(entry.Packs, memory)) {
            return;
        }
        // Only the first change records the prior state, so an undo returns to what the row held
        // before this batch.
        if (!stockBefore.ContainsKey(r)) {
            stockBefore[r] = entries is null ? null : Clone(entries);
        }
        // A delta of zero clears the row's stock rather than staging an empty entry.
        SetStock(r, delta.IsZero ? null : new List<BulkEditStockEntry> {
            new(null, loaded, delta, ReasonOf(entry, delta), memory, entry?.ReasonPicked ?? false)
        });
        touched.Add(r);
    }

    static bool SameMemory(BulkEditPackMemory? left, BulkEditPackMemory? right) =>
        left is null && right is null
        || left is not null && right is not null && left.LooseScaled == right.LooseScaled
            && left.Counts.SequenceEqual(right.Counts);

    // After pack sizes change, a row's remembered counts are re-totalled
    // against the new sizes; when they no longer fit, the memory is
    // dropped and the current total kept.
    void FollowPackStock(HashSet<int> sizeRows, Dictionary<int, List<BulkEditStockEntry>?> stockBefore,
        HashSet<int> touched) {
        foreach (var r in sizeRows) {
            if (stock[r]?.Find(candidate => candidate.Batch is null) is not { Packs: { } memory } entry) {
                continue;
            }
            // The counts are kept and the on-hand total moves to match the new sizes.
            if (LoadedOnHand(r) is { } loaded
                && BulkEditPackStock.TryTotal(RootSizesOf(r), memory.Counts, memory.LooseScaled, out var total)) {
                PutStockTotal(r, loaded, Quantity.FromScaledUnits(total, loaded.Unit), memory, stockBefore, touched);
            } else if (LoadedOnHand(r) is { } again) {
                // The memory no longer fits the new sizes, so it is dropped and the current total
                // is restated without it.
                PutStockTotal(r, again, TotalOnHand(r) ?? again, null, stockBefore, touched);
            }
        }
    }

    // The carton and box pack-size columns.
    bool IsCartonSize(int s) => s >= 0
        && specs[s].Key.Column == BulkEditColumn.PackSize
        && specs[s].Key.Qualifier == CartonQualifier;
    bool IsBoxSize(int s) => s >= 0
        && specs[s].Key.Column == BulkEditColumn.PackSize
        && specs[s].Key.Qualifier == BoxQualifier;
    bool IsComposedSize(int s) => IsCartonSize(s) || IsBoxSize(s);

    // How many of the next size down one composed unit holds: boxes for a
    // carton, strips for a box, as loaded or with pending edits applied.
    long? BelowPiecesOf(int r, int s, bool pending)
    {
        var box = IsCartonSize(s);
        if (!box && !IsBoxSize(s)) {
            return null;
        }
        foreach (var pack in PacksOf(r)) {
            if (box ? TalroVia.Domain.Catalog.PackLadder.IsBox(pack.UnitCode)
                : TalroVia.Domain.Catalog.PackLadder.IsStrip(pack.UnitCode)) {
                // The carton reads its box pack and the box reads its strip pack; null when the
                // row has no such pack.
                return pending ? BulkEditRules.EffectiveFactor(pack, EffectiveOf(r)) : pack.Factor;
            }
        }
        return null;
    }

    string? ComposedSuffix(int s) => IsBoxSize(s) ? localiser.Text(BulkEditGridStringKeys.GridSuffixStrips) : null;

    // A carton or box size is shown as a count of the next size down when
    // the pieces divide evenly; otherwise the pieces are shown with the unit
    // beside them and marked advisory. A value that differs from the loaded
    // one is first measured with the pending factors.
    SheetCell? ComposedSizeCell(BulkEditRow row, BulkEditColumnSpec spec, BulkEditValue value, SheetCellFlags flags) {
        if (BulkEditPackStock.CountOf(value) is not { } pieces
            || !rowIndex.TryGetValue(row.ProductUid, out var r) || !specIndex.TryGetValue(spec.Key, out var s)
            || BelowPiecesOf(r, s, pending: false) is not { } below
                && BelowPiecesOf(r, s, pending: true) is not { } staged) {
            return null;
        }
        var same = SameValue(value, LoadedValueOf(r, s));
        // The pending factors are tried first only when the value differs from the loaded one.
        // Example: 240 pieces with 12 per box shows 20; with 7 per box it does not divide and
        // shows 240 pieces, marked advisory.
        foreach (var fold in new[] { !same, same }) {
            if (BelowPiecesOf(r, s, fold) is { } folded
                && TalroVia.Domain.Catalog.PackLadder.TryCountOf(pieces, folded, out var count)) {
                return new SheetCell(
                    formatter.QuantityPlain(BulkEditPackStock.ValueOfCount(count)!.Quantity!.Value), flags, ComposedSuffix(s));
            }
        }
        return new SheetCell(formatter.QuantityPlain(value.Quantity!.Value),
            flags | SheetCellFlags.Advisory, row.Facts.UnitCode);
    }

    // Whether a composed size cell is showing raw pieces rather than a
    // count of the next size down. A cell being edited is asked about what
    // its text says, not what the grid has kept.
    bool ComposedShownInPieces(int r, int s)
    {
        // A cell's current value is used when there is one, so the answer follows the text being
        // edited.
        var value = ValueOfCell(r, s) ?? LoadedValueOf(r, s);
        return ComposedSizeCell(rows[r], specs[s], value, SheetCellFlags.None) is { Flags: var flags }
            && (flags & SheetCellFlags.Advisory) != 0;
    }
}
