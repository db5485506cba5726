namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

/// <summary>
/// Vocabularies the page speaks, and the rules that turn the flat row data into the
/// shape the page shows.
/// </summary>
public sealed partial class BulkEditGridViewModel
{
    /// <summary>
    /// The toolbar, bar and hint words, keyed for the view.
    /// </summary>
    private Dictionary<string, string> BuildWords() => new(StringComparer.Ordinal)
    {
        ["find_placeholder"] = localiser.Text(BulkEditGridStringKeys.GridFindPlaceholder),
        ["find_name"] = localiser.Text(BulkEditGridStringKeys.GridFindName),
        ["filters"] = localiser.Text(BulkEditGridStringKeys.GridFilters),
        ["columns"] = localiser.Text(BulkEditGridStringKeys.GridColumns),
        ["column_set"] = localiser.Text(BulkEditGridStringKeys.GridColumnSet),
        ["change_selected"] = localiser.Text(BulkEditGridStringKeys.GridChangeSelected),
        ["archive_selected"] = localiser.Text(BulkEditGridStringKeys.GridArchiveSelected),
        ["undo"] = localiser.Text(BulkEditGridStringKeys.GridUndo),
        ["redo"] = localiser.Text(BulkEditGridStringKeys.GridRedo),
        ["show"] = localiser.Text(BulkEditGridStringKeys.GridShow),
        ["show_all"] = localiser.Text(BulkEditGridStringKeys.GridShowAll),
        ["show_changed"] = localiser.Text(BulkEditGridStringKeys.GridShowChanged),
        ["show_ticked"] = localiser.Text(BulkEditGridStringKeys.GridShowTicked),
        ["sheet_name"] = localiser.Text(BulkEditGridStringKeys.GridSheetName),
        ["stock_reason_next"] = localiser.Text(BulkEditGridStringKeys.GridStockReasonNext),
        ["stock_reason_name"] = localiser.Text(BulkEditGridStringKeys.GridStockReasonName),
        ["bar_value"] = localiser.Text(BulkEditGridStringKeys.GridBarValue),
        ["hints_name"] = localiser.Text(BulkEditGridStringKeys.GridHints)
    };

    /// <summary>
    /// Rebuilds the stock reason choices from the loaded document's reasons, then the
    /// columns, and repaints the sheet.
    /// </summary>
    private void ResolveLayoutWords()
    {
        // Titles are cached per reason, so the cache is emptied before the choices are rebuilt;
        // otherwise titles resolved under an earlier language or document would be reused.
        reasonTitles.Clear();
        var choices = new List<BulkEditReasonChoice>();
        // Assumes a document is loaded; set is dereferenced without a check here.
        foreach (var reason in set!.Lookups.AdjustmentReasons)
            choices.Add(new BulkEditReasonChoice(reason, ReasonTitle(reason)));
        StockReasonChoices = choices;
        NotifyStockBar();

        // Columns are rebuilt after the reason choices so the stock reason column reads the fresh
        // titles.
        RebuildColumns();
        sheet.RaiseReset();
    }

    internal string ReasonTitle(MovementReason reason)
    {
        // Resolves each reason's title once through the localiser and reuses it until the next
        // rebuild empties the cache.
        if (reasonTitles.TryGetValue(reason, out var title)) return title;
        title = localiser.Text(ResourceKey.For(MovementReasons.ResourceKeyOf(reason)));
        reasonTitles[reason] = title;
        return title;
    }

    /// <summary>
    /// Computes the rows the sheet offers from the family tree, the find text and the
    /// show state.
    /// </summary>
    private void RebuildVisible()
    {
        // Null means no query, and then every row counts as a direct hit.
        var match = FindMatches();
        var rows = new List<int>(this.rows.Length);
        var kinds = new List<SheetRowKind>(this.rows.Length);
        for (var r = 0; r < this.rows.Length; r++)
        {
            // A variant is reached through its container, never as a root.
            if (headOf[r] >= 0) continue;
            var members = optionsOf[r];
            // A direct hit on the container lets all of its members through the search, subject
            // only to the show state.
            var direct = match is null || match[r];
            if (members.Length == 0)
            {
                // A plain row needs both the show state and the search; either one failing hides
                // it.
                if (!(PassesShow(r) && direct)) continue;
                rows.Add(r);
                kinds.Add(SheetRowKind.Plain);
                continue;
            }
            // Under a search a container is shown when it or any member is a hit.
            var passing = new List<int>
            {
            };
            foreach (var member in members)
            {
                if (!PassesShow(member)) continue;
                // A member is kept when the container was a hit or the member itself was; the show
                // state applies to each member on its own terms.
                if (direct || (match is not null && match[member])) passing.Add(member);
            }
            // A container that fails on its own still appears when at least one member passes, so
            // the matching variants keep their parent row above them.
            if (!(PassesShow(r) && direct) && passing.Count == 0) continue;
            var isFolded = folded.Contains(r);
            rows.Add(r);
            kinds.Add(isFolded ? SheetRowKind.FamilyHeadCollapsed : SheetRowKind.FamilyHead);
            // A folded container is listed alone, and its passing members are not added to the
            // layout.
            if (isFolded) continue;
            for (var i = 0; i < passing.Count; i++)
            {
                rows.Add(passing[i]);
                // Only the final passing member is marked as last, so the tree drawing closes on
                // the last shown variant, not the last one in the family.
                kinds.Add(i == passing.Count - 1
                    ? SheetRowKind.FamilyOptionLast
                    : SheetRowKind.FamilyOption);
            }
        }

        visible = rows.ToArray();
        this.kinds = kinds.ToArray();
        // Selection and the active row are indices into the visible layout, so a
        // change of layout bounds both again.
        selection = visible.Length == 0
            ? SheetRange.Single(0, -1)
            : ClampSelection(selection);
        // On an empty layout this clamps to 0, which is not a valid row; readers must check
        // visible.Length first.
        activeRow = Math.Clamp(activeRow, 0, Math.Max(0, visible.Length - 1));
        sheet.RaiseReset();
        Notify(nameof(FooterRows));
        Notify(nameof(AllRowsTicked));
        NotifyCellBar();
    }

    /// <summary>
    /// Keeps a range inside the current layout. The stock reason occupies column -1,
    /// one below the first column, so the column axis is bounded from -1 rather than 0.
    /// </summary>
    private SheetRange ClampSelection(SheetRange range)
    {
        // The ceiling is -1 on an empty layout, but that case is handled before this is called, so
        // Math.Clamp never sees a minimum above its maximum.
        var rowCeiling = visible.Length - 1;
        var columnCeiling = slots.Length - 1;
        return new SheetRange(
            Math.Clamp(range.Row1, 0, rowCeiling),
            Math.Clamp(range.Column1, -1, columnCeiling),
            Math.Clamp(range.Row2, 0, rowCeiling),
            Math.Clamp(range.Column2, -1, columnCeiling));
    }

    private bool PassesShow(int r)
    {
        // The view's own allowance is checked before the show choice, so no show state can bring
        // back a row the view excludes.
        if (viewAllowed is not null && !viewAllowed[r]) return false;
        return show switch
        {
            BulkEditShow.Changed => rowPending[r] > 0,
            BulkEditShow.Ticked => ticked[r],
            BulkEditShow.NoPrice => IsUnpriced(r),
            _ => true
        };
    }

    /// <summary>
    /// One flag per document row for the current query, or <c>null</c> when the query
    /// is empty. The query is lower-cased and split on spaces and tabs into tokens.
    /// </summary>
    private bool[]? FindMatches()
    {
        // An empty query skips building the index entirely.
        if (findText.Length == 0) return null;
        // The index is built lazily on the first search and reused after that; it must be reset to
        // null whenever rows or specs change.
        searchIndex ??= new BulkEditSearchIndex(rows, specs, specIndex);
        var tokens = findText.ToLowerInvariant()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var found = new bool[rows.Length];
        for (var r = 0; r < rows.Length; r++) found[r] = searchIndex.Matches(r, tokens);
        return found;
    }

    /// <summary>
    /// The cell shown at a layout position; a negative slot is the stock reason.
    /// </summary>
    private SheetCell CellAt(int visibleRow, int column)
    {
        var row = visible[visibleRow];
        var slot = slots[column];
        // The slot of -1 is the stock reason strip, which reads from the stock entries and not
        // from the cell store.
        if (slot < 0) return ReasonCell(row);
        return CellOf(row, slot);
    }

    /// <summary>
    /// What the stock-reason strip shows against a row: the reason of its first entry,
    /// marked refused when any entry is refused, or an empty word.
    /// </summary>
    private SheetCell ReasonCell(int r)
    {
        var entries = stock[r];
        if (entries is not null && entries.Count > 0)
        {
            var fa = SheetCellFlags.Changed;
            // A single refused entry marks the whole strip refused, even though only the first
            // reason's title is shown.
            if (entries.Exists(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused))
                fa |= SheetCellFlags.Refused;
            return new SheetCell(ReasonTitle(entries[0].Reason), fa);
        }
        return new SheetCell(wordEmpty, SheetCellFlags.Muted);
    }

    private SheetCell CellOf(int r, int s)
    {
        var row = rows[r];
        var spec = specs[s];
        var column = spec.Key.Column;
        var flags = SheetCellFlags.None;
        // Derived columns are never locked by the row's locks, since they cannot be edited
        // directly.
        if (!spec.Derived && !BulkEditColumns.IsDerived(column) &&
            row.Locks.TryGetValue(spec.Key, out var lockReason) &&
            lockReason != BulkEditLockReason.None)
            flags |= SheetCellFlags.Locked;
        // A row outside the lock shows everything for context and offers nothing to edit.
        if (IsOutsideLock(r)) flags |= SheetCellFlags.Locked;
        // On hand and pack stock come before the edited-cell lookup because they are drawn from
        // the stock entries rather than from cells.
        if (s == onHandSpec) return OnHandCell(r, flags);
        if (column == BulkEditColumn.PackStock) return PackStockCell(r, s, flags);

        // Profit is computed from the item on display, which for a variant is the variant
        // itself, so a child shows its own profit rather than the family's.
        if (column == BulkEditColumn.Profit) return ProfitCell(r, flags);

        // Cells are stored flat, row-major, with specCount columns per row; for example row 2,
        // spec 3 with 10 specs is index 23.
        var cell = cells[r * specCount + s];
        if (cell is not null)
        {
            var to = cell.After;
            // A null After means the typed text could not be parsed, so the raw input is shown
            // flagged both changed and refused.
            if (to is null)
                return new SheetCell(
                    cell.Raw ?? string.Empty,
                    flags | SheetCellFlags.Changed | SheetCellFlags.Refused);
            flags |= SheetCellFlags.Changed;
            // Refused outranks advisory; a cell never carries both flags from its verdict.
            if (cell.Verdict.Kind == BulkEditVerdictKind.Refused) flags |= SheetCellFlags.Refused;
            else if (cell.Verdict.Kind == BulkEditVerdictKind.Advisory)
                flags |= SheetCellFlags.Advisory;
            return Format(row, spec, to, flags);
        }

        // A container shows the shared value of its options and marks a difference
        // rather than choosing one arbitrarily.
        if (optionsOf[r].Length > 0)
            return HeadCell(r, s, flags);

        // Markup shows the computed value when there is one.
        if (column == BulkEditColumn.Markup) return MarkupCell(r, s, flags);

        // A value the row still needs shows as a refused blank.
        var need = NeedOf(r, s);
        // Only loaded values reach this point, so a pending edit always hides the need marker.
        if (need != Need.None)
            return new SheetCell(string.Empty, flags | SheetCellFlags.Refused);
        return Format(row, spec, LoadedValueOf(r, s), flags);
    }

    /// <summary>
    /// What the row is missing, for the blocking value rules.
    /// </summary>
    private Need NeedOf(int r, int s)
    {
        // Containers, rows that report options, and locked cells never carry a need, because the
        // user cannot supply the value in that cell.
        if (s < 0 || optionsOf[r].Length != 0 || rows[r].OptionCount > 0 ||
            IsLocked(r, s))
            return Need.None;
        switch (specs[s].Key.Column)
        {
            case BulkEditColumn.SalePrice:
                return IsUnpriced(r) ? Need.Price : Need.None;
            case BulkEditColumn.PackPrice:
                // A pack price is needed only when the row is unpriced, the column is a pack of
                // this row, and its current value is the empty price.
                if (!IsUnpriced(r) || PackIndexOf(r, s) < 0 ||
                    !BulkEditPackPriceKey.IsEmptyPrice(ValueOfCell(r, s)?.Money))
                    return Need.None;
                return Need.PackPrice;
            case BulkEditColumn.Category:
                return rows[r].Facts.IsIncomplete && ValueOfCell(r, s)?.Reference is null
                    ? Need.Category
                    : Need.None;
            case BulkEditColumn.TaxGroup:
                return TaxGapIsCertain(r, s) ? Need.Tax : Need.None;
        }

        return Need.None;
    }

    /// <summary>
    /// Whether the tax group column is certainly the blocker: the row is incomplete and
    /// has no tax group, and its category is set and unchanged from the loaded one.
    /// </summary>
    private bool TaxGapIsCertain(int r, int taxSpec)
    {
        var facts = rows[r].Facts;
        // Device-tracked and unpriced rows are excluded, since their incompleteness is put down to
        // something other than the tax group.
        if (!facts.IsIncomplete || facts.DeviceTracked || IsUnpriced(r)) return false;
        if (ValueOfCell(r, taxSpec)?.Reference is not null) return false;
        if (!specIndex.TryGetValue(new(BulkEditColumn.Category, null), out var cat)) return false;
        var original = ValueOfCell(r, cat)?.Reference;
        // With no category, the category gap is the more certain blocker, so tax is not blamed.
        if (original is null) return false;
        var loaded = LoadedValueOf(r, cat).Reference;
        // An edited category may change the tax outcome, so tax counts as the blocker only while
        // the category still equals the loaded one.
        return original == loaded;
    }

    /// <summary>
    /// Whether the row's title should say that it still needs a value: a price, category
    /// or tax group it lacks in a column that is hidden or locked, or a blocked row with
    /// nothing pending that would satisfy it.
    /// </summary>
    internal bool TitleNeedsValue(int r)
    {
        if (IsOutsideLock(r) || optionsOf[r].Length != 0 || rows[r].OptionCount > 0) return false;
        var unpriced = IsUnpriced(r);
        // A missing price the user cannot reach, through a hidden or locked column, is reported in
        // the title instead.
        if (unpriced && (ColumnOfSpec(salePriceSpec) < 0 || IsLocked(r, salePriceSpec))) return true;
        if (!rows[r].Facts.IsIncomplete) return false;
        var hasCat = specIndex.TryGetValue(new(BulkEditColumn.Category, null), out var cat);
        var hasTax = specIndex.TryGetValue(new(BulkEditColumn.TaxGroup, null), out var tax);
        var catGap = hasCat && ValueOfCell(r, cat)?.Reference is null;
        var taxGap = hasTax && TaxGapIsCertain(r, tax);
        if ((catGap && (ColumnOfSpec(cat) < 0 || IsLocked(r, cat))) ||
            (taxGap && (ColumnOfSpec(tax) < 0 || IsLocked(r, tax))))
            return true;
        // A gap in a visible, editable column is already marked in its cell, so the title stays
        // quiet.
        if (catGap || taxGap || unpriced) return false;
        // Nothing that would satisfy the rule is pending.
        return !(HasPendingPrice(r) ||
                 (hasCat && cells[r * specCount + cat] is not null) ||
                 (hasTax && cells[r * specCount + tax] is not null));
    }

    /// <summary>The words the title uses for a need.</summary>
    private string NeedText(Need need) => localiser.Text(need switch
    {
        Need.Price => BulkEditGridStringKeys.RuleNeedsPrice,
        Need.PackPrice => BulkEditGridStringKeys.RuleNeedsPackPrice,
        Need.Category => BulkEditGridStringKeys.RuleNeedsCategory,
        _ => BulkEditGridStringKeys.RuleNeedsTax
    });

    private SheetCell Format(
        BulkEditRow row,
        BulkEditColumnSpec spec,
        BulkEditValue value,
        SheetCellFlags flags)
    {
        // Carton and box sizes are composed with their unit when they can be.
        if ((spec.Key.Column == BulkEditColumn.PackSize
                && spec.Key.Qualifier is { } packUid
                && (packUid == CartonQualifier || packUid == BoxQualifier))
            )
            if (ComposedSizeCell(row, spec, value, flags) is { } composed)
                return composed;

        switch (spec.Kind)
        {
            case BulkEditValueKind.Text:
                return new SheetCell(value.Text ?? string.Empty, flags);
            case BulkEditValueKind.Money:
                return value.Money is { } money
                    ? new SheetCell(formatter.AmountPlain(money), flags)
                    : new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
            case BulkEditValueKind.Quantity:
                if (value.Quantity is not { IsSpecified: true } quantity)
                    return new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
                // The unit the figure is in is shown beside the number.
                return new SheetCell(formatter.QuantityPlain(quantity), flags, quantity.Unit.Code);
            case BulkEditValueKind.Percent:
                return value.Percent is { } percent
                    ? new SheetCell(
                        localiser.Text(
                            BulkEditGridStringKeys.GridPercent,
                            new Dictionary<string, string>
                            {
                                ["value"] = formatter.Number(percent, 1)
                            }),
                        flags)
                    : new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
            case BulkEditValueKind.Flag:
                return new SheetCell(
                    string.Empty,
                    value.Flag == true ? flags | SheetCellFlags.TickOn : flags);
            case BulkEditValueKind.Reference:
                // A category can be queued for creation rather than chosen; it shows
                // with the new-category marker.
                if (spec.Key.Column == BulkEditColumn.Category &&
                    BulkEditNewCategories.IsPending(value))
                    return new SheetCell(value.Text!, flags, wordNewCategory);
                // A plain text value in the category column is also read as a new category name,
                // shown through the display form.
                if (spec.Key.Column == BulkEditColumn.Category &&
                    value.Kind == BulkEditValueKind.Text &&
                    !string.IsNullOrWhiteSpace(value.Text))
                    return new SheetCell(
                        BulkEditNewCategories.DisplayOf(value.Text!), flags, wordNewCategory);
                if (value.Reference is { } uid && ReferenceTitle(spec.Key.Column, uid) is {} title)
                    return new SheetCell(title, flags);
                // A reference with no known title shows as empty.
                return new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
            case BulkEditValueKind.Code when string.IsNullOrEmpty(value.Code):
                return new SheetCell(wordEmpty, flags | SheetCellFlags.Muted);
            case BulkEditValueKind.Code:
                return new SheetCell(
                    spec.Key.Column == BulkEditColumn.Kind
                        ? KindWord(value.Code)
                        : value.Code!,
                    flags);
            case BulkEditValueKind.State:
                return new SheetCell(
                    value.State == ProductState.Archived ? wordArchived : wordActive,
                    flags);
            default:
                return new SheetCell(string.Empty, flags);
        }
    }

    /// <summary>The title of a referenced choice, or null when none is known.</summary>
    private string? ReferenceTitle(BulkEditColumn column, Guid uid)
    {
        // A tax group first tries the rate text derived from its uid, and only then the group
        // titles.
        if (column == BulkEditColumn.TaxGroup && TaxRateText(uid) is { } derived) return derived;
        foreach (var choice in ChoicesOf(column))
            if (choice.Uid == uid) return choice.Title;
        return null;
    }

    /// <summary>
    /// Every offered vocabulary in one place, shared by the picker and the cell reader.
    /// </summary>
    internal IReadOnlyList<BulkEditChoice> ChoicesOf(BulkEditColumn column) => set is null
        ? []
        : column switch
        {
            BulkEditColumn.Category => set.Lookups.Categories,
            BulkEditColumn.Brand => set.Lookups.Brands,
            BulkEditColumn.TaxGroup => set.Lookups.TaxGroups,
            BulkEditColumn.PreferredSupplier => set.Lookups.Suppliers,
            BulkEditColumn.Unit => set.Lookups.Units,
            _ => []
        };

    private SheetCell MarkupCell(int r, int s, SheetCellFlags flags)
    {
        var computed = ComputedMarkup(r);
        return computed is null
            ? Format(rows[r], specs[s], LoadedValueOf(r, s), flags)
            : Format(rows[r], specs[s], computed, flags);
    }

    private SheetCell HeadCell(int r, int s, SheetCellFlags flags)
    {
        var row = rows[r];
        var spec = specs[s];
        var members = optionsOf[r];

        // Shared facts show their common value, or the varies word when options differ.
        if (BulkEditColumns.IsFamilyShared(spec.Key.Column))
        {
            // An option's pending value takes precedence over its loaded value, so the container
            // reflects edits as they are made.
            var first = ValueOfCell(members[0], s) ?? LoadedValueOf(members[0], s);
            for (var i = 1; i < members.Length; i++)
            {
                var value = ValueOfCell(members[i], s) ?? LoadedValueOf(members[i], s);
                if (!SameValue(first, value))
                    return new SheetCell(
                        wordVaries,
                        flags | SheetCellFlags.Italic | SheetCellFlags.Muted);
            }

            return Format(row, spec, first, flags);
        }

        // A price is held per option, so the row shows the lowest and highest. An option
        // with no value is left out of the range.
        if (spec.Kind == BulkEditValueKind.Money && !spec.Derived)
        {
            Money? low = default, high = default;
            // Only pending money values on options feed the range; when no option has one, the
            // container shows its own loaded value.
            foreach (var member in members)
                if (ValueOfCell(member, s)?.Money is { } m)
                {
                    low = low is null || m < low.Value ? m : low;
                    high = high is null || m > high.Value ? m : high;
                }

            if (low is null || high is null) return Format(row, spec, LoadedValueOf(r, s), flags);
            // Equal bounds show as one amount rather than a range of a single value, for example
            // 5.00 and 5.00 give 5.00.
            return low.Value == high.Value
                ? Format(row, spec, BulkEditValue.OfMoney(low), flags)
                : new SheetCell(
                    localiser.Text(
                        BulkEditGridStringKeys.GridRange,
                        new Dictionary<string, string>
                        {
                            ["low"] = formatter.AmountPlain(low.Value),
                            ["high"] = formatter.AmountPlain(high.Value)
                        }),
                    flags | SheetCellFlags.Italic | SheetCellFlags.Muted);
        }

        // A quantity shows the common value of the options, or the varies word when
        // they differ.
        if (spec.Kind == BulkEditValueKind.Quantity)
        {
            var first = ValueOfCell(members[0], s) ?? LoadedValueOf(members[0], s);
            for (var i = 1; i < members.Length; i++)
            {
                var value = ValueOfCell(members[i], s) ?? LoadedValueOf(members[i], s);
                if (!SameValue(first, value))
                    return new SheetCell(
                        wordVaries,
                        flags | SheetCellFlags.Italic | SheetCellFlags.Muted);
            }

            return Format(row, spec, first, flags);
        }

        // Markup shows the computed value when there is one.
        if (spec.Key.Column == BulkEditColumn.Markup) return MarkupCell(r, s, flags);
        // Anything not shared, priced or quantified shows the container's own loaded value.
        return Format(row, spec, LoadedValueOf(r, s), flags);
    }
}
