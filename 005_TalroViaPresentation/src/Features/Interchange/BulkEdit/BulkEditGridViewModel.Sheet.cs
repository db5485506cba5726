using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

// The sheet's coordinates (visible rows, slots, specs), its titles, the cell bar and footer,
// the stock bar, and the typed-value paths: parsing, formulas, families and pack follow-ups.
public sealed partial class BulkEditGridViewModel
{
    // ---- coordinates ----------------------------------------------------

    /// <summary>The document row a visible row shows; false past the layout.</summary>
    internal bool ResolveRow(int visibleRow, out int r)
    {
        if (visibleRow >= 0 && visibleRow < visible.Length)
        {
            r = visible[visibleRow];
            return true;
        }
        r = -1;
        return false;
    }

    /// <summary>The spec a sheet column edits: the title rail (-1) is the Name, the reason
    /// column and anything past the last slot are -1.</summary>
    internal int SpecOfColumn(int column) =>
        column == -1 ? nameSpec
        : column >= 0 && column < slots.Length ? slots[column] : -1;

    /// <summary>The sheet column a spec stands in, or -1 when it is not shown.</summary>
    private int ColumnOfSpec(int s) => s < 0 ? -1 : Array.IndexOf(slots, s);

    /// <summary>The visible position of a document row, or -1 when it is filtered out or folded.</summary>
    private int VisibleIndexOf(int r) => Array.IndexOf(visible, r);

    /// <summary>Every spec, the shown ones in sheet order first and the hidden ones after.</summary>
    private IEnumerable<int> ColumnsInSheetOrder()
    {
        var seen = new HashSet<int>();
        if (nameSpec >= 0 && seen.Add(nameSpec)) yield return nameSpec;
        foreach (int slot in slots)
            if (slot >= 0 && seen.Add(slot)) yield return slot;
        for (int s = 0; s < specCount; s++)
            if (seen.Add(s)) yield return s;
    }

    /// <summary>The sheet column for a wire column, where the grid shows one.</summary>
    public bool TryGetColumn(BulkEditColumn column, out int sheetColumn)
    {
        for (int c = 0; c < slots.Length; c++)
            if (slots[c] >= 0 && specs[slots[c]].Key.Column == column)
            {
                sheetColumn = c;
                return true;
            }
        sheetColumn = -1;
        return false;
    }

    // ---- titles ----------------------------------------------------------

    /// <summary>A row's title: an option's own label under its family, else the name as it
    /// now stands, pending edits included.</summary>
    internal string TitleOf(int r)
    {
        if (headOf[r] >= 0 && rows[r].VariantLabel is { Length: > 0 } label)
            return label;
        return nameSpec >= 0 && ValueOfCell(r, nameSpec)?.Text is { } name ? name : rows[r].Name;
    }

    /// <summary>A sheet column's header; the title rail's for -1.</summary>
    internal string HeaderOf(int column) =>
        column == -1 ? ColumnTitleOfName()
        : column >= 0 && column < sheetColumns.Count ? sheetColumns[column].Header : string.Empty;

    private string ColumnTitleOfName() => localiser.Text(BulkCreateStringKeys.ColumnName);

    /// <summary>A column's title; a pack or price-list column carries its level or list name.</summary>
    internal string ColumnTitle(BulkEditColumnSpec spec)
    {
        var column = spec.Key.Column;
        if (column == BulkEditColumn.Name) return ColumnTitleOfName();
        if (column == BulkEditColumn.GroupPrice)
            return spec.QualifierTitle is { Length: > 0 } list ? list : localiser.Text(BulkEditGridStringKeys.GridGroupPriceLists);
        if (column == BulkEditColumn.PackSize && spec.Key.Qualifier == CartonQualifier)
            return localiser.Text(BulkEditGridStringKeys.GridColumnCartonSize);
        string title = localiser.Text(column switch
        {
            BulkEditColumn.ReceiptName => BulkEditGridStringKeys.GridColumnReceiptName,
            BulkEditColumn.Sku => BulkEditGridStringKeys.GridColumnSku,
            BulkEditColumn.Description => BulkEditGridStringKeys.GridColumnDescription,
            BulkEditColumn.ShelfLocation => BulkEditGridStringKeys.GridColumnShelf,
            BulkEditColumn.Category => BulkEditGridStringKeys.GridColumnCategory,
            BulkEditColumn.Brand => BulkEditGridStringKeys.GridColumnBrand,
            BulkEditColumn.Unit => BulkEditGridStringKeys.GridColumnUnit,
            BulkEditColumn.Status => BulkEditGridStringKeys.GridColumnStatus,
            BulkEditColumn.SalePrice => BulkEditGridStringKeys.GridColumnSalePrice,
            BulkEditColumn.Cost => BulkEditGridStringKeys.GridColumnCost,
            BulkEditColumn.MinPrice => BulkEditGridStringKeys.GridColumnMinPrice,
            BulkEditColumn.Mrp => BulkEditGridStringKeys.GridColumnMrp,
            BulkEditColumn.PriceIncludesTax => BulkEditGridStringKeys.GridColumnPriceIncludesTax,
            BulkEditColumn.TaxGroup => BulkEditGridStringKeys.GridColumnTaxGroup,
            BulkEditColumn.NoDiscount => BulkEditGridStringKeys.GridColumnNoDiscount,
            BulkEditColumn.PriceChangeAllowed => BulkEditGridStringKeys.GridColumnPriceChange,
            BulkEditColumn.PackPrice => BulkEditGridStringKeys.GridColumnPackPrice,
            BulkEditColumn.PackSize => BulkEditGridStringKeys.GridColumnPackSize,
            BulkEditColumn.OnHand => BulkEditGridStringKeys.GridColumnOnHand,
            BulkEditColumn.WarnAt => BulkEditGridStringKeys.GridColumnWarnAt,
            BulkEditColumn.ReorderAt => BulkEditGridStringKeys.GridColumnReorderAt,
            BulkEditColumn.ReorderQuantity => BulkEditGridStringKeys.GridColumnReorderQty,
            BulkEditColumn.PackStock => BulkEditGridStringKeys.GridColumnPackStock,
            BulkEditColumn.PreferredSupplier => BulkEditGridStringKeys.GridColumnPreferredSupplier,
            BulkEditColumn.SupplierCode => BulkEditGridStringKeys.GridColumnSupplierCode,
            BulkEditColumn.AgreedCost => BulkEditGridStringKeys.GridColumnAgreedCost,
            BulkEditColumn.GenericName => BulkEditGridStringKeys.GridColumnGenericName,
            BulkEditColumn.SaltComposition => BulkEditGridStringKeys.GridColumnSalt,
            BulkEditColumn.Strength => BulkEditGridStringKeys.GridColumnStrength,
            BulkEditColumn.DosageForm => BulkEditGridStringKeys.GridColumnDosageForm,
            BulkEditColumn.StorageConditions => BulkEditGridStringKeys.GridColumnStorage,
            BulkEditColumn.Medicine => BulkEditGridStringKeys.GridBarMedicine,
            BulkEditColumn.BatchTracked => BulkEditGridStringKeys.GridColumnBatchTracked,
            BulkEditColumn.ExpiryTracked => BulkEditGridStringKeys.GridColumnExpiryTracked,
            BulkEditColumn.Markup => BulkEditGridStringKeys.GridColumnMarkup,
            BulkEditColumn.Barcode => BulkEditGridStringKeys.GridColumnBarcode,
            BulkEditColumn.AverageCost => BulkEditGridStringKeys.GridColumnAverageCost,
            BulkEditColumn.StockValue => BulkEditGridStringKeys.GridColumnStockValue,
            BulkEditColumn.Profit => BulkEditGridStringKeys.GridColumnProfit,
            _ => BulkEditGridStringKeys.GridColumnKind,
        });
        // A pack column names its level: "Pack price · Box".
        return BulkEditPackPriceKey.IsPackColumn(column) && spec.QualifierTitle is { Length: > 0 } level
            ? title + " · " + level
            : title;
    }

    /// <summary>A column group's title.</summary>
    internal string GroupTitle(BulkEditColumnGroup group) => localiser.Text(group switch
    {
        BulkEditColumnGroup.Prices => BulkEditGridStringKeys.GridGroupPrices,
        BulkEditColumnGroup.PriceLists => BulkEditGridStringKeys.GridGroupPriceLists,
        BulkEditColumnGroup.Stock => BulkEditGridStringKeys.GridGroupStock,
        BulkEditColumnGroup.Supplier => BulkEditGridStringKeys.GridGroupSupplier,
        BulkEditColumnGroup.Medicine => BulkEditGridStringKeys.GridGroupMedicine,
        BulkEditColumnGroup.Tracking => BulkEditGridStringKeys.GridGroupTracking,
        BulkEditColumnGroup.Packs => BulkEditGridStringKeys.GridGroupPacks,
        _ => BulkEditGridStringKeys.GridGroupBasics,
    });

    /// <summary>The Kind menu: stocked, not stocked and service, in the grid's words.</summary>
    internal IEnumerable<BulkEditChoiceItem> KindChoiceItems()
    {
        foreach (ProductType type in KindTypes)
            yield return new BulkEditChoiceItem(KindWordOf(type), null, BulkEditValue.OfCode(BulkEditKindRules.WordOf(type)));
    }

    /// <summary>A stored kind word as the grid shows it; a word it does not know shows as stored.</summary>
    private string KindWord(string? code) =>
        code is not null && BulkEditKindRules.TypeOf(code) is { } type ? KindWordOf(type) : code ?? string.Empty;

    private string KindWordOf(ProductType type) => localiser.Text(type switch
    {
        ProductType.Service => BulkCreateStringKeys.WordKindService,
        ProductType.NonStocked => BulkCreateStringKeys.WordKindNotStocked,
        _ => BulkCreateStringKeys.WordKindStocked,
    });

    // ---- layout the view binds --------------------------------------------

    /// <summary>The sheet's row height; the column panel offers 32, 36 and 40.</summary>
    public double RowHeight
    {
        get => rowHeight;
        set
        {
            double next = value is 32 or 36 or 40 ? value : BulkEditColumnPreferences.StandardRowHeight;
            if (next == rowHeight) return;
            rowHeight = next;
            SavePreferences();
            Notify(nameof(RowHeight));
        }
    }

    /// <summary>The find box's text: rows are narrowed to those that match.</summary>
    public string FindText
    {
        get => findText;
        set
        {
            string next = value ?? string.Empty;
            if (next == findText) return;
            findText = next;
            RebuildVisible();
            Notify(nameof(FindText));
        }
    }

    /// <summary>Whether every visible row is ticked; setting it ticks or unticks them all.</summary>
    public bool AllRowsTicked
    {
        get => visible.Length > 0 && Array.TrueForAll(visible, r => ticked[r]);
        set
        {
            foreach (int r in visible) ticked[r] = value;
            AfterTicks();
        }
    }

    /// <summary>Ticks or unticks one visible row.</summary>
    public void SetRowTicked(int visibleRow, bool isTicked)
    {
        if (!ResolveRow(visibleRow, out int r)) return;
        ticked[r] = isTicked;
        AfterTicks();
    }

    /// <summary>Ticks or unticks a run of visible rows.</summary>
    public void SetRowsTicked(int firstRow, int lastRow, bool isTicked)
    {
        for (int row = Math.Min(firstRow, lastRow); row <= Math.Max(firstRow, lastRow); row++)
            if (ResolveRow(row, out int r)) ticked[r] = isTicked;
        AfterTicks();
    }

    private void AfterTicks()
    {
        // Under "Show ticked" an untick hides the row, so the layout is rebuilt.
        if (show == BulkEditShow.Ticked) RebuildVisible();
        else sheet.RaiseInvalidated();
        Notify(nameof(AllRowsTicked));
    }

    /// <summary>Folds or unfolds a family head's options.</summary>
    public void ToggleFold(int visibleRow)
    {
        if (!ResolveRow(visibleRow, out int r) || optionsOf[r].Length == 0) return;
        if (!folded.Remove(r)) folded.Add(r);
        RebuildVisible();
    }

    /// <summary>A dragged column width, kept for this sheet; -1 is the title rail.</summary>
    public void SetColumnWidth(int column, double width)
    {
        if (column == -1)
        {
            TitleColumnWidth = width;
            return;
        }
        if (column < 0 || column >= slots.Length) return;
        widths[slots[column] < 0 ? ReasonWidthKey : specs[slots[column]].Key] = Math.Clamp(width, 40, 600);
        RebuildColumns();
        sheet.RaiseReset();
    }

    /// <summary>A header double-click: the column takes the width its longest shown text needs.</summary>
    public void FitColumn(int column)
    {
        if (column < 0 || column >= slots.Length) return;
        int longest = HeaderOf(column).Length;
        for (int row = 0; row < visible.Length; row++)
        {
            SheetCell cell = CellAt(row, column);
            longest = Math.Max(longest, cell.Text.Length + (cell.Suffix is { Length: > 0 } s ? s.Length + 1 : 0));
        }
        SetColumnWidth(column, 24 + (longest * 7.5));
    }

    /// <summary>The footer's row count: rows shown of rows loaded.</summary>
    public string FooterRows => localiser.Plural(BulkEditGridStringKeys.GridRows, visible.Length,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(visible.Length),
            ["total"] = formatter.Count(rows.Length),
        });

    /// <summary>The footer's selection size, for a selection of more than one cell.</summary>
    public string FooterSelection
    {
        get
        {
            int rowCount = selection.Bottom - selection.Top + 1;
            int cells = rowCount * (selection.Right - selection.Left + 1);
            return cells > 1
                ? localiser.Plural(BulkEditGridStringKeys.GridBarSelection, cells,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = formatter.Count(cells),
                        ["cells"] = formatter.Count(cells),
                        ["rows"] = formatter.Count(rowCount),
                    })
                : string.Empty;
        }
    }

    // ---- the cell bar -----------------------------------------------------

    public string ActiveColumnTitle => HeaderOf(activeColumn);

    public string ActiveRowTitle => ResolveRow(activeRow, out int r) ? TitleOf(r) : string.Empty;

    /// <summary>The focused cell as it now reads, pending change included.</summary>
    public string ActiveValueText => ActiveCellText(pending: true);

    /// <summary>The focused cell's loaded value, shown only while it has a pending change.</summary>
    public string ActiveWasText => ActiveCellHasChange()
        ? localiser.Text(BulkEditGridStringKeys.GridBarWas) + " " + ActiveCellText(pending: false)
        : string.Empty;

    public bool HasWasText => ActiveCellHasChange();

    public string ActiveRuleText => ActiveRule().text;

    public BulkEditRuleTone ActiveRuleTone => ActiveRule().tone;

    public bool IsRuleRefused => ActiveRuleTone == BulkEditRuleTone.Refused;

    public bool IsRuleAdvisory => ActiveRuleTone == BulkEditRuleTone.Advisory;

    public bool IsRuleNeutral => ActiveRuleTone is BulkEditRuleTone.Info or BulkEditRuleTone.Lock;

    // ---- the stock bar ----------------------------------------------------

    /// <summary>The stock bar shows while the On hand column is on the sheet.</summary>
    public bool IsStockBarVisible => onHandSpec >= 0 && shown.Contains(onHandSpec);

    /// <summary>The reason the next stock change takes.</summary>
    public MovementReason StockReason =>
        Enum.TryParse(stockReason, out MovementReason reason) ? reason : MovementReason.Correction;

    /// <summary>The stock bar's picker: choosing a reason makes it the one later changes take.</summary>
    public BulkEditReasonChoice? SelectedStockReason
    {
        get => StockReasonChoices.FirstOrDefault(choice => choice.Value == StockReason);
        set
        {
            if (value is null) return;
            stockReason = value.Value.ToString();
            stockReasonPicked = true;
            NotifyStockBar();
        }
    }

    /// <summary>How many rows hold a stock change, or nothing while none does.</summary>
    public string StockNote => stockRowCount == 0 ? string.Empty
        : localiser.Text(BulkEditGridStringKeys.GridStockNote,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(stockRowCount) });

    /// <summary>The line naming the reason the next stock change takes.</summary>
    public string StockReasonForNext => localiser.Text(BulkEditGridStringKeys.GridStockReasonNext,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["reason"] = ReasonTitle(StockReason) });

    // ---- archive ----------------------------------------------------------

    /// <summary>Whether the selection holds an option row, which is never archived alone.</summary>
    private bool SelectionHasVariant()
    {
        for (int row = selection.Top; row <= selection.Bottom; row++)
            if (ResolveRow(row, out int r) && rows[r].ParentUid is not null)
                return true;
        return false;
    }

    // ---- reading typed text -----------------------------------------------

    /// <summary>Typed text as the edit it makes on one cell: the tax column reads a rate,
    /// every other column the value its kind holds.</summary>
    internal BulkEditCellEdit ParseEdit(int r, int s, string text)
    {
        if (specs[s].Key.Column == BulkEditColumn.TaxGroup)
            return ParseTax(r, s, text);
        if (set is null)
            return new BulkEditCellEdit(r, s, null!, text, BulkEditRefusalReason.NotEditable);
        BulkEditRow row = rows[r];
        BulkEditParsed parsed = BulkEditPaste.ParseValue(specs[s], text, set.Lookups,
            row.Facts.UnitDecimals, currency.DecimalPlaces, currency, UnitOf(row));
        return parsed.Error is { } error
            ? new BulkEditCellEdit(r, s, null!, text, error)
            : new BulkEditCellEdit(r, s, parsed.Value, text);
    }

    /// <summary>A typed count for a carton or box size shown in the size below: the count of
    /// boxes or strips, written back as pieces.</summary>
    private BulkEditCellEdit ParseComposedCount(int r, int s, string text)
    {
        BulkEditCellEdit edit = ParseEdit(r, s, text);
        if (edit.Error is not null || BulkEditPackStock.CountOf(edit.Value) is not { } count
            || BelowPiecesOf(r, s, true) is not { } below)
            return edit;
        long pieces;
        try { pieces = checked(count * below); }
        catch (OverflowException) { return new BulkEditCellEdit(r, s, null!, text, BulkEditRefusalReason.PackSizeOutOfRange); }
        return new BulkEditCellEdit(r, s, BulkEditPackStock.ValueOfCount(pieces), text);
    }

    /// <summary>Typed text for a set of cells: the text as read per cell, or for a formula the
    /// amount it works out to from each row's named columns. A formula that does not read, or
    /// names a column nothing answers to, plans nothing and says why.</summary>
    private FormulaPlan PlanTyped(List<(int Row, int Spec)> targets, string text, BulkEditEditOutcome outcome, bool single)
    {
        var edits = new List<BulkEditCellEdit>();
        if (!BulkEditFormula.IsFormula(text))
        {
            foreach ((int r, int s) in targets)
                edits.Add(s == ReasonSpec ? new BulkEditCellEdit(r, ReasonSpec, null!, text)
                    : IsComposedSize(s) ? ParseComposedCount(r, s, text)
                    : ParseEdit(r, s, text));
            return new FormulaPlan(edits, null);
        }

        FormulaCheck check = BulkEditFormula.Check(text, HasReferenceSpec);
        if (check.Fault is { } fault)
            return new FormulaPlan(edits, new FormulaProblem(
                fault.Kind == FormulaFaultKind.UnknownColumn ? FormulaProblemKind.UnknownColumn : FormulaProblemKind.Unreadable,
                fault.Name));

        var profile = formatter.Profile;
        foreach ((int r, int s) in targets)
        {
            if (s < 0 || !BulkEditColumns.TakesFormula(specs[s].Key.Column))
            {
                // A single cell that takes no formula keeps the text as typed; a fill passes over it.
                if (single && s >= 0) edits.Add(ParseEdit(r, s, text));
                continue;
            }
            string? filled = BulkEditFormula.Fill(text, name => SourceFigure(r, ReferenceSpec(name)), profile.DecimalSeparator);
            if (filled is null
                || !AmountExpression.TryEvaluate(filled, profile, false, currency.DecimalPlaces, out decimal amount))
            {
                outcome.NoSource++;
                continue;
            }
            edits.Add(new BulkEditCellEdit(r, s, BulkEditValue.OfMoney(Money.FromDecimal(amount, currency)),
                amount.ToString(CultureInfo.InvariantCulture)));
        }
        return new FormulaPlan(edits, null);
    }

    /// <summary>Category text the short list did not know: an existing category by its path,
    /// a new category to be made on save, or refused with the reason.</summary>
    private List<BulkEditCellEdit> ResolveTypedCategories(List<BulkEditCellEdit> requested)
    {
        int category = CategorySpec;
        if (category < 0 || !requested.Exists(edit => edit.Spec == category && edit.Error is not null))
            return requested;
        EnsureCategoryOffers();
        var resolved = new List<BulkEditCellEdit>(requested.Count);
        foreach (BulkEditCellEdit edit in requested)
        {
            if (edit.Spec != category || edit.Error is null || edit.Raw is not { } typed)
            {
                resolved.Add(edit);
                continue;
            }
            BulkEditCategoryText text = BulkEditNewCategories.Resolve(typed, shopCategories, pendingCategoryPaths);
            resolved.Add(text.Kind switch
            {
                BulkEditCategoryTextKind.Existing => edit with { Value = BulkEditValue.OfReference(text.Uid), Error = null },
                BulkEditCategoryTextKind.New => edit with { Value = BulkEditNewCategories.ValueOf(text.Path), Error = null },
                BulkEditCategoryTextKind.Empty => edit with { Value = BulkEditValue.OfReference(null), Error = null },
                _ => edit with { Error = text.Reason ?? BulkEditRefusalReason.UnknownReference },
            });
        }
        return resolved;
    }

    /// <summary>Edits on a family-shared column reach the whole family: the head and every
    /// option the sheet holds. Each cell is yielded once.</summary>
    private IEnumerable<BulkEditCellEdit> Spread(List<BulkEditCellEdit> requested)
    {
        var seen = new HashSet<(int, int)>();
        foreach (BulkEditCellEdit edit in requested)
        {
            if (edit.Spec < 0 || !BulkEditColumns.IsFamilyShared(specs[edit.Spec].Key.Column))
            {
                yield return edit;
                continue;
            }
            int head = headOf[edit.Row] >= 0 ? headOf[edit.Row] : edit.Row;
            if (optionsOf[head].Length == 0)
            {
                if (seen.Add((edit.Row, edit.Spec))) yield return edit;
                continue;
            }
            if (seen.Add((head, edit.Spec))) yield return edit with { Row = head };
            foreach (int option in optionsOf[head])
                if (seen.Add((option, edit.Spec))) yield return edit with { Row = option };
        }
    }

    // ---- pack follow-ups --------------------------------------------------

    /// <summary>A loose row given a sale price: each full pack's price follows at its size,
    /// except a pack whose price was typed in the same batch. An empty sale price unsets nothing.</summary>
    private void FillPackPrices(HashSet<int> loosened, List<(int R, int S)> landed,
        Dictionary<int, BulkEditCellDelta> box, HashSet<int> moi)
    {
        var typed = new HashSet<(int, int)>(landed);
        foreach (int r in loosened)
        {
            if (PieceOf(r) is not { } piece) continue;
            foreach (int p in packSpecs)
                if (!typed.Contains((r, p)))
                    FollowPackPrice(r, p, piece, box, moi);
        }
    }

    /// <summary>Pack sizes typed this batch: each pack's price follows the loose price at its new
    /// size, unless the price was typed too.</summary>
    private void FillPackPricesForSize(List<(int R, int S)> landed, Dictionary<int, BulkEditCellDelta> box, HashSet<int> moi)
    {
        var typed = new HashSet<(int, int)>(landed);
        foreach ((int r, int s) in landed)
        {
            if (specs[s].Key.Column != BulkEditColumn.PackSize || PieceOf(r) is not { } piece
                || !specIndex.TryGetValue(BulkEditPackPriceKey.PriceKeyFor(specs[s].Key), out int p)
                || typed.Contains((r, p)))
                continue;
            FollowPackPrice(r, p, piece, box, moi);
        }
    }

    private void FollowPackPrice(int r, int p, Money piece, Dictionary<int, BulkEditCellDelta> box, HashSet<int> moi)
    {
        if (IsLocked(r, p) || BulkEditPackPriceKey.FindIn(PacksOf(r), specs[p].Key) is not { } pack) return;
        long factor = BulkEditRules.EffectiveFactor(pack, EffectiveOf(r));
        if (BulkEditPackPriceKey.PriceFromPiece(piece, factor) is not { } price) return;
        PutFollowed(r, p, BulkEditValue.OfMoney(price), box, moi);
    }

    /// <summary>A size change carried onto the size above it: a box keeps its count of strips,
    /// a carton its count of boxes, and is restated in pieces at the new size below.</summary>
    private void FollowOnto(Guid below, Guid above, List<(int, int)> landed,
        Dictionary<int, BulkEditCellDelta> cellDeltas, HashSet<int> touched)
    {
        foreach ((int r, int s) in landed.ToList())
        {
            if (specs[s].Key.Column != BulkEditColumn.PackSize || specs[s].Key.Qualifier != below
                || !specIndex.TryGetValue(new BulkEditColumnKey(BulkEditColumn.PackSize, above), out int t)
                || landed.Contains((r, t)) || IsLocked(r, t))
                continue;
            // The size below as it stood before this batch, and as it stands now.
            BulkEditValue? was = cellDeltas.TryGetValue(r * specCount + s, out BulkEditCellDelta delta)
                ? delta.Before?.After ?? LoadedValueOf(r, s)
                : LoadedValueOf(r, s);
            if (BulkEditPackStock.CountOf(was) is not { } oldBelow || oldBelow <= 0
                || BulkEditPackStock.CountOf(ValueOfCell(r, s)) is not { } newBelow || newBelow <= 0
                || BulkEditPackStock.CountOf(ValueOfCell(r, t) ?? LoadedValueOf(r, t)) is not { } pieces
                || !PackLadder.TryCountOf(pieces, oldBelow, out long count))
                continue;
            long restated;
            try { restated = checked(count * newBelow); }
            catch (OverflowException) { continue; }
            PutFollowed(r, t, BulkEditPackStock.ValueOfCount(restated), cellDeltas, touched);
            landed.Add((r, t));
        }
    }

    /// <summary>Writes a follow-up value into a cell, keeping the batch's first before-state
    /// for the undo.</summary>
    private void PutFollowed(int r, int s, BulkEditValue value, Dictionary<int, BulkEditCellDelta> box, HashSet<int> moi)
    {
        int k = r * specCount + s;
        BulkEditCellState? before = cells[k];
        BulkEditCellState? after = SameValue(value, LoadedValueOf(r, s)) ? null : new BulkEditCellState { After = value };
        if (before is null && after is null) return;
        if (before?.After is { } had && after?.After is { } want && SameValue(had, want)) return;
        box[k] = box.TryGetValue(k, out BulkEditCellDelta d) ? d with { After = after } : new BulkEditCellDelta(r, s, before, after);
        SetCell(r, s, after);
        moi.Add(r);
    }

    /// <summary>Sets or clears the refusal a pack-stock cell shows, undoably.</summary>
    private void SetPackStockRefusal(int r, int s, BulkEditCellState? state,
        Dictionary<int, BulkEditCellDelta> cellDeltas, HashSet<int> touched)
    {
        int k = r * specCount + s;
        BulkEditCellState? before = cells[k];
        if (before is null && state is null) return;
        cellDeltas[k] = cellDeltas.TryGetValue(k, out BulkEditCellDelta d)
            ? d with { After = state }
            : new BulkEditCellDelta(r, s, before, state);
        SetCell(r, s, state);
        touched.Add(r);
    }

    // ---- the review's words -----------------------------------------------

    /// <summary>A value as the sheet shows it for a product's column; null when the grid has no
    /// such product or column.</summary>
    internal string? ValueText(Guid product, BulkEditColumnKey key, BulkEditValue? value)
    {
        if (value is null || !rowIndex.TryGetValue(product, out int r) || !specIndex.TryGetValue(key, out int s))
            return null;
        return PreviewText(r, s, value);
    }

    /// <summary>Why a product's cell is refused, in the cell bar's words; empty when it is not.</summary>
    internal string RefusalTextOf(Guid product, BulkEditColumnKey? key)
    {
        if (key is not { } column || !rowIndex.TryGetValue(product, out int r) || !specIndex.TryGetValue(column, out int s))
            return string.Empty;
        if (s == onHandSpec)
        {
            if (stock[r] is { Count: > 0 } entries
                && entries.Find(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused) is { Verdict.Reason: { } stockRefusal } refused)
                return RuleText(stockRefusal, refused.Verdict.Limit, refused.Reason);
            return string.Empty;
        }
        return cells[r * specCount + s] is { IsRefused: true, Verdict: { Reason: { } reason } verdict }
            ? RuleText(reason, verdict.Limit)
            : string.Empty;
    }

    /// <summary>The live count moved since it was loaded: the unbatched stock change is based on
    /// what stands now, either reaching the count the author meant or keeping the change as typed.</summary>
    internal void ResolveStockMoved(Guid product, Quantity now, bool makeIt)
    {
        if (!rowIndex.TryGetValue(product, out int r) || stock[r] is not { } entries
            || entries.FindIndex(entry => entry.Batch is null) is var at && at < 0)
            return;
        BulkEditStockEntry entry = entries[at];
        Quantity target = entry.Loaded + entry.Delta;
        Quantity delta = makeIt ? target - now : entry.Delta;
        List<BulkEditStockEntry> before = Clone(entries);
        List<BulkEditStockEntry> next = Clone(entries);
        next[at] = new BulkEditStockEntry(null, now, delta, entry.Reason, null, entry.ReasonPicked);
        var step = new BulkEditUndoStep();
        SetStock(r, next);
        step.Stock.Add(new BulkEditStockDelta(r, before, Clone(next)));
        FinishStep(step, [r]);
    }
}
