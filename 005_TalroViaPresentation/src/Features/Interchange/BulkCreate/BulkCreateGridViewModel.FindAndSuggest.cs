/*
 * Keeps the bulk-create grid's product families, find filter, formula editing and name suggestions
 * in step with its row list. Apply, LeaveOutHeldBack and ToggleFold change rows or family specs,
 * then recompute which rows are visible and with what kind; a change to the option set also drops
 * ticks, verdicts and the undo and redo history. ComputeVisible turns the find text and the fold
 * states into the visible row indexes and row kinds that the sheet draws, and clamps the selection
 * to them. Formula checks and suggestions resolve column names against the shown columns. A typed
 * name starts a delayed, cancellable lookup whose answer counts only while its generation number
 * is still the latest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>
    /// Rebuilds the option rows under a head so they match change.Wanted, in the order given. An
    /// existing option whose coordinates are wanted again keeps its row object and key, so its
    /// cells survive. Example: old options red and blue, wanted [blue, green, blue]: blue is kept,
    /// green is added, the second blue is skipped and red is removed, giving (1 added, 1 removed, 1
    /// kept).
    /// </summary>
    public BulkCreateOptionsApplyResult Apply(int headRowKey, BulkCreateOptionsChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var headIndex = IndexOfKey(headRowKey);
        // Returns all zeros without touching anything when variants are not allowed, the key is
        // unknown, or the key belongs to an option rather than a product.
        if (!access.Variants || headIndex < 0 || rows[headIndex].IsOption)
        {
            return new BulkCreateOptionsApplyResult(0, 0, 0);
        }

        var head = rows[headIndex];
        var oldOptions = OptionsOfHead(head).ToList();
        // Coordinate keys are compared ordinally, so a wanted option matches an existing one only
        // when its key string is exactly equal.
        var byCoordinates = new Dictionary<string, BulkCreateRow>(StringComparer.Ordinal);
        foreach (var existing in oldOptions)
        {
            byCoordinates[CoordinateKey(existing.Coordinates)] = existing;
        }

        var newgroup = new List<BulkCreateRow>();
        var kept = new HashSet<int>();
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        var added = 0;
        foreach (var condition in change.Wanted)
        {
            var key = CoordinateKey(condition);
            // A coordinate set listed twice in the request is taken only once.
            if (!wanted.Add(key))
            {
                continue;
            }

            if (byCoordinates.TryGetValue(key, out var left))
            {
                newgroup.Add(left);
                kept.Add(left.Key);
            }
            else
            {
                // New options take fresh keys from the shared counter, belong to the head's family
                // and copy the condition's coordinates.
                newgroup.Add(new BulkCreateRow(nextKey++) { FamilyKey = head.Key, IsHead = false, Coordinates = [.. condition] });
                added++;
            }
        }

        var removedKeys = oldOptions.Where(each => !kept.Contains(each.Key)).Select(each => each.Key).ToHashSet();
        var oldKeys = oldOptions.Select(each => each.Key).ToHashSet();
        // Every old option is removed, kept ones included, and the new group is inserted directly
        // after the head. This also reorders kept options into the wanted order.
        rows.RemoveAll(each => oldKeys.Contains(each.Key));
        rows.InsertRange(rows.IndexOf(head) + 1, newgroup);
        // An empty group turns the head back into a plain row and forgets its family spec.
        if (newgroup.Count == 0)
        {
            head.FamilyKey = 0;
            head.IsHead = false;
            familySpecs.Remove(head.Key);
        }
        else
        {
            // The fold state from the previous spec carries over, so re-applying options does not
            // unfold a folded family.
            var kept0 = familySpecs.TryGetValue(head.Key, out var former) && former.Folded;
            head.FamilyKey = head.Key;
            head.IsHead = true;
            familySpecs[head.Key] = change.Spec with { Folded = kept0 };
        }

        // Verdicts for the head and the removed options are dropped, since they were computed for
        // the old family.
        tickedKeys.ExceptWith(removedKeys);
        allTicked = false;
        verdicts.Remove(head.Key);
        foreach (var key in removedKeys)
        {
            verdicts.Remove(key);
        }

        // The history is cleared because its steps refer to rows that may no longer exist.
        undo.Clear();
        redo.Clear();
        if (newgroup.Count > 0)
        {
            var sku = SpecOf("sku");
            // A family needs codes per option, so the sku column is shown if the sheet has it and
            // it is hidden.
            if (sku > 0 && !shown.Contains(sku))
            {
                ShowColumn(sku);
            }
        }

        Notify(nameof(AllRowsTicked));
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        AfterRowsChanged();
        // The toast appears only when something was added, and it reports the size of the whole
        // group, not just the additions.
        if (added > 0)
        {
            notifier?.Info(localiser.Text(
                BulkCreateOptionsStringKeys.DrawerLaidToast,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(newgroup.Count),
                    ["product"] = head.Cells[PlaceOf["name"]].Trim()
                }));
        }

        return new BulkCreateOptionsApplyResult(added, removedKeys.Count, kept.Count);
    }

    /// <summary>
    /// Only a family head with a spec can fold. Anything else, including an option or a position
    /// past the end, is ignored.
    /// </summary>
    public void ToggleFold(int visibleRow)
    {
        var row = RowAt(visibleRow);
        if (row is null || !row.IsHead || !familySpecs.TryGetValue(row.Key, out var spec))
        {
            return;
        }

        // Folding is stored in the spec. ComputeVisible reads it, and the draft saves it.
        familySpecs[row.Key] = spec with { Folded = !spec.Folded };
        RebuildVisible();
        SaveDraft();
    }

    /// <summary>The options of a head that carry an error of their own, which hold the family back.</summary>
    private List<BulkCreateRow> HeldBackOptions(int headRowKey)
        => rows.FirstOrDefault(each => each.Key == headRowKey && each.IsHead) is { } head
            ? OptionsOfHead(head).Where(option => HasOwnError(option.Key)).ToList()
            : new List<BulkCreateRow>();

    /// <summary>
    /// Returns zero when the key is not a head, because HeldBackOptions then yields an empty list.
    /// </summary>
    public int CountHeldBackOptions(int headRowKey)
    {
        return HeldBackOptions(headRowKey).Count;
    }

    /// <summary>
    /// Removes from the sheet the options that have errors of their own, and returns how many were
    /// removed. The head stays a head even if no options remain.
    /// </summary>
    public int LeaveOutHeldBack(int headRowKey)
    {
        var clear = HeldBackOptions(headRowKey);
        if (clear.Count == 0)
        {
            return 0;
        }

        var keys = clear.Select(each => each.Key).ToHashSet();
        rows.RemoveAll(each => keys.Contains(each.Key));
        tickedKeys.ExceptWith(keys);
        allTicked = false;
        // Only the head's verdict is dropped here. The removed options leave with their rows,
        // while their ticks are cleared on the line above.
        verdicts.Remove(headRowKey);
        undo.Clear();
        redo.Clear();
        Notify(nameof(AllRowsTicked));
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        AfterRowsChanged();
        return clear.Count;
    }

    /// <summary>
    /// Unfolds the family of an option row so that the row can appear in the visible list. Plain
    /// rows, heads and options of unfolded families leave everything as it is.
    /// </summary>
    private void UnfoldFor(BulkCreateRow row)
    {
        if (row.IsOption && familySpecs.TryGetValue(row.FamilyKey, out var spec) && spec.Folded)
        {
            familySpecs[row.FamilyKey] = spec with { Folded = false };
            ComputeVisible();
            sheet.RaiseReset();
        }
    }

    public string FindText
    {
        get => findText;
        set => FindInSet(value);
    }

    /// <summary>
    /// Null counts as empty, and surrounding blanks are trimmed, so typing only a trailing space
    /// does not rebuild the view.
    /// </summary>
    public void FindInSet(string text)
    {
        var typed = (text ?? string.Empty).Trim();
        if (string.Equals(findText, typed, StringComparison.Ordinal))
        {
            return;
        }

        findText = typed;
        RebuildVisible();
    }

    /// <summary>
    /// Recomputes the visible rows, then tells the sheet, the footer and the cell bar, which all
    /// read the new list.
    /// </summary>
    private void RebuildVisible()
    {
        ComputeVisible();
        sheet.RaiseReset();
        Notify(nameof(FooterSelection));
        NotifyCellBar();
    }

    private void ClearFind()
    {
        findText = string.Empty;
        // A null visible list stands for every row in order, as ComputeVisible also uses it.
        visibleRows = null;
        Notify(nameof(FindText));
    }

    /// <summary>
    /// Produces visibleRows, the row indexes to draw, and kinds, one entry per visible row.
    /// Families are rebuilt first, so that heads and options agree with the row list.
    /// </summary>
    private void ComputeVisible()
    {
        RebuildFamilies();
        // The find text is lowercased and split on spaces and tabs into tokens; runs of blanks
        // give no empty tokens.
        var tokens = findText.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var folding = familySpecs.Values.Any(spec => spec.Folded);
        // With no tokens and nothing folded, every row is shown, and the kinds are read straight
        // from row order.
        if (tokens.Length == 0 && !folding)
        {
            visibleRows = null;
            kinds = headRows.Count == 0 ? [] : KindsOfEveryRow();
        }
        else
        {
            var rowsShown = new List<int>(rows.Count);
            var rowKinds = new List<SheetRowKind>(rows.Count);
            // Maps each row key to its position, so options found through their head can be placed
            // by index.
            var indexes = new Dictionary<int, int>(rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                indexes[rows[i].Key] = i;
            }

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.FamilyKey == 0)
                {
                    // Rows outside any family are shown when they match, or always when there is
                    // no find text.
                    if (tokens.Length == 0 || MatchesFind(row, tokens))
                    {
                        rowsShown.Add(i);
                        rowKinds.Add(SheetRowKind.Plain);
                    }

                    continue;
                }

                // Options are skipped in the main pass. Each one is added right after its head
                // below, or left out when the head is folded.
                if (!row.IsHead)
                {
                    continue;
                }

                // A matching head brings all its options with it. Otherwise only matching options
                // are shown, and the head is shown whenever at least one of them matches.
                var headFinds = tokens.Length == 0 || MatchesFind(row, tokens);
                var options = OptionsOfHead(row)
                    .Where(option => headFinds || MatchesFind(option, tokens))
                    .ToList();
                if (!headFinds && options.Count == 0)
                {
                    continue;
                }

                var folded = familySpecs.TryGetValue(row.FamilyKey, out var family) && family.Folded;
                rowsShown.Add(i);
                rowKinds.Add(folded ? SheetRowKind.FamilyHeadCollapsed : SheetRowKind.FamilyHead);
                // A folded head is drawn collapsed, and none of its options are listed, even ones
                // that match.
                if (folded)
                {
                    continue;
                }

                for (var o = 0; o < options.Count; o++)
                {
                    rowsShown.Add(indexes[options[o].Key]);
                    // The last shown option gets the closing kind. Example: a head with three
                    // options where only the second matches shows the head, then that one option
                    // as FamilyOptionLast.
                    rowKinds.Add(o == options.Count - 1 ? SheetRowKind.FamilyOptionLast : SheetRowKind.FamilyOption);
                }
            }

            visibleRows = [.. rowsShown];
            kinds = [.. rowKinds];
        }

        // The selection and the active row are clamped to the new visible range. Column -1 is
        // allowed, the column OnNameEdited treats as the name. With no visible rows, the selection
        // collapses to row 0, column -1.
        var lastRow = VisibleCount - 1;
        var lastColumn = slots.Length - 1;
        selection = lastRow < 0
            ? SheetRange.Single(0, -1)
            : new SheetRange(
                Math.Clamp(selection.Row1, 0, lastRow),
                Math.Clamp(selection.Column1, -1, lastColumn),
                Math.Clamp(selection.Row2, 0, lastRow),
                Math.Clamp(selection.Column2, -1, lastColumn));
        activeRow = Math.Clamp(activeRow, 0, Math.Max(0, lastRow));
    }

    /// <summary>
    /// Marks each row by its place in row order. An option is the last of its family when the next
    /// row is missing, is a head, or belongs to another family.
    /// </summary>
    private SheetRowKind[] KindsOfEveryRow()
    {
        var result = new SheetRowKind[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            result[i] = row.FamilyKey == 0
                ? SheetRowKind.Plain
                : row.IsHead
                    ? SheetRowKind.FamilyHead
                    : (i + 1 < rows.Count && rows[i + 1].FamilyKey == row.FamilyKey && !rows[i + 1].IsHead
                        ? SheetRowKind.FamilyOption
                        : SheetRowKind.FamilyOptionLast);
        }

        return result;
    }

    /// <summary>Whether a row matches the find text by its name, code and
    ///  barcode; an option goes by the name of the product it belongs to with
    ///  its option values, so finding "shirt" finds its options.</summary>
    private bool MatchesFind(BulkCreateRow row, string[] tokens)
    {
        var name = row.Cells[PlaceOf["name"]];
        var sku = row.Cells[PlaceOf["sku"]];
        var barcode = row.Cells[PlaceOf["barcode"]];
        // An option has no name of its own to match. It uses its head's name followed by its
        // coordinate values, for example "shirt red".
        if (row.IsOption && HeadOf(row) is { } head)
        {
            name = (head.Cells[PlaceOf["name"]] + " " +
                    string.Join(' ', row.Coordinates.Select(each => each.Value))).Trim();
        }

        // A row whose name, code and barcode are all empty never matches, so blank rows disappear
        // while a find is active.
        if (name.Length == 0 && sku.Length == 0 && barcode.Length == 0)
        {
            return false;
        }

        var folded = name.ToLowerInvariant();
        // The lowercased name is also passed split into words, while the code, barcode and name
        // together form the whole text the tokens are matched against.
        var code = (folded + " " + sku + " " + barcode).ToLowerInvariant();
        return BulkEditSearchIndex.MatchesText(code, BulkEditSearchIndex.WordsOf(folded), tokens);
    }

    /// <summary>
    /// Created on first use and kept for the life of the view model.
    /// </summary>
    public ISheetFormulaHelp FormulaHelp =>
        formulaHelp ??= new FormulaHelpAnswers(this);

    /// <summary>Whether the column may hold a formula: a numeric column that is
    ///  not derived.</summary>
    private bool TakesFormula(int spec)
    {
        var column = specs[spec];
        return column is not null && column.Kind == Application.Interchange.BulkCreate.BulkCreateCellKind.Quantity && !column.Derived;
    }

    /// <summary>Whether a formula may name the column: a numeric column that is
    ///  not derived, or the pack size.</summary>
    private bool CanBeReferenced(int spec)
    {
        var column = specs[spec];
        // The pack size column can be named even though it does not take formulas, and even when
        // it is derived or not a quantity.
        return column is not null && ((!column.Derived && column.Kind == Application.Interchange.BulkCreate.BulkCreateCellKind.Quantity) ||
                                      column.Part == Application.Interchange.BulkCreate.BulkCreatePackPart.Size);
    }

    /// <summary>The names by which a formula may name a column: its title and,
    ///  for the prices, an alias.</summary>
    private IEnumerable<string> ReferenceNames(int spec)
    {
        // The localised column title always comes first, and the three price columns add a second,
        // alias name.
        yield return BulkCreateStringKeys.ColumnTitleText(localiser, specs[spec].Id);
        switch (specs[spec].Id)
        {
            case "price":
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasSellingPrice);
                break;
            case MinPriceId:
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasMinimumPrice);
                break;
            case "cost":
                yield return localiser.Text(BulkEditGridStringKeys.FormulaAliasCostPrice);
                break;
        }
    }

    /// <summary>The shown spec a name in a formula refers to, by its title or
    ///  its alias, or −1.</summary>
    private int ReferenceSpec(string name)
    {
        // Names are compared through BulkEditFormula.Key, in both directions. Only shown columns
        // are searched, and the first match in shown order wins.
        var key = BulkEditFormula.Key(name);
        foreach (var spec in shown)
        {
            if (!CanBeReferenced(spec))
            {
                continue;
            }

            foreach (var alias in ReferenceNames(spec))
            {
                if (BulkEditFormula.Key(alias) == key)
                {
                    return spec;
                }
            }
        }

        return -1;
    }

    /// <summary>The figure a column of a row gives a formula: a positive whole
    ///  pack size, or a positive number; null for whatever does not read as
    ///  one.</summary>
    private decimal? SourceFigure(BulkCreateRow row, int spec)
    {
        // The text read is the cell's effective text, then normalised as a quantity before parsing
        // with the invariant culture.
        var text = EffectiveText(row, placeOfSpec[spec]);
        if (specs[spec].Part == Application.Interchange.BulkCreate.BulkCreatePackPart.Size)
        {
            // Pack size must be a plain whole number: NumberStyles.None rejects signs, separators
            // and decimal points, so "12" gives 12, while "1.5", "-2" and "0" give null.
            return long.TryParse(BulkCreateCellText.Normalise(Application.Interchange.BulkCreate.BulkCreateCellKind.Quantity, text, currency),
                       System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var units) && units > 0
                ? units
                : null;
        }

        // Other columns accept a decimal point but no sign or grouping, and must be above zero.
        return decimal.TryParse(BulkCreateCellText.Normalise(Application.Interchange.BulkCreate.BulkCreateCellKind.Quantity, text, currency),
                   System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var direct) && direct > 0
            ? direct
            : null;
    }

    /// <summary>The hint for a formula fault; an unknown name lists every shown
    ///  column a formula may name.</summary>
    private string FaultText(FormulaFault fault)
    {
        var names = new List<string>();
        foreach (var spec in shown)
        {
            if (CanBeReferenced(spec))
            {
                names.Add(BulkCreateStringKeys.ColumnTitleText(localiser, specs[spec].Id));
            }
        }

        var list = string.Join(", ", names);
        // An unreadable formula gets an example built from the first column that can be named.
        // With none, the braces are left empty.
        return fault.Kind == FormulaFaultKind.UnknownColumn
            ? localiser.Text(BulkEditGridStringKeys.FormulaUnknownColumn, new Dictionary<string, string>(StringComparer.Ordinal)
                { ["name"] = fault.Name, ["names"] = list })
            : localiser.Text(BulkEditGridStringKeys.FormulaUnreadable, new Dictionary<string, string>(StringComparer.Ordinal)
                { ["example"] = "{" + (names.Count > 0 ? names[0] : list) + "}+8%" });
    }

    private SheetFormulaState CheckFormulaText(int column, string text, int caret)
    {
        // Gives no formula state for a column outside the slots, for a column that does not take
        // formulas, or for text that BulkEditFormula does not treat as a formula.
        if (column < 0 || column >= slots.Length || !TakesFormula(slots[column]) || !BulkEditFormula.IsFormula(text))
        {
            return SheetFormulaState.None;
        }

        // Checks every reference, treating a name as known when ReferenceSpec finds a shown column
        // for it.
        var check = BulkEditFormula.Check(text, name => ReferenceSpec(name) >= 0);
        var open = -1;
        // While the caret is inside a reference that is not yet closed, open holds the position
        // just before its name starts.
        if (BulkEditFormula.Typing(text, caret) is { Closed: false } typing)
        {
            open = typing.Start - 1;
        }

        var spans = new List<SheetFormulaSpan>(check.Spans.Count);
        foreach (var span in check.Spans)
        {
            // The broken span starting at that position is the reference still being typed, so it
            // is not shown as an error.
            if (span.Kind == FormulaSpanKind.Broken && span.Start == open)
            {
                continue;
            }

            spans.Add(new SheetFormulaSpan(span.Start, span.Length,
                span.Kind == FormulaSpanKind.Resolved ? SheetFormulaTone.Reference : SheetFormulaTone.Error));
        }

        string? hint = null;
        // An unreadable-formula hint waits until the open reference is closed. An unknown-name
        // hint shows at once.
        if (check.Fault is { } fault && (open < 0 || fault.Kind != FormulaFaultKind.Unreadable))
        {
            hint = FaultText(fault);
        }

        return new SheetFormulaState(spans, hint);
    }

    private SheetSuggestions? SuggestFormulaNames(int column, string text, int caret)
    {
        // Offers names only while the caret is inside a reference in a formula column; otherwise
        // it returns null.
        if (column < 0 || column >= slots.Length || !TakesFormula(slots[column]) ||
            BulkEditFormula.Typing(text, caret) is not { } typing)
        {
            return null;
        }

        var spec = slots[column];
        var offer = new List<string>();
        foreach (var other in shown)
        {
            // The column being edited is left out, so a formula is not offered its own column.
            // Only titles are offered, not aliases.
            if (other != spec && CanBeReferenced(other))
            {
                offer.Add(BulkCreateStringKeys.ColumnTitleText(localiser, specs[other].Id));
            }
        }

        var matches = BulkEditFormula.Suggest(typing.Typed, offer);
        // The match replaces the typed span and is closed with "}". An empty match list gives null
        // rather than an empty list.
        return matches.Count == 0 ? null : new SheetSuggestions(typing.Start, typing.End, matches, "}");
    }

    /// <summary>
    /// True both when a near match is raised and when it was skipped, but only a raised one can be
    /// answered as the same product.
    /// </summary>
    public bool ShowsNearChoices => StateOfActiveName() != NearState.None;

    public bool CanChooseSameProduct => StateOfActiveName() == NearState.Raised;

    public string NearSameText => localiser.Text(BulkCreateStringKeys.NearChoiceSame);

    public string NearDifferentText => localiser.Text(BulkCreateStringKeys.NearChoiceDifferent);

    public string NearChoicesName => localiser.Text(BulkCreateStringKeys.NearChoicesName);

    public void ChooseSameProduct()
    {
        ChooseNear(Application.Interchange.BulkCreate.BulkCreateNearChoice.SameProduct);
    }

    public void ChooseDifferentProduct()
    {
        ChooseNear(Application.Interchange.BulkCreate.BulkCreateNearChoice.DifferentProduct);
    }

    /// <summary>Records the answer to a near match on the active row's name,
    ///  with the name it was given about, and checks the sheet again.</summary>
    private void ChooseNear(Application.Interchange.BulkCreate.BulkCreateNearChoice choice)
    {
        // Does nothing unless a near state is showing and the active row is a product rather than
        // an option.
        if (StateOfActiveName() == NearState.None || RowAt(activeRow) is not { IsOption: false } row)
        {
            return;
        }

        row.NearChoice = choice;
        // The folded name is stored with the answer, so the answer lapses once the name changes.
        row.NearChoiceName = NameFold(row);
        NotifyCellBar();
        SaveDraft();
        ScheduleCheck();
        sheet.RaiseInvalidated();
    }

    /// <summary>How the active row's name stands next to a product already on
    ///  file, and so whether an answer is asked for.</summary>
    private NearState StateOfActiveName()
    {
        // No near state while a cell column is active (column 0 or above), for option rows, or
        // before the row has a verdict.
        if (activeColumn >= 0 || RowAt(activeRow) is not { IsOption: false } row ||
            !verdicts.TryGetValue(row.Key, out var verdict))
        {
            return NearState.None;
        }

        var chosen = row.NearChoice != Application.Interchange.BulkCreate.BulkCreateNearChoice.None &&
                     row.NearChoiceName == NameFold(row);
        // The first name problem in verdict order decides. A skipped near check shows even if
        // answered; a raised one hides once answered for the current name.
        foreach (var vc in verdict.Cells)
        {
            if (vc.ColumnId != "name")
            {
                continue;
            }

            if (vc.ProblemKey == "bulk-create.near.skipped")
            {
                return NearState.Skipped;
            }

            if (vc.ProblemKey == "bulk-create.near.name-in-shop" && !chosen)
            {
                return NearState.Raised;
            }
        }

        return NearState.None;
    }

    /// <summary>The name the answer was given about: the row's name, folded.
    ///  The answer is to a difference between names, so it holds only while the
    ///  name is this one.</summary>
    private static string NameFold(BulkCreateRow data)
    {
        return Application.Interchange.Products.ImportText.Fold(data.Cells[PlaceOf["name"]]);
    }

    /// <summary>The answer the row's name carries — and none once the name is
    ///  not the one it was given about, so a name turned into another is asked
    ///  about again rather than answered by what was typed before.</summary>
    private static Application.Interchange.BulkCreate.BulkCreateNearChoice EffectiveNearChoice(BulkCreateRow row)
    {
        // Option rows never carry an answer; they take their name from the head.
        if (row.NearChoice == Application.Interchange.BulkCreate.BulkCreateNearChoice.None || row.IsOption)
        {
            return Application.Interchange.BulkCreate.BulkCreateNearChoice.None;
        }

        // Reading a stale answer also clears it on the row, so it is not reused if the name is
        // typed back.
        if (row.NearChoiceName != NameFold(row))
        {
            row.NearChoice = Application.Interchange.BulkCreate.BulkCreateNearChoice.None;
            row.NearChoiceName = string.Empty;
            return Application.Interchange.BulkCreate.BulkCreateNearChoice.None;
        }

        // The null fallback means a missing stored choice reads as None.
        return row.NearChoice ?? Application.Interchange.BulkCreate.BulkCreateNearChoice.None;
    }

    /// <summary>The names, barcodes and codes the sheet's other filled rows already hold, so a
    ///  suggestion never offers an item the sheet is making anyway.</summary>
    private BulkCreateTakenItems ItemsHeldExcept(int rowKey)
    {
        // Blank rows and the row being looked up are left out, and empty cells drop from each
        // list.
        var others = rows.Where(each => each.Key != rowKey && !each.IsBlank).ToList();
        List<string> Texts(string id) => others.Select(each => each.Cells[PlaceOf[id]]).Where(text => text.Length > 0).ToList();
        return new BulkCreateTakenItems(Texts("name"), Texts("barcode"), Texts("sku"));
    }

    private string NearWarningText(Application.Interchange.BulkCreate.BulkCreateCellVerdict verdict)
    {
        return localiser.Text(BulkCreateStringKeys.RuleNearInShop, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = BulkCreateExistingText.Part(verdict.Detail, 0),
            ["details"] = BulkCreateExistingText.Details(localiser, formatter, currency, verdict.Detail, ", ")
        });
    }

    /// <summary>
    /// Created on first use. SuggestionsOpen checks the field directly, so reading it does not
    /// create the model.
    /// </summary>
    public BulkCreateSuggestionModel Suggestions =>
        suggestions ??= new BulkCreateSuggestionModel(localiser, formatter, currency);

    /// <summary>Whether the name suggestions are showing.</summary>
    public bool SuggestionsOpen => suggestions is not null && suggestions.IsOpen;

    /// <summary>Sets the lookup that suggests products for a typed name; none
    ///  turns the suggestions off.</summary>
    public void UseLibrarySuggestions(Func<BulkCreateSuggestRequest, CancellationToken, Task<BulkCreateSuggestCall>>? find)
    {
        // Clearing the lookup also cancels any request in flight.
        suggestFromLibrary = find;
        if (find is null)
        {
            CancelSuggestions();
        }
    }

    /// <summary>Looks a typed product name up against the shop's own products.
    ///  It waits a moment first, so a name being typed is looked up once, not
    ///  on every key.</summary>
    public void OnNameEdited(int row, int column, string text)
    {
        var typed = (text ?? string.Empty).Trim();
        // No lookup when no lookup is set, while the sheet is not prepared or is refused, outside
        // the name column, for fewer than three typed characters, for a missing row, or when the
        // text equals the stored name. For example, "ab" only closes the suggestions.
        if (suggestFromLibrary is null || !prepared || refusal is not null || column != -1 || typed.Length < 3 ||
            RowAt(row) is not { } data || string.Equals(typed, data.Cells[PlaceOf["name"]].Trim(), StringComparison.Ordinal))
        {
            CancelSuggestions();
            return;
        }

        // Each new keystroke cancels the previous wait and takes a new generation, so only the
        // last request can show results.
        suggestions?.Dismiss();
        suggestPending?.Cancel();
        var cancel = new CancellationTokenSource();
        suggestPending = cancel;
        var mine = ++suggestGeneration;
        // Started without awaiting, and SuggestAsync handles its own failures.
        _ = SuggestAsync(mine, row, data.Key, typed, suggestFromLibrary, cancel.Token);
    }

    /// <summary>Forgets any request still waiting and closes the
    ///  suggestions.</summary>
    public void CancelSuggestions()
    {
        // Raising the generation drops a result that arrives after this call, even from a lookup
        // that ignores its token.
        suggestGeneration++;
        suggestPending?.Cancel();
        suggestPending = null;
        suggestions?.Dismiss();
    }

    /// <summary>Takes the suggestion at a place in the open list into its row as one undoable
    ///  step: a product the shop already has gives the row its name and answers the near question
    ///  "same product"; a library suggestion gives the name and the columns it fills. The sheet's
    ///  edit is ended first, so committing the typed text cannot overwrite the chosen words.</summary>
    public void AcceptSuggestion(int index, Action endEdit)
    {
        ArgumentNullException.ThrowIfNull(endEdit);
        var list = Suggestions;
        // The list remembers the key of the row it was opened for. If that row has since been
        // removed, the suggestions close without editing.
        var at = IndexOfKey(list.RowKey);
        var edits = new List<(int Row, int Place, string Text)>();
        // A product already on file is tried first, before a library suggestion at the same index.
        var existing = list.TryTakeExisting(index, out var product) ? product : null;
        if (at < 0)
        {
            CancelSuggestions();
            return;
        }

        if (existing is not null)
        {
            edits.Add((at, SpecOf("name"), existing.Name));
        }
        else if (list.TryTake(index, out var picked) && picked is not null)
        {
            edits.Add((at, SpecOf("name"), picked.Name));
            foreach (var (id, text) in picked.Fill)
            {
                // A library fill skips the name, which is already set above, any id with no
                // column, and empty texts.
                if (id != "name" && SpecOf(id) is var spec and >= 0 && text.Length > 0)
                {
                    edits.Add((at, spec, text));
                }
            }
        }
        else
        {
            // An index that matches nothing leaves the sheet and the open list as they are.
            return;
        }

        // The edit ends before the cells are written, then all edits go in through ApplyCellTexts
        // as one step.
        endEdit();
        CancelSuggestions();
        ApplyCellTexts(edits);
        // The answer is recorded after the edits, so its folded name is read from the row as the
        // edits left it and matches NameFold.
        if (existing is not null)
        {
            rows[at].NearChoice = Application.Interchange.BulkCreate.BulkCreateNearChoice.SameProduct;
            rows[at].NearChoiceName = NameFold(rows[at]);
        }
    }

    private async Task SuggestAsync(int mine, int row, int rowKey, string typed,
        Func<BulkCreateSuggestRequest, CancellationToken, Task<BulkCreateSuggestCall>> find, CancellationToken token)
    {
        try
        {
            // The pause is cancellable, so a newer keystroke ends this call before any lookup is
            // built.
            await Task.Delay(PauseMilliseconds, token).ConfigureAwait(true);
            // The request is built after the pause, so it sees the sheet's other items as they are
            // at that moment.
            var request = new BulkCreateSuggestRequest(typed,
                [.. shown.Select(spec => specs[spec].Id)], 3,
                ItemsHeldExcept(rowKey), access.Variants);
            // The lookup runs on the thread pool. ConfigureAwait(true) brings the rest back to the
            // captured context, where the view model's state is read and changed.
            var call = await Task.Run(() => find(request, token), token).ConfigureAwait(true);
            // The answer is dropped if a newer request started, this one was cancelled, or the row
            // at that position now holds a different key.
            if (mine != suggestGeneration || token.IsCancellationRequested || RowAt(row) is not { } current || current.Key != rowKey)
            {
                return;
            }

            // A guarded call that did not execute, a missing result, or an empty answer all close
            // the list.
            if (call.Verdict != Application.Security.GuardVerdict.Executed || call.Result is not { } answer ||
                (answer.Suggestions.Count == 0 && answer.ExistingMatches.Count == 0))
            {
                Suggestions.Dismiss();
                return;
            }

            Suggestions.Offer(row, rowKey, answer.Suggestions, answer.ExistingMatches);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Other failures close the list only if this request is still the latest. A
            // cancellation ends silently.
            if (mine == suggestGeneration)
            {
                Suggestions.Dismiss();
            }
        }
    }
}
