using System.Text;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The grid a shop builds products in. It keeps at least <see cref="BlockSize"/>
/// rows and grows by another block when more are needed.
/// </summary>
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>One Profit cell. A folded family's head shows the family's
    /// profit; any other head shows its own in italics, and a loss stands
    /// out.</summary>
    private SheetCell ProfitCell(BulkCreateRow data, SheetCellFlags flags)
    {
        if (data.IsHead && familySpecs.TryGetValue(data.FamilyKey, out var family) && family.Folded)
        {
            return FoldedProfitCell(data, flags);
        }

        // Price and cost are read as they display, so a guessed value the shop has not typed still
        // counts toward the profit.
        var price = MoneyOf(EffectiveText(data, PlaceOf["price"]));
        var cost = MoneyOf(EffectiveText(data, PlaceOf["cost"]));
        // An unreadable or empty price or cost gives no profit, and the cell is left blank and
        // muted rather than showing zero.
        if (BulkEditProfit.Of(price, cost) is not { } each)
        {
            return new SheetCell(string.Empty, flags | SheetCellFlags.Muted, null);
        }

        // A loss is shown as a minus sign before the positive amount, so the formatter only ever
        // sees a non-negative sum. A profit of -3.50 becomes 0 - (-3.50) = 3.50 and reads "−3.50".
        var text = each.IsNegative
            ? "−" + formatter.AmountPlain(Money.Zero(each.Currency) - each)
            : formatter.AmountPlain(each);

        // A head that is not folded shows its own figure in italics and muted, so it reads apart
        // from its variants' figures.
        if (data.IsHead)
        {
            return new SheetCell(text, flags | SheetCellFlags.Italic | SheetCellFlags.Muted, null);
        }

        if (each.IsNegative)
        {
            return new SheetCell(text, flags | SheetCellFlags.Strong | SheetCellFlags.ToneNegative, null);
        }

        // A profit of exactly zero stays muted with no tone; only a profit above zero takes the
        // positive tone.
        return new SheetCell(
            text,
            each.ScaledUnits == 0 ? flags | SheetCellFlags.Muted : flags | SheetCellFlags.Muted | SheetCellFlags.TonePositive,
            null);
    }

    private Money? MoneyOf(string? cell)
    {
        // The cell is normalised first, so the parse below only ever sees the plain invariant form
        // with a point for decimals. A sign is not allowed, so a negative entry gives no amount.
        var text = BulkCreateCellText.Normalise(BulkCreateCellKind.Amount, cell, currency);
        if (text.Length == 0 || !decimal.TryParse(
                text, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            return null;
        }

        // An amount Money cannot hold gives no value rather than an exception while the grid
        // draws.
        try
        {
            return Money.FromDecimal(amount, currency);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A row's rates are the percentage in its own tax column, or, left empty,
    /// the rate its category's last level pays. A tax cell that reads as no
    /// rate gives none.
    /// </summary>
    private IReadOnlyList<TaxRate> RatesOf(BulkCreateRow data)
    {
        var percent = EffectiveText(data, PlaceOf["tax_group"]);
        // A rate written in the row's own tax column wins over the category's rate.
        if (BulkEditTaxRate.TryRead(percent, out var rate))
        {
            return [TaxRate.FromPercent(rate)];
        }

        // A tax cell that holds text but no readable rate gives no rates at all, not the
        // category's rate, so a deliberate entry is never overridden.
        if (percent.Trim().Length > 0)
        {
            return [];
        }

        var category = EffectiveText(data, PlaceOf["category"]);
        // Only the last level of a path such as "Drinks > Tea" counts, here "Tea", and the lookup
        // is made on its folded form.
        var separator = category.LastIndexOf('>');
        var leaf = (separator >= 0 ? category[(separator + 1)..] : category).Trim();
        return leaf.Length > 0 && categoryTaxes.TryGetValue(ImportText.Fold(leaf), out var categoryRate)
            ? [TaxRate.FromPercent(categoryRate)]
            : [];
    }

    public void SetSelection(SheetRange range, int row, int column)
    {
        selection = range;
        activeRow = row;
        activeColumn = column;
        // A range with more than one row is a drag selection, so only a single-row selection grows
        // the grid.
        if (range.Bottom <= range.Top)
        {
            // A single cell is where the shop is typing, so the grid carries on
            // through the rows it already has.
            ExtendIfAtEnd(Math.Max(row, range.Bottom));
        }
        Notify(nameof(FooterSelection));
        NotifyCellBar();
    }

    public void CommitText(int row, int column, string text, SheetRange? range)
    {
        var target = range ?? SheetRange.Single(row, column);
        // When the text does not work out for the target, nothing is written and no undo step is
        // opened.
        if (!TryWorkOutAmounts(target, text, out var amountOf))
        {
            return;
        }

        // Each commit is wrapped in its own step so one undo takes back the whole range at once.
        BeginStep();
        WriteRange(target, amountOf);
        EndStep();
    }

    /// <summary>
    /// What a commit writes into each cell of its target: the text as typed, a sum such as "120+8%"
    /// worked out in a figure column, or, for a formula, the figure it works out to from the row's
    /// own named columns, written only into columns that take a formula. False when the formula does
    /// not read or names a column no shown column answers to, so nothing is written.
    /// </summary>
    private bool TryWorkOutAmounts(SheetRange target, string text, out Func<int, int, string?> amountOf)
    {
        var profile = formatter.Profile;
        if (!BulkEditFormula.IsFormula(text))
        {
            // A sum that does not work out is written as typed, so the check can say what is wrong with it.
            amountOf = (_, column) => column >= 0 && column < slots.Length
                && specs[slots[column]].Kind is BulkCreateCellKind.Amount or BulkCreateCellKind.Quantity or BulkCreateCellKind.WholeNumber
                && AmountExpression.IsExpression(text.Trim())
                && AmountExpression.TryEvaluate(text, profile, false, TalroVia.Core.Formatting.FormatProfile.MaximumDisplayDecimals, out var sum)
                    ? sum.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : text;
            return true;
        }

        if (BulkEditFormula.Check(text, name => ReferenceSpec(name) >= 0).Fault is not null)
        {
            amountOf = (_, _) => null;
            return false;
        }

        amountOf = (row, column) =>
        {
            // A row whose named figures do not read is left as it is.
            if (column < 0 || column >= slots.Length || !TakesFormula(slots[column]) || RowAt(row) is not { } data)
            {
                return null;
            }

            var filled = BulkEditFormula.Fill(text, name => SourceFigure(data, ReferenceSpec(name)), profile.DecimalSeparator);
            return filled is not null && AmountExpression.TryEvaluate(filled, profile, false, TalroVia.Core.Formatting.FormatProfile.MaximumDisplayDecimals, out var value)
                ? value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
        };
        return true;
    }

    /// <summary>
    /// Turns a tick-box with a single click. It writes the ordinary word, so
    /// the column it produces is the one a spreadsheet holds and a value written
    /// out by hand still toggles.
    /// </summary>
    public void ToggleTick(int row, int column)
    {
        var data = RowAt(row);
        // Column -1 is the pinned name column, and it is refused here, so the tick box never
        // toggles the name.
        if (data is null || column < 0 || column >= slots.Length)
        {
            return;
        }

        var spec = slots[column];
        // A cell that does not read as on is set to the tick word, so any other value, an empty
        // one included, ends up ticked.
        CommitText(
            row,
            column,
            IsOn(specs[spec], data.Cells[placeOfSpec[spec]]) ? DefaultNo : DefaultTick,
            null);
    }

    /// <summary>Empties the given range. Emptying every column of a row empties
    /// the row: the next load then settles it again from its siblings instead of
    /// leaving a stale verdict behind.</summary>
    public void Clear(SheetRange range)
    {
        // A range that starts at the pinned column and runs to the last slot covers the whole row.
        // Only then are the cells with no slot, the hidden ones, reset too.
        var whole = range.Left <= -1 && range.Right >= slots.Length - 1;
        var edited = new Dictionary<int, HashSet<int>>();
        BeginStep();
        for (var row = range.Top; row <= range.Bottom; row++)
        {
            if (RowAt(row) is not { } data)
            {
                continue;
            }

            if (whole)
            {
                for (var place = 0; place < data.Cells.Length; place++)
                {
                    ResetCell(edited, data, place);
                }
                continue;
            }

            for (var column = Math.Max(range.Left, -1); column <= Math.Min(range.Right, slots.Length - 1); column++)
            {
                // Column -1 maps to spec 0, the name.
                ResetCell(edited, data, placeOfSpec[column < 0 ? 0 : slots[column]]);
            }
        }

        // Rows are settled once, after every cell is reset, so a row is never settled against a
        // half-cleared state.
        SettleEdited(edited);
        EndStep();
    }

    /// <summary>Gives one cell back to its column's starting value, so what the
    /// shop cleared a column back to is what a fresh batch holds and what the
    /// settle still reads as untouched.</summary>
    private void ResetCell(
        Dictionary<int, HashSet<int>> edited, BulkCreateRow data, int place)
    {
        var column = BulkCreateColumns.All[place];
        // Derived columns and cells the row may not edit keep their values.
        if (column.Derived || !MayEditPlace(data, place))
        {
            return;
        }

        var text = DefaultOf(column.Id);
        // A cell already at its starting state with no flags records nothing, so clearing an empty
        // cell leaves no undo entry.
        if (StateOf(data, place) == new CellState(text, false, false, false))
        {
            return;
        }

        // All three flags are cleared, so the settle reads the cell as untouched, not as something
        // the shop chose.
        Put(data, place, text, filled: false, cleared: false, typed: false);
        if (!edited.TryGetValue(data.Key, out var places))
        {
            places = [];
            edited[data.Key] = places;
        }

        places.Add(place);
    }

    public void Fill(SheetRange source, SheetRange target)
    {
        BeginStep();
        WriteRange(target, (row, column) =>
        {
            // Mod wraps both ways, so the source repeats across the target even when the target
            // starts above or left of the source. Two source rows filled into five target rows
            // give source rows 0,1,0,1,0.
            var sourceRow = source.Top + Mod(row - target.Top, source.RowCount);
            var sourceColumn = source.Left + Mod(column - target.Left, source.ColumnCount);
            return TextAt(sourceRow, sourceColumn);
        });
        EndStep();
    }

    public void FillDown()
    {
        var range = selection;
        // With several rows selected, the top row is copied into the rows below it. With one row,
        // the row above is copied down into it, and on the first row there is nothing above, so
        // nothing happens.
        if (range.RowCount > 1)
        {
            Fill(new SheetRange(range.Top, range.Left, range.Top, range.Right), new SheetRange(range.Top, range.Left, range.Bottom, range.Right));
        }
        else if (range.Top > 0)
        {
            Fill(new SheetRange(range.Top - 1, range.Left, range.Top - 1, range.Right), range);
        }
    }

    public void FillSelection(string text)
    {
        BeginStep();
        WriteRange(selection, (_, _) => text);
        EndStep();
    }

    /// <summary>
    /// A row beyond the grid reads as empty rather than failing.
    /// </summary>
    public string ActiveValueText => RowAt(activeRow) is null ? string.Empty : TextAt(activeRow, activeColumn);

    /// <summary>
    /// The text is tab-separated by column and newline-separated by row, with no newline at the
    /// end, the shape spreadsheets paste.
    /// </summary>
    public string CopySelection()
    {
        var builder = new StringBuilder();
        for (var row = selection.Top; row <= selection.Bottom; row++)
        {
            for (var column = selection.Left; column <= selection.Right; column++)
            {
                if (column > selection.Left)
                {
                    builder.Append('\t');
                }
                builder.Append(TextAt(row, column));
            }
            if (row < selection.Bottom)
            {
                builder.Append('\n');
            }
        }

        return builder.ToString();
    }

    public Task PasteAsync(string text)
    {
        var block = BulkEditPaste.ParseClipboard(text);
        if (block.Count == 0)
        {
            return Task.CompletedTask;
        }

        var height = block.Count;
        var width = block.Max(each => each.Count);
        var selected = selection;
        // A single value fills the whole selection. A block pastes over a selection only when the
        // selection holds the block and is bigger than it one way or both, so the block tiles
        // across it. Otherwise the block is placed from the top-left cell and cut off at the last
        // slot.
        var single = height == 1 && width == 1;
        var fits = !single && selected.RowCount >= height && selected.ColumnCount >= width
            && (selected.RowCount > height || selected.ColumnCount > width);
        var target = single || fits
            ? selected
            : new SheetRange(selected.Top, selected.Left, selected.Top + height - 1,
                Math.Min(selected.Left + width - 1, slots.Length - 1));

        // Blank rows that appear only because a paste reached down do not count
        // as the place it stopped. Only cells the shop filled do.
        EnsureRows(target.Bottom + 1);
        var notOffered = 0;
        BeginStep();
        // Returning null leaves the cell as it is. WriteRange then writes nothing and does not
        // count it as skipped.
        var skipped = WriteRange(target, (row, column) =>
        {
            var line = Mod(row - target.Top, height);
            var at = Mod(column - target.Left, width);
            // A ragged clipboard line shorter than the widest one reads as empty past its end.
            var pasted = at < block[line].Count ? block[line][at] : string.Empty;

            // A type column holds one of the product kinds, read by its value or
            // its word here. A word that means none of them is left and counted.
            if (OffersOnlyKinds(column) && pasted.Trim().Length > 0)
            {
                var kind = KindMeaning(pasted);
                if (kind is null)
                {
                    notOffered++;
                }
                return kind;
            }

            // A device-type column offers only the device types this grid knows.
            // Anything else is left rather than pasted.
            if (OffersOnlyDeviceTypes(column) && pasted.Trim().Length > 0)
            {
                var meaning = DeviceTypeMeaning(pasted);
                if (meaning is null)
                {
                    notOffered++;
                }
                return meaning;
            }

            // A unit column takes only a unit the shop has, matched by title or
            // code and written by its title. One it does not have is left.
            if (OffersOnlyListed(column) && pasted.Trim().Length > 0)
            {
                var listed = ListedUnit(pasted);
                if (listed is null)
                {
                    notOffered++;
                }
                return listed;
            }

            return CapitalisedPaste(column, pasted);
        });

        EndStep();
        // Cells cut off at the right edge never entered the target, so they are added to the count
        // here: the block's overhang in columns times its height.
        if (!single && !fits)
        {
            skipped += Math.Max(0, selected.Left + width - slots.Length) * height;
        }

        // The notifier may be absent, and then nothing is reported.
        if (skipped > 0 && notifier is not null)
        {
            notifier.Info(localiser.Plural(BulkCreateStringKeys.PasteSkipped, skipped, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(skipped),
            }));
        }

        if (notOffered > 0 && notifier is not null)
        {
            notifier.Info(localiser.Plural(BulkCreateStringKeys.PasteNotOffered, notOffered, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(notOffered),
            }));
        }

        return Task.CompletedTask;
    }

    private bool OffersOnlyKinds(int column)
        => column >= 0 && column < slots.Length && specs[slots[column]].Id == "type";

    private bool OffersOnlyDeviceTypes(int column)
        => column >= 0 && column < slots.Length && specs[slots[column]].Id == "device_type";

    /// <summary>A pasted device-type word, matched against each type's title
    /// here, comes across as the value recorded for it. A word no title
    /// matches is looked up among the batch builder's own words.</summary>
    private string? DeviceTypeMeaning(string text)
    {
        var key = CompactKind(text);
        foreach (var (title, value) in DeviceTypeChoices())
        {
            // Titles are compared in their compact form, so spacing, hyphens and underscores do
            // not block a match.
            if (CompactKind(title) == key)
            {
                return value;
            }
        }

        // When no shown title matches, the batch builder's own words are tried.
        return TalroVia.Application.Interchange.BulkCreate.BulkCreateDeviceTypes.WordFor(text);
    }

    /// <summary>The device types this grid offers, each as its title and the
    /// value it records.</summary>
    private (string Title, string Value)[] DeviceTypeChoices()
        => TalroVia.Application.Interchange.BulkCreate.BulkCreateDeviceTypes.All
            .Select(each => (Title: localiser.Text(DeviceStringKeys.OfType(each.Item1)), Value: each.Item2))
            .ToArray();

    /// <summary>
    /// This turns a pasted word into the title shown for its device type, and falls back to the
    /// text as written when nothing matches.
    /// </summary>
    private string DeviceTypeWords(string text)
    {
        var meaning = DeviceTypeMeaning(text);
        if (meaning is null)
        {
            return text;
        }

        foreach (var (title, value) in DeviceTypeChoices())
        {
            if (value == meaning)
            {
                return title;
            }
        }

        return text;
    }

    /// <summary>A stocked / non stocked / service kind, by its value or by its
    /// word here, to the value recorded against it.</summary>
    private string? KindMeaning(string text)
    {
        var key = CompactKind(text);
        foreach (var (word, value) in KindChoices())
        {
            // Either the word shown in the grid or the stored value is accepted, so "non stocked",
            // "Non-Stocked" and "non_stocked" all match.
            if (CompactKind(word) == key || CompactKind(value) == key)
            {
                return value;
            }
        }

        return null;
    }

    private (string Word, string Value)[] KindChoices()
        => [
            (localiser.Text(BulkCreateStringKeys.WordKindStocked), "stocked"),
            (localiser.Text(BulkCreateStringKeys.WordKindNotStocked), "non_stocked"),
            (localiser.Text(BulkCreateStringKeys.WordKindService), "service"),
        ];

    /// <summary>The word in lower case without spaces, hyphens or underscores,
    /// so a spacing or an underscore in the pasted word does not stand between
    /// it and the one the grid has.</summary>
    private static string CompactKind(string text)
        => text.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

    /// <summary>What a capitalised column records for a pasted word: a Name
    /// field capitalises its words the way the item screen does, and a
    /// category or brand field gives the shop the word it already has when
    /// it has one. Other columns take the paste as it is.</summary>
    private string CapitalisedPaste(int column, string pasted)
    {
        // -1 stands for the pinned name column, and anything outside the grid comes back
        // unchanged.
        if (column < -1 || column >= slots.Length)
        {
            return pasted;
        }

        var id = column < 0 ? "name" : specs[slots[column]].Id;
        if (id is not ("name" or "category" or "brand"))
        {
            return pasted;
        }

        var text = pasted.Trim();
        // A paste that is only whitespace is kept exactly as pasted.
        if (text.Length == 0)
        {
            return pasted;
        }

        var words = id == "category" ? choices.Categories : id == "brand" ? choices.Brands : [];
        foreach (var choice in words)
        {
            // The first existing title that matches, ignoring case, wins, and its spelling is
            // used.
            if (string.Equals(choice.Title, text, StringComparison.OrdinalIgnoreCase))
            {
                return choice.Title;
            }
        }

        if (id == "category")
        {
            // A category already typed into the grid but not yet saved is
            // matched too, rather than made again under a second spelling.
            foreach (var typed in TypedNewValues(id, choices.Categories.Select(each => each.Title)))
            {
                if (string.Equals(typed, text, StringComparison.OrdinalIgnoreCase))
                {
                    return typed;
                }
            }
        }

        // The capitalisation runs over the trimmed text, so surrounding spaces are dropped from
        // the value.
        return WordCapitalisation.Apply(text, 0, text.Length);
    }

    /// <summary>True for the unit column when the shop has units of its own
    /// to choose from.</summary>
    private bool OffersOnlyListed(int column)
        => column >= 0 && column < slots.Length
            && specs[slots[column]].Id == "unit"
            && choices.Units.Count > 0;

    /// <summary>The title of the pasted unit when the shop has one by that name
    /// or that code, whatever case either is written in.</summary>
    private string? ListedUnit(string pasted)
    {
        var text = pasted.Trim();
        foreach (var choice in choices.Units)
        {
            // A unit with no code only matches by its title.
            if (string.Equals(choice.Title.Trim(), text, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(choice.Code?.Trim(), text, StringComparison.OrdinalIgnoreCase))
            {
                return choice.Title;
            }
        }

        return null;
    }

    /// <summary>Ticks or unticks one row.</summary>
    public void SetRowTicked(int row, bool ticked)
    {
        SetTicked(row, ticked);
        RaiseTicksChanged();
    }

    /// <summary>Ticks or unticks every row from one row to another, which is
    /// what a drag across the tick column does.</summary>
    public void SetRowsTicked(int firstRow, int lastRow, bool ticked)
    {
        for (var row = Math.Min(firstRow, lastRow); row <= Math.Max(firstRow, lastRow); row++)
        {
            SetTicked(row, ticked);
        }

        RaiseTicksChanged();
    }

    private bool IsTicked(int row)
        => RowAt(row) is { } data && tickedKeys.Contains(data.Key);

    /// <summary>Ticking or unticking a family's head does the same to each of
    /// its variants.</summary>
    private void SetTicked(int row, bool ticked)
    {
        var data = RowAt(row);
        if (data is null)
        {
            return;
        }

        if (!ticked)
        {
            tickedKeys.Remove(data.Key);
        }
        else
        {
            tickedKeys.Add(data.Key);
        }

        if (data.IsHead)
        {
            // The variants follow the head's new state whatever state each was in before.
            foreach (var option in OptionsOfHead(data))
            {
                if (!ticked)
                {
                    tickedKeys.Remove(option.Key);
                }
                else
                {
                    tickedKeys.Add(option.Key);
                }
            }
        }
    }

    private void RaiseTicksChanged()
    {
        Notify(nameof(HasTicked));
        sheet.RaiseInvalidated();
    }

    /// <summary>Removes every ticked row, and every variant of a ticked head
    /// with it.</summary>
    public void RemoveTickedRows()
    {
        if (tickedKeys.Count == 0)
        {
            return;
        }

        // Ticked variants of a head that is not ticked are removed on their own, and the head
        // stays.
        var removing = new HashSet<int>(tickedKeys);
        foreach (var head in headRows.Values)
        {
            if (removing.Contains(head.Key))
            {
                removing.UnionWith(OptionsOfHead(head).Select(option => option.Key));
            }
        }

        rows.RemoveAll(row => removing.Contains(row.Key));

        tickedKeys.Clear();
        allTicked = false;
        // Both histories are dropped, because their steps name rows that no longer exist.
        undo.Clear();
        redo.Clear();
        Notify(nameof(AllRowsTicked));
        AfterRowsChanged();
    }

    public void Undo()
    {
        if (undo.Count == 0)
        {
            return;
        }

        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        // The rows are restored before the cells, so cell changes keyed to restored rows find
        // their row.
        if (step.Structure is { } structure)
        {
            RevertStructure(structure);
        }

        Apply(step, useAfter: false);
        redo.Add(step);
        AfterUndoOrRedo(rowsChanged: step.Structure is not null);
    }

    public void Redo()
    {
        if (redo.Count == 0)
        {
            return;
        }

        var step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        if (step.Structure is { } structure)
        {
            ReapplyStructure(structure);
        }

        Apply(step, useAfter: true);
        undo.Add(step);
        AfterUndoOrRedo(rowsChanged: step.Structure is not null);
    }

    /// <summary>Takes a family restructure back: the rows it added leave, the rows it removed
    /// return after the head, and the head gets its former family and spec again.</summary>
    private void RevertStructure(StructureChange change)
    {
        rows.RemoveAll(each => change.Added.Contains(each));
        rows.InsertRange(rows.IndexOf(change.Head) + 1, change.Removed);
        change.Head.IsHead = change.WasHead;
        change.Head.FamilyKey = change.OldFamilyKey;
        if (change.OldSpec is { } spec)
        {
            familySpecs[change.OldFamilyKey] = spec;
        }

        RebuildFamilies();
    }

    /// <summary>Makes a family restructure again after it was undone.</summary>
    private void ReapplyStructure(StructureChange change)
    {
        rows.RemoveAll(each => change.Removed.Contains(each));
        rows.InsertRange(rows.IndexOf(change.Head) + 1, change.Added);
        var familyKey = change.Added.Count > 0 ? change.Added[0].FamilyKey : 0;
        change.Head.IsHead = familyKey != 0;
        change.Head.FamilyKey = familyKey;
        if (familyKey != 0 && change.NewSpec is { } spec)
        {
            familySpecs[familyKey] = spec;
        }

        RebuildFamilies();
    }

    private void Apply(EditStep step, bool useAfter)
    {
        foreach (var ((key, place), (before, after)) in step.Cells)
        {
            var index = IndexOfKey(key);
            // A row that is gone by now is passed over, and its recorded change is lost.
            if (index >= 0)
            {
                var state = useAfter ? after : before;
                WriteState(rows[index], place, state);
            }
        }
    }

    private void AfterUndoOrRedo(bool rowsChanged = false)
    {
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        if (rowsChanged)
        {
            AfterRowsChanged();
        }
        else
        {
            AfterCellsChanged();
        }
    }

    /// <summary>
    /// Starting a step throws away any step still open, so steps never nest.
    /// </summary>
    private void BeginStep() => openStep = new EditStep();

    private void EndStep()
    {
        var step = openStep;
        openStep = null;
        if (step is null)
        {
            return;
        }

        // A cell that came back to what it was before the step is no change at
        // all, so it and a step left with nothing in it leave no undo step.
        foreach (var ((key, place), (before, _)) in step.Cells.ToList())
        {
            var row = IndexOfKey(key);
            if (row < 0 || before == StateOf(rows[row], place))
            {
                step.Cells.Remove((key, place));
            }
            else
            {
                step.Cells[(key, place)] = (before, StateOf(rows[row], place));
            }
        }

        if (step.Cells.Count == 0 && step.Structure is null)
        {
            // Even when the step changed nothing, blank verdicts may still have been pruned, and
            // the view must refresh for them.
            if (PruneBlankVerdicts())
            {
                sheet.RaiseInvalidated();
                NotifyCounts();
                NotifyCellBar();
                Changed?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        undo.Add(step);
        // History is capped at 200 steps, and the oldest is dropped first.
        if (undo.Count > 200)
        {
            undo.RemoveAt(0);
        }

        // A new edit ends the redo branch.
        redo.Clear();
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        AfterCellsChanged();
    }

    private static CellState StateOf(BulkCreateRow row, int place)
        => new(row.Cells[place], (row.Filled & (1L << place)) != 0, (row.Cleared & (1L << place)) != 0, (row.Typed & (1L << place)) != 0);

    private void Touch(BulkCreateRow row, int place)
    {
        // Only the state a cell had the first time it was touched in a step is kept, so several
        // writes to one cell collapse into one undo entry. Outside a step nothing is recorded.
        if (openStep is { } step && !step.Cells.ContainsKey((row.Key, place)))
        {
            step.Cells[(row.Key, place)] = (StateOf(row, place), default);
        }
    }

    private static void WriteState(BulkCreateRow row, int place, CellState state)
    {
        row.Cells[place] = state.Text;
        row.Filled = state.Filled ? row.Filled | (1L << place) : row.Filled & ~(1L << place);
        row.Cleared = state.Cleared ? row.Cleared | (1L << place) : row.Cleared & ~(1L << place);
        row.Typed = state.Typed ? row.Typed | (1L << place) : row.Typed & ~(1L << place);
    }

    private void Put(BulkCreateRow row, int place, string text, bool filled, bool cleared, bool typed)
    {
        Touch(row, place);
        WriteState(row, place, new CellState(text, filled, cleared, typed));
    }

    private void AfterCellsChanged()
    {
        RecountFilled();
        PruneBlankVerdicts();
        sheet.RaiseInvalidated();
        NotifyCellBar();
        Notify(nameof(FooterRows));
        Notify(nameof(FooterFamilies));
        SaveDraft();
        ScheduleCheck();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void AfterRowsChanged()
    {
        // The grid never shrinks below one block of rows.
        if (rows.Count < BlockSize)
        {
            AddBlankRows(BlockSize - rows.Count);
        }

        // A verdict keyed to a row the shop has taken away is no longer that
        // row's verdict, so it is dropped rather than left to mark the wrong
        // line further down.
        verdicts = verdicts
            .Where(pair => IndexOfKey(pair.Key) >= 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        ComputeVisible();
        sheet.RaiseReset();
        AfterCellsChanged();
        RaiseTicksChanged();
    }

    /// <summary>
    /// Makes sure a pasted block that reaches further down than the shop has
    /// scrolled lands on rows that exist, adding another block if it must.
    /// </summary>
    private void EnsureRows(int count)
    {
        if (IsNarrowedByFind)
        {
            // A grid narrowed by a find is not grown.
            return;
        }

        var grew = false;
        // The grid grows by whole blocks, so asking for one more row past the end adds BlockSize
        // rows.
        while (rows.Count < count)
        {
            AddBlankRows(BlockSize);
            grew = true;
        }

        if (grew)
        {
            sheet.RaiseReset();
        }
    }

    /// <summary>
    /// Writes each cell of <paramref name="range"/> as <paramref name="textFor"/>
    /// works out, and returns how many of them lay outside the grid to the
    /// right. Below is not counted: that reaching down is what grows the grid,
    /// not what it stops at.
    /// </summary>
    private int WriteRange(SheetRange range, Func<int, int, string?> textFor)
    {
        var skipped = 0;
        var edited = new Dictionary<int, HashSet<int>>();
        EnsureRows(range.Bottom + 1);
        for (var row = range.Top; row <= range.Bottom; row++)
        {
            if (RowAt(row) is not { } data)
            {
                continue;
            }

            for (var column = range.Left; column <= range.Right; column++)
            {
                // Column -1 is allowed as the pinned name column; cells to the right of the grid
                // are counted as skipped.
                if (column >= slots.Length || column < -1)
                {
                    skipped++;
                    continue;
                }

                // The pinned column before the first slot is the name, the
                // first spec.
                var spec = column < 0 ? 0 : slots[column];
                if (textFor.Invoke(row, column) is { } text)
                {
                    WriteCell(edited, data, spec, text);
                }
            }
        }

        SettleEdited(edited);
        return skipped;
    }

    /// <summary>Settles each row a step wrote into, once, and takes away any
    /// review that row carried: the shop has set to right what it said, so the
    /// grid moves on to what it would say now.</summary>
    private void SettleEdited(Dictionary<int, HashSet<int>> edited)
    {
        foreach (var (key, places) in edited)
        {
            // The key must still name a row in the grid. This relies on rows not being removed
            // during the step.
            Settle(rows[IndexOfKey(key)], places);
            verdicts.Remove(key);
        }
    }

    /// <summary>Writes one cell by the shop's hand: a word that changes nothing
    /// is skipped, and a derived column never takes a value.</summary>
    private void WriteCell(
        Dictionary<int, HashSet<int>> edited,
        BulkCreateRow data,
        int spec,
        string text)
    {
        // A cell is recorded as edited only when the write was accepted, so a refused or unchanged
        // cell does not clear its row's verdict.
        if (!MayEditPlace(data, placeOfSpec[spec]) || !SetByHand(data, spec, text))
        {
            return;
        }

        if (!edited.TryGetValue(data.Key, out var places))
        {
            places = [];
            edited[data.Key] = places;
        }

        places.Add(placeOfSpec[spec]);
    }

    /// <summary>Writes a value the shop gave, normalised for its column. A
    /// derived column takes nothing, and writing what a cell already holds is
    /// no edit, bar a price.</summary>
    private bool SetByHand(BulkCreateRow row, int spec, string raw)
    {
        var column = specs[spec];
        var place = placeOfSpec[spec];

        if (column.Derived)
        {
            return false;
        }

        var text = BulkCreateCellText.Normalise(column.Kind, raw, currency);
        var wasFilled = row.IsFilled(place);
        // A filled cell, one the grid guessed, is always rewritten, even with the same text, so
        // the shop's typing confirms it.
        if (text == row.Cells[place] && !wasFilled)
        {
            // Writing the same word is not an edit, so it does not confirm a
            // guessed cell either. The one exception is price: there a word that
            // matches what the grid offered as the charge is taken as the shop
            // choosing it, and reads as such rather than as a default it picked.
            return column.Id == "price" && text.Length > 0;
        }

        // Emptying a pack price marks it as cleared on purpose, and a pack stock count with text
        // marks it as typed. Every write by hand drops the filled mark.
        var cleared = column.Part == BulkCreatePackPart.Price && text.Length == 0;
        var typed = column.Part == BulkCreatePackPart.Stock && text.Length > 0;
        Put(row, place, text, filled: false, cleared: cleared, typed: typed);
        return true;
    }
}
