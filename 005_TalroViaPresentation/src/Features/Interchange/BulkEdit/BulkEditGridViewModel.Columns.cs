using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>The Bulk Edit Grid — the whole catalogue laid out as one sheet you fill in by hand.</summary>
///
/// <remarks>
/// This host owns the <i>screen</i> — the ordered set of columns on show, the set the manager is
/// editing, the widths and editors of each column, and the formula help — and asks its
/// <see cref="BulkEditSet"/> for the <i>rows</i>.
/// </remarks>
public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>The names a formula may call a column by: its title, and a short alias for the three prices.</summary>
    private IEnumerable<string> ReferenceNames(BulkEditColumnSpec spec)
    {
        yield return ColumnTitle(spec);
        switch (spec.Key.Column)
        {
            case BulkEditColumn.SalePrice:
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasSellingPrice);
                break;
            case BulkEditColumn.MinPrice:
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasMinimumPrice);
                break;
            case BulkEditColumn.Cost:
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasCostPrice);
                break;
        }
    }

    /// <summary>The figure a formula reads from a row's source column: a pack's piece count, or a positive amount.</summary>
    private decimal? SourceFigure(int r, int sourceSpec)
    {
        // A row with no effective value in the source column gives no figure, and the formula has
        // nothing to read.
        if (!EffectiveOf(r).TryGetValue(specs[sourceSpec].Key, out var value)) { return null; }
        if (specs[sourceSpec].Key.Column == BulkEditColumn.PackSize)
        {
            // Composed sizes read the piece count of the composed value whenever a count lies
            // below them. Otherwise the cell's own value is read.
            if (IsComposedSize(sourceSpec) && BelowPiecesOf(r, sourceSpec, true).HasValue)
            {
                var composed = ComposedCountValue(r, sourceSpec);
                return composed is not null && BulkEditPackStock.CountOf(composed) is { } pieces && pieces > 0
                    ? pieces
                    : null;
            }
            return BulkEditPackStock.CountOf(value) is { } count && count > 0 ? count : null;
        }
        // Only positive amounts are usable. Zero or a negative price yields null, so a formula
        // never builds on a missing or negative base.
        return value.Money is { } money && !money.IsZero && !money.IsNegative ? money.ToDecimal() : null;
    }

    private void SayProblem(FormulaProblem problem)
    {
        // Without a notifier, problems are dropped silently.
        if (notifier is null) { return; }
        notifier.Warning(ProblemText(problem));
    }

    private string ProblemText(FormulaProblem problem)
    {
        var titles = new List<string>();
        // Every referable column is listed, including the one being edited, so the message names
        // everything a formula can use.
        for (var s = 0; s < specCount; s++)
        {
            if (BulkEditColumns.CanBeReferenced(specs[s].Key.Column)) { titles.Add(ColumnTitle(specs[s])); }
        }
        var names = string.Join(", ", titles);
        if (problem.Kind != FormulaProblemKind.UnknownColumn)
        {
            return localiser.Text(BulkEditGridStringKeys.FormulaUnreadable,
                new Dictionary<string, string> { ["example"] = "{" + (titles.Count > 0 ? titles[0] : names) + "}+8%" });
        }
        return localiser.Text(BulkEditGridStringKeys.FormulaUnknownColumn,
            new Dictionary<string, string> { ["name"] = problem.Name, ["names"] = names });
    }

    /// <summary>
    /// A typed value is reported through the paste toast as a one-cell block.
    /// </summary>
    private void ToastTyped(BulkEditEditOutcome outcome, string text) => ToastPaste(outcome, [[text]]);

    /// <summary>The grid's own formula help popup, on the shared sheet help surface.</summary>
    public ISheetFormulaHelp FormulaHelp => formulaHelp ??= new BulkEditFormulaHelp(this);

    /// <summary>The column titles a formula in <paramref name="column"/> may refer to — every referable column but its own.</summary>
    private List<string> FormulaNamesFor(int column)
    {
        var names = new List<string>();
        var target = SpecOfColumn(column);
        // Columns that take no formula are offered no names, so no suggestions appear for them.
        if (set is null || target < 0 || !BulkEditColumns.TakesFormula(specs[target].Key.Column)) { return names; }
        for (var s = 0; s < specCount; s++)
        {
            // A column is never offered to itself, so a formula cannot refer to its own column.
            if (s != target && BulkEditColumns.CanBeReferenced(specs[s].Key.Column)) { names.Add(ColumnTitle(specs[s])); }
        }
        return names;
    }

    /// <summary>Colours a formula being typed and says what is wrong with it; a reference still being typed is left alone.</summary>
    private SheetFormulaState CheckFormulaText(int column, string text, int caret)
    {
        var target = SpecOfColumn(column);
        if (set is null || target < 0
            || !BulkEditColumns.TakesFormula(specs[target].Key.Column) || !BulkEditFormula.IsFormula(text))
        {
            return SheetFormulaState.None;
        }
        var check = BulkEditFormula.Check(text, name => ReferenceSpec(name) >= 0);
        var openAt = -1;
        // Typing.Start sits just after the opening brace, so the brace itself is at Start - 1.
        // That is where a span for the unfinished reference begins.
        if (BulkEditFormula.Typing(text, caret) is { } typing && !typing.Closed) { openAt = typing.Start - 1; }
        var spans = new List<SheetFormulaSpan>(check.Spans.Count);
        foreach (var span in check.Spans)
        {
            // An unknown-reference span that starts at the open brace under the caret is the
            // reference still being typed. It is skipped, so the name is not marked as a fault
            // before the manager has finished typing it.
            if (span.Kind == FormulaSpanKind.Unknown && span.Start == openAt) { continue; }
            spans.Add(new SheetFormulaSpan(span.Start, span.Length,
                span.Kind == FormulaSpanKind.Resolved ? SheetFormulaTone.Reference : SheetFormulaTone.Error));
        }
        string? problem = null;
        // While a reference is open, a Malformed fault comes from the missing closing brace, so no
        // message is shown for it. An unknown-column fault is still reported, because the other
        // references can already be judged.
        if (check.Fault is { } fault && (openAt < 0 || fault.Kind != FormulaFaultKind.Unreadable))
        {
            problem = ProblemText(new FormulaProblem(
                fault.Kind == FormulaFaultKind.UnknownColumn ? FormulaProblemKind.UnknownColumn : FormulaProblemKind.Unreadable,
                fault.Name));
        }
        return new SheetFormulaState(spans, problem);
    }

    /// <summary>The column names that complete the reference under the caret, closed with a brace.</summary>
    private SheetSuggestions? SuggestFormulaNames(int column, string text, int caret)
    {
        if (BulkEditFormula.Typing(text, caret) is not { } typing) { return null; }
        var names = BulkEditFormula.Suggest(typing.Typed, FormulaNamesFor(column));
        // The closing brace passed in is added when a suggestion is accepted. The replaced range
        // covers only the typed name, from Start to End.
        return names.Count == 0 ? null : new SheetSuggestions(typing.Start, typing.End, names, "}");
    }

    /// <summary>
    /// The business the bay opened against, when the shell knows it: it shapes the
    /// Prices &amp; stock set (<see cref="BulkEditStartColumns"/>).
    /// </summary>
    public BusinessType? StartingBusinessType { get; set; }

    public BulkEditColumnSetChoice? SelectedColumnSet
    {
        // Set ids are matched ignoring case, the same way saved set names are looked up.
        get => ColumnSetChoices.FirstOrDefault(choice =>
            string.Equals(choice.Id, currentSet, StringComparison.OrdinalIgnoreCase));
        set { if (value is not null) { SelectColumnSet(value.Id); } }
    }

    public int FrozenColumns
    {
        get => frozenColumns;
        set
        {
            // Any value other than 1 is treated as 0, because the code column is the only one that
            // can be frozen. frozenColumns, the value the getter returns, is set by
            // RebuildColumns, so it stays 0 when the code column is not shown even though
            // requestedFrozen is 1.
            var next = value == 1 ? 1 : 0;
            if (next == requestedFrozen) { return; }
            requestedFrozen = next;
            RebuildColumns();
            sheet.RaiseReset();
            SavePreferences();
            Notify(nameof(FrozenColumns));
        }
    }

    /// <summary>The frozen Name column's width, in logical pixels.</summary>
    public double TitleColumnWidth
    {
        get => titleColumnWidth;
        set
        {
            // Widths are held between 60 and 600, so 40 becomes 60 and 900 becomes 600. Comparing
            // after clamping means an out-of-range value that clamps to the current width neither
            // saves nor notifies.
            var clamped = Math.Clamp(value, 60, 600);
            if (clamped == titleColumnWidth) { return; }
            titleColumnWidth = clamped;
            SavePreferences();
            Notify(nameof(TitleColumnWidth));
        }
    }

    internal IReadOnlyList<int> ShownSpecs => shown;
    internal IReadOnlyList<BulkEditColumnSpec> Specs => specs;
    internal bool HasMedicineColumns =>
        specs.Any(spec => spec.Group == BulkEditColumnGroup.Medicine);

    /// <summary>Whether the opened business carried its Packaging columns.</summary>
    internal bool HasPackColumns =>
        specs.Any(spec => spec.Group == BulkEditColumnGroup.Packs);

    /// <summary>The id of the column set now on screen — nothing already staged is moved between sets.</summary>
    internal string CurrentColumnSet => currentSet;

    /// <summary>True when the manager has changed the shown columns since the current set was chosen.</summary>
    internal bool ColumnsCustomised => columnsCustomised;

    /// <summary>Chooses a column set, and the sheet is rebuilt for the new columns.</summary>
    public void SelectColumnSet(string id)
    {
        if (set is null || !TryApplySet(id)) { return; }
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    /// <summary>The Packing column's "Add finish fields": switch to the finish set and rebuild the picker.</summary>
    public void ShowFinishColumns()
    {
        // The finish set appears in the picker only when offersNoPrice is true, so the picker is
        // rebuilt here. Unlike SelectColumnSet, this choice is not saved to preferences.
        if (set is null || !TryApplySet("finish_new")) { return; }
        BuildColumnSetChoices();
        sheet.RaiseReset();
        NotifyLayout();
    }

    private void ApplyInitialLayout()
    {
        var preferences = columnSets.Read();
        rowHeight = preferences.RowHeight;
        requestedFrozen = preferences.FrozenColumns;
        // A stored width of zero or less means none was saved, so the default of 280 is used.
        titleColumnWidth = preferences.TitleWidth > 0 ? preferences.TitleWidth : 280;
        Notify(nameof(TitleColumnWidth));
        widths.Clear();
        stockRowCount = 0;

        // The set saved last time, falling back to Prices & stock where it is no longer offered.
        if (!TryApplySet(preferences.LastSet ?? "prices_and_stock"))
        {
            TryApplySet("prices_and_stock");
        }
        // Where no set serves a column this business stocks, every column but Name is shown.
        if (shown.Count == 0)
        {
            // Name is left out here as everywhere else. It is shown by the grid itself through
            // TitleColumnWidth, not as a slot.
            shown.AddRange(Enumerable.Range(0, specCount).Where(index => index != nameSpec));
            RebuildColumns();
        }
        ResolveLayoutWords();
        BuildColumnSetChoices();
    }

    /// <summary>Applies one set to the screen; a set that serves no column this family has is refused.</summary>
    private bool TryApplySet(string id)
    {
        var columns = SpecsOfSet(id);
        // An empty list counts as refused, just like an unknown set. This way the screen is never
        // left with no columns and the previous set stays on show.
        if (columns is null || columns.Count == 0) { return false; }
        shown.Clear();
        shown.AddRange(columns);
        currentSet = id;
        columnsCustomised = false;
        RebuildColumns();
        return true;
    }

    /// <summary>
    /// The display order of a column set's columns on this family — indexes into <see cref="specs"/>.
    /// A set the business does not offer is refused; a shipped set lists its columns in set order,
    /// a saved set the columns it kept.
    /// </summary>
    private List<int>? SpecsOfSet(string id)
    {
        if (id == "finish_new")
        {
            // The finish set is offered only where offersNoPrice holds. Elsewhere it is refused
            // like a set that does not exist.
            if (!offersNoPrice) { return null; }
            return SpecsWithPacks(BulkEditColumnSets.Columns("finish_new")!, mostPacks: 6);
        }
        if (BulkEditColumnSets.Shipped.Contains(id, StringComparer.Ordinal))
        {
            if (!IsOffered(id)) { return null; }
            if (id == "packs")
            {
                // The Packing set shows every pack the family has, with no limit.
                return SpecsWithPacks(BulkEditColumnSets.Columns(id)!, mostPacks: int.MaxValue);
            }
            // Prices & stock follows the opening business's own columns where the shell knows it.
            if (id == "prices_and_stock"
                && StartingBusinessType is { } type)
            {
                // The starting business's own keys replace the shipped list for Prices & stock.
                return SpecsOfKeys(BulkEditStartColumns.For(type));
            }
            var columns = BulkEditColumnSets.Columns(id);
            var result = new List<int>();
            // A set with no column list is every column but Name.
            if (columns is null)
            {
                for (var index = 0; index < specCount; index++)
                {
                    if (index != nameSpec) { result.Add(index); }
                }
                return result;
            }
            foreach (var column in columns)
            {
                for (var index = 0; index < specCount; index++)
                {
                    if (specs[index].Key.Column == column) { result.Add(index); }
                }
            }
            return result;
        }
        var saved = columnSets.Read().Sets.FirstOrDefault(each => string.Equals(each.Name, id, StringComparison.OrdinalIgnoreCase));
        if (saved is null) { return null; }
        var bySpelling = new Dictionary<string, int>();
        // If two specs share a column id, the later index wins.
        for (var index = 0; index < specCount; index++) { bySpelling[BulkEditColumnSetStore.ColumnId(specs[index].Key)] = index; }
        var resolved = new List<int>();
        foreach (var spelling in saved.Columns)
        {
            // A saved set is matched by its stored column id spelling. Unknown spellings are
            // dropped, as are Name and repeats, so a set saved on another family keeps only the
            // columns this one has and may resolve to an empty list.
            if (bySpelling.TryGetValue(spelling, out var index) && index != nameSpec && !resolved.Contains(index)) { resolved.Add(index); }
        }
        return resolved;
    }

    /// <summary>
    /// The columns of <paramref name="keys"/> as this grid shows them: a key without a
    /// qualifier opens every column of its kind, a qualified one only the column it names.
    /// </summary>
    private List<int> SpecsOfKeys(IReadOnlyList<BulkEditColumnKey> keys)
    {
        var result = new List<int>();
        foreach (var key in keys)
        {
            if (!key.Qualifier.HasValue)
            {
                for (var index = 0; index < specCount; index++)
                {
                    // An unqualified key opens every column of its kind in spec order, skipping
                    // Name and any column already taken.
                    if (specs[index].Key.Column == key.Column && index != nameSpec && !result.Contains(index)) { result.Add(index); }
                }
            }
            else if (specIndex.TryGetValue(key, out var index) && !result.Contains(index))
            {
                result.Add(index);
            }
        }
        return result;
    }

    /// <summary>
    /// Whether the opening business's family offers a built-in set: Medicine only beside
    /// medicine columns, Packing only beside packaging columns.
    /// </summary>
    private bool IsOffered(string id) => id switch
    {
        "medicine" => HasMedicineColumns,
        "packs" => HasPackColumns,
        _ => true,
    };

    /// <summary>
    /// A set's columns with its packs expanded: each pack brings its own price behind it,
    /// and no more than <paramref name="mostPacks"/> packs of a kind are shown.
    /// </summary>
    private List<int> SpecsWithPacks(IReadOnlyList<BulkEditColumn> columns, int mostPacks)
    {
        var result = new List<int>();
        foreach (var column in columns)
        {
            // Pack prices are skipped when listed on their own. Each one is added right behind its
            // pack size below, so a size and its price always sit side by side.
            if (column == BulkEditColumn.PackPrice) { continue; }
            var packs = 0;
            for (var index = 0; index < specCount; index++)
            {
                if (specs[index].Key.Column != column) { continue; }
                // Only pack sizes count toward mostPacks, so a limit of 6 shows up to six sizes.
                if (column == BulkEditColumn.PackSize && ++packs > mostPacks) { continue; }
                result.Add(index);
                // The price column follows its size only where this family has a price spec for
                // that pack. A size with no price spec stands alone.
                if (column == BulkEditColumn.PackSize
                    && specIndex.TryGetValue(BulkEditPackPriceKey.PriceKeyFor(specs[index].Key), out var price))
                {
                    result.Add(price);
                }
            }
        }
        return result;
    }

    private void BuildColumnSetChoices()
    {
        // The built-in sets the family offers, then the business's own named sets.
        var choices = new List<BulkEditColumnSetChoice>();
        if (offersNoPrice)
        {
            choices.Add(new BulkEditColumnSetChoice(
                "finish_new", localiser.Text(BulkEditColumnSets.TitleOf("finish_new")), Shipped: true));
        }
        foreach (var id in BulkEditColumnSets.Shipped)
        {
            if (!IsOffered(id)) { continue; }
            choices.Add(new BulkEditColumnSetChoice(id, localiser.Text(BulkEditColumnSets.TitleOf(id)), Shipped: true));
        }
        // Saved sets use their own name as both id and title, so a saved set named like a shipped
        // id is matched to the shipped set first.
        foreach (var saved in columnSets.Read().Sets) { choices.Add(new BulkEditColumnSetChoice(saved.Name, saved.Name, Shipped: false)); }
        ColumnSetChoices = choices;
    }

    private void RebuildColumns()
    {
        // The frozen column is the code: it holds the head of the order whichever
        // column the manager shows or hides, where it is on show and asked frozen.
        frozenColumns = 0;
        // The code column is pulled to the head of the shown order before the slots are laid out.
        // That way the frozen column is always slot 0, wherever the manager moved it, and a hidden
        // code column leaves nothing frozen.
        if (requestedFrozen == 1 && skuSpec >= 0 && shown.Contains(skuSpec))
        {
            shown.Remove(skuSpec);
            shown.Insert(0, skuSpec);
            frozenColumns = 1;
        }
        // Where rows explain their stock, the reason column (slot -1) sits right behind Stock.
        var slotItems = new List<int>(shown.Count + 1);
        hasReasonColumn = false;
        foreach (var spec in shown)
        {
            slotItems.Add(spec);
            // The reason column is inserted only when stock rows exist. ApplyInitialLayout sets
            // stockRowCount to zero, so a freshly opened layout never carries it until that count
            // is raised and the columns are rebuilt.
            if (spec == onHandSpec && stockRowCount > 0)
            {
                slotItems.Add(-1);
                hasReasonColumn = true;
            }
        }
        slots = slotItems.ToArray();
        var columns = new List<SheetColumn>(slots.Length);
        foreach (var slot in slots) { columns.Add(slot < 0 ? ReasonColumn() : BuildColumn(slot)); }
        sheetColumns = columns;
    }

    /// <summary>
    /// One column's screen definition — a neutral descriptor (editor, alignment, width) which the
    /// control realises: the views stay reusable by a screen that is not this one.
    /// </summary>
    private SheetColumn BuildColumn(int s)
    {
        var spec = specs[s];
        var editor = EditorOf(spec);

        // The width the manager chose, else the column's own default.
        var width = widths.TryGetValue(spec.Key, out var chosen) ? chosen : DefaultWidth(spec);

        return new SheetColumn(
            Header: ColumnTitle(spec),
            Group: GroupTitle(spec.Group),
            Width: width,
            Align: AlignOf(spec),
            Editor: editor,
            HeaderLocked: editor == SheetEditor.None);
    }

    /// <summary>
    /// The reason column a stock change is explained in, beside Stock. Its width answers
    /// the manager's chosen widths like any column's.
    /// </summary>
    private SheetColumn ReasonColumn()
    {
        // The reason column stores its width under a key no column spec uses (On hand with an
        // empty qualifier), so it can be kept like any other column's width.
        double width = widths.TryGetValue(ReasonWidthKey, out var chosen) ? chosen : 160;
        return new SheetColumn(
            Header: localiser.Text(BulkEditGridStringKeys.GridColumnStockReason),
            Group: GroupTitle(BulkEditColumnGroup.Stock),
            Width: width,
            Align: SheetAlign.Start,
            Editor: SheetEditor.Choice,
            HeaderLocked: false);
    }

    /// <summary>The width key of the reason column, which has no spec of its own.</summary>
    private static readonly BulkEditColumnKey ReasonWidthKey = new(BulkEditColumn.OnHand, Guid.Empty);

    private static SheetEditor EditorOf(BulkEditColumnSpec spec)
    {
        // Derived or non-editable columns get no editor, and BuildColumn marks them read-only as a
        // result.
        if (spec.Derived ||
            BulkEditColumns.IsDerived(spec.Key.Column) ||
            spec.MayEdit == false)
        {
            return SheetEditor.None;
        }

        return spec.Kind switch
        {
            BulkEditValueKind.Text        => SheetEditor.Text,
            BulkEditValueKind.Money       => SheetEditor.Amount,
            BulkEditValueKind.Percent     => SheetEditor.Number,
            BulkEditValueKind.Quantity    => SheetEditor.Number,
            BulkEditValueKind.Flag        => SheetEditor.Tick,
            _                             => SheetEditor.Choice,
        };
    }

    private static SheetAlign AlignOf(BulkEditColumnSpec spec)
    {
        return spec.Kind switch
        {
            BulkEditValueKind.Money    => SheetAlign.End,
            BulkEditValueKind.Percent  => SheetAlign.End,
            BulkEditValueKind.Quantity => SheetAlign.End,
            BulkEditValueKind.Flag     => SheetAlign.Center,
            _                          => SheetAlign.Start,
        };
    }

    private static double DefaultWidth(BulkEditColumnSpec spec) => spec.Key.Column switch
    {
        BulkEditColumn.Category        => 140,
        BulkEditColumn.ShelfLocation   => 160,
        BulkEditColumn.PreferredSupplier => 205,
        BulkEditColumn.Description     => 170,
        BulkEditColumn.ReceiptName     => 90,
        BulkEditColumn.Kind            => 120,
        BulkEditColumn.Sku             or BulkEditColumn.Barcode or BulkEditColumn.SupplierCode => 200,
        _ => spec.Kind switch
        {
            BulkEditValueKind.Money    => 110,
            BulkEditValueKind.Percent  => 115,
            BulkEditValueKind.Quantity => 95,
            BulkEditValueKind.Flag     => 110,
            _                          => 150,
        },
    };

    /// <summary>A column panel row's tick: show the column the manager picked, at its place in the set.</summary>
    internal void ShowColumn(int s)
    {
        // New columns go in before the first shown index greater than their own. In a set still in
        // spec order this restores the column's natural place, but after a reorder it only
        // approximates it.
        if (s < 0 || s >= specCount || s == nameSpec || shown.Contains(s)) { return; }
        var at = shown.FindIndex(each => each > s);
        shown.Insert(at < 0 ? shown.Count : at, s);
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    /// <summary>A column panel row's tick: take the column off the shown set and off the screen.</summary>
    internal void HideColumn(int s)
    {
        // Name can never be hidden, and removing a column that is not shown does nothing. No save
        // or rebuild happens in either case.
        if (s == nameSpec || !shown.Remove(s)) { return; }
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    /// <summary>Drag a header cell onto another — the shown set's order is the screen's, preferences keep it.</summary>
    public void MoveColumn(int fromColumn, int toColumn)
    {
        if (fromColumn < 0 || fromColumn >= slots.Length || toColumn < 0 || toColumn >= slots.Length) { return; }
        // The reason column is tied to Stock and has no entry in shown, so it cannot be dragged.
        if (slots[fromColumn] < 0) { return; } // the reason column keeps its place
        var spec = slots[fromColumn];
        var from = shown.IndexOf(spec);
        // Dropped on the reason column, the drag lands on the column before it.
        var to = slots[toColumn] < 0 ? shown.IndexOf(slots[Math.Max(0, toColumn - 1)]) : shown.IndexOf(slots[toColumn]);
        if (from < 0 || to < 0 || from == to) { return; }
        shown.RemoveAt(from);
        shown.Insert(to, spec);
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    /// <summary>The column panel's Reset: back to the set it answers for, in its own order.</summary>
    public void ResetColumns() => SelectColumnSet(currentSet);
}
