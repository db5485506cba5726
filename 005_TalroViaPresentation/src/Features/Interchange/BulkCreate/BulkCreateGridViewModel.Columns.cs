using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using System.Globalization;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>The "add a lot at once" workspace: a head office types product rows into a spreadsheet, and each cell shows
/// what the checks said about it.</summary>
/// <remarks>Much of this mirrors the bulk edit grid on purpose. The column chooser and the column sets are the same job
/// in the same words, and a user who knows one workspace already knows this one.</remarks>
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    private string? ColumnTitle(string id)
    {
        if (id == "options")
        {
            return localiser.Text(BulkCreateOptionsStringKeys.ColumnOptions);
        }
        return BulkCreateStringKeys.ColumnTitleText(localiser, id);
    }

    /// <summary>The layout of one column, built from its definition.</summary>
    private SheetColumn ColumnOf(int spec)
    {
        BulkCreateColumn definition = specs[spec];
        double width = widths.TryGetValue(definition.Id, out double overridden) ? overridden : definition.Width;
        return new SheetColumn(
            ColumnTitle(definition.Id),
            localiser.Text(BulkCreateStringKeys.GroupOf(definition.Group)),
            width,
            definition.Kind switch
            {
                BulkCreateCellKind.Amount or BulkCreateCellKind.Quantity or BulkCreateCellKind.WholeNumber => SheetAlign.End,
                BulkCreateCellKind.Tick => SheetAlign.Center,
                _ => SheetAlign.Start,
            },
            definition.Kind == BulkCreateCellKind.Options ? SheetEditor.Action : definition.Derived ? SheetEditor.None : IsListColumn(definition.Id) ? SheetEditor.Choice : definition.Kind switch
            {
                BulkCreateCellKind.Amount => SheetEditor.Amount,
                BulkCreateCellKind.Quantity or BulkCreateCellKind.WholeNumber => SheetEditor.Number,
                BulkCreateCellKind.Tick => SheetEditor.Tick,
                _ => SheetEditor.Text,
            },
            definition.Derived && definition.Kind != BulkCreateCellKind.Options,
            definition.Id is "category" or "brand");
    }

    /// <summary>The columns offered a short list of choices rather than free typing.</summary>
    private static bool IsListColumn(string id) => id is "category" or "brand" or "unit" or "type" or "dosage_form" or "device_type" or StorageConditionsId;

    /// <summary>Builds the Column Sets combo's choices: the built in start first, then the head office's sets.</summary>
    /// <remarks>Built again when the language changes, since the built in start's name is translated.</remarks>
    private void BuildColumnSetChoices()
    {
        List<BulkEditColumnSetChoice> choices =
        [
            new BulkEditColumnSetChoice("starting", localiser.Text(BulkCreateStringKeys.SetStarting), Shipped: true),
        ];
        foreach (BulkEditSavedColumnSet set in columnSets.Read().Sets)
        {
            choices.Add(new BulkEditColumnSetChoice(set.Name, set.Name, Shipped: false));
        }
        columnSetChoices = choices;
    }

    /// <inheritdoc cref="IColumnChooserHost.SelectColumnSet"/>
    public void SelectColumnSet(string id)
    {
        if (!TryApplySet(id))
        {
            return;
        }
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
    }

    /// <inheritdoc cref="IColumnChooserHost.ResetColumns"/>
    public void ResetColumns() => SelectColumnSet(currentSet);

    /// <summary>Saves the columns on screen under <paramref name="name"/>, replacing what is there of that kind already.</summary>
    internal bool SaveCurrentAsSet(string name)
    {
        string trimmed = (name ?? string.Empty).Trim();
        // The built in start is not taken: under the same name it would be saved and then never shown instead of it, so a set of this name
        // would sit in the state file unreachable for good.
        if (trimmed.Length == 0 || string.Equals(localiser.Text(BulkCreateStringKeys.SetStarting), trimmed, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        BulkEditColumnPreferences prefs = columnSets.Read();
        // Any set of the same name, in any case, is dropped first, so saving under an existing
        // name replaces it rather than adding a second.
        List<BulkEditSavedColumnSet> sets = prefs.Sets
            .Where(each => !string.Equals(each.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The set records column ids rather than spec numbers, so it still points to the right
        // columns if the definition order changes.
        sets.Add(new BulkEditSavedColumnSet(trimmed, [.. shown.Select(spec => specs[spec].Id)]));
        currentSet = trimmed;
        // The screen now matches the set just saved, so it no longer counts as edited.
        columnsCustomised = false;
        // The set being saved is the one that comes back next time, and the size and the freezings of the screen go with it.
        columnSets.Save(prefs with { LastSet = trimmed, RowHeight = rowHeight, FrozenColumns = requestedFrozen, Sets = sets });
        BuildColumnSetChoices();
        NotifyLayout();
        return true;
    }

    /// <summary>Deletes the head office's set of that name, falling back if it is the one on screen.</summary>
    /// <returns><c>false</c> where there is no such set of the head office's or it could not be deleted.</returns>
    internal bool DeleteColumnSet(string name)
    {
        // Only the head office's own sets are matched, so the built in start can never be deleted
        // from here.
        BulkEditColumnSetChoice? chosen = columnSetChoices.FirstOrDefault(each => !each.Shipped && string.Equals(each.Id, name, StringComparison.OrdinalIgnoreCase));
        if (chosen is null || !columnSets.Delete(chosen.Id))
        {
            return false;
        }
        bool changedColumns = false;
        if (string.Equals(currentSet, chosen.Id, StringComparison.OrdinalIgnoreCase))
        {
            // Edited columns are kept and only the name goes with the set, since the columns are what the head office was arranging on screen.
            if (columnsCustomised)
            {
                currentSet = "starting";
            }
            else
            {
                // A copy taken before the fallback, since applying a set rewrites shown in place.
                int[] before = [.. shown];
                // The columns were the deleted set's, so the built in start is shown in their place.
                if (!TryApplySet("starting"))
                {
                    // Where the start cannot be applied the columns stay as they were, and they
                    // are marked edited so the start's name is not saved as if it matched them.
                    currentSet = "starting";
                    columnsCustomised = true;
                }
                // Compared with what was on screen, so the sheet is reset only when the columns really changed.
                changedColumns = !before.SequenceEqual(shown);
            }
        }
        if (changedColumns)
        {
            sheet.RaiseReset();
        }
        SavePreferences();
        BuildColumnSetChoices();
        NotifyLayout();
        // The message names the fallback only when the columns really changed on screen.
        notifier?.Info(changedColumns
            ? localiser.Text(BulkEditGridStringKeys.ColumnsSetDeletedFallback, new Dictionary<string, string> { ["name"] = chosen.Title, ["fallback"] = localiser.Text(BulkCreateStringKeys.SetStarting) })
            : localiser.Text(BulkEditGridStringKeys.ColumnsSetDeleted, new Dictionary<string, string> { ["name"] = chosen.Title }));
        return true;
    }

    /// <inheritdoc cref="IColumnChooserHost.ShowColumn"/>
    internal void ShowColumn(int spec)
    {
        // Spec 0 is never shown or hidden from here.
        if (spec <= 0 || spec >= specs.Count || shown.Contains(spec))
        {
            return;
        }
        // Put back in its place in the definition order.
        int place = shown.FindIndex(each => each > spec);
        // Worked: with 1, 4 and 7 shown, showing 5 finds 7 at index 2 and inserts there, giving 1,
        // 4, 5, 7. Past the last one it is added at the end.
        shown.Insert(place < 0 ? shown.Count : place, spec);
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
        SaveDraft();
    }

    /// <inheritdoc cref="IColumnChooserHost.HideColumn"/>
    internal void HideColumn(int spec)
    {
        // Spec 0 is never hidden, so it always stays on the sheet.
        if (spec <= 0 || !shown.Remove(spec))
        {
            return;
        }
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
        SaveDraft();
    }

    /// <inheritdoc cref="IColumnChooserHost.MoveShown"/>
    internal void MoveShown(int spec, int delta)
    {
        int at = shown.IndexOf(spec);
        int moved = at + delta;
        // The move is dropped, not clamped, when it would go off either end, so the order never
        // changes partly.
        if (at < 0 || moved < 0 || moved >= shown.Count)
        {
            return;
        }
        shown.RemoveAt(at);
        shown.Insert(moved, spec);
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
        SaveDraft();
    }

    /// <inheritdoc cref="IColumnChooserHost.MoveColumn"/>
    public void MoveColumn(int fromColumn, int toColumn)
    {
        if (fromColumn < 0 || fromColumn >= slots.Length || toColumn < 0 || toColumn >= slots.Length || fromColumn == toColumn)
        {
            return;
        }
        // The spec is read from slots before shown is changed, which takes slots and shown as
        // lined up column for column.
        int moved = slots[fromColumn];
        shown.RemoveAt(fromColumn);
        shown.Insert(toColumn, moved);
        columnsCustomised = true;
        RebuildColumns();
        sheet.RaiseReset();
        SavePreferences();
        NotifyLayout();
        SaveDraft();
    }

    /// <inheritdoc cref="IColumnChooserHost.SetColumnWidth"/>
    public void SetColumnWidth(int column, double width)
    {
        if (column >= 0 && column < slots.Length)
        {
            // Widths are kept by column id, so a width outlives hiding, moving and showing the
            // column again.
            widths[specs[slots[column]].Id] = width;
            RebuildColumns();
            sheet.RaiseReset();
        }
    }

    /// <inheritdoc cref="IColumnChooserHost.FitColumn"/>
    public void FitColumn(int column)
    {
        if (column < 0 || column >= slots.Length)
        {
            return;
        }
        int spec = slots[column];
        int place = placeOfSpec[spec];
        // The title alone sets the floor, so an empty column still fits its heading. The title is
        // taken as never null here, since every column in specs has one.
        int widest = ColumnTitle(specs[spec].Id)!.Length;
        if (specs[spec].Kind == BulkCreateCellKind.Options)
        {
            // Words for what is on the row, so the size is taken from the longest of them.
            int widestChip = localiser.Text(BulkCreateOptionsStringKeys.ChipAdd).Length;
            foreach (List<BulkCreateRow> chips in optionRows.Values)
            {
                // Each row with options adds its own counted word, so the width follows the
                // biggest count's wording in the current language.
                widestChip = Math.Max(widestChip, localiser.Plural(BulkCreateOptionsStringKeys.ChipCount, chips.Count,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(chips.Count) }).Length);
            }
            // The options column takes two more units of padding than a plain cell. Worked: a
            // longest word of 12 gives 12 * 8 + 30 = 126, within the 64 to 320 clamp.
            SetColumnWidth(column, Math.Clamp(Math.Max(widest, widestChip) * 8 + 30, 64, 320));
            return;
        }
        foreach (BulkCreateRow row in rows)
        {
            widest = Math.Max(widest, row.Cells[place].Length);
        }
        // Worked: a widest text of 20 characters gives 20 * 8 + 28 = 188, and the result is always
        // held between 64 and 320 whatever the cell lengths.
        SetColumnWidth(column, Math.Clamp(widest * 8 + 28, 64, 320));
    }

    /// <summary>Writes the user's columns, row height, freezings and size to the state file, so the next session opens this way.</summary>
    private void SavePreferences()
    {
        BulkEditColumnPreferences prefs = columnSets.Read();
        columnSets.Save(prefs with
        {
            LastSet = columnsCustomised ? prefs.LastSet : currentSet,
            RowHeight = rowHeight,
            FrozenColumns = requestedFrozen,
            TitleWidth = titleColumnWidth == 280d ? 0d : titleColumnWidth,
        });
    }

    /// <summary>Announces the view's copies of these, once the grid has the copies themselves.</summary>
    private void NotifyLayout()
    {
        Notify("ColumnSetChoices");
        Notify(nameof(SelectedColumnSet));
        Notify(nameof(FrozenColumns));
        NotifyCellBar();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private event EventHandler? LayoutChanged;

    /// <summary>
    /// The chooser subscribes through the interface, while the event stays private to this class.
    /// </summary>
    event EventHandler IColumnChooserHost.LayoutChanged { add => LayoutChanged += value; remove => LayoutChanged -= value; }
    ILocaliser IColumnChooserHost.Localiser => localiser;
    IValueFormatter IColumnChooserHost.Formatter => formatter;
    bool IColumnChooserHost.ChooserReady => true;
    /// <summary>
    /// The chooser is held back while the change dialog is open.
    /// </summary>
    bool IColumnChooserHost.IsAnyDialogOpen => changeDialog is { IsOpen: true };
    object IColumnChooserHost.ColumnsIdentity => specs;
    IReadOnlyList<ColumnChooserEntry> IColumnChooserHost.ChooserColumns =>
        [.. specs.Select(column => new ColumnChooserEntry(column.Id, ColumnTitle(column.Id)!, (int)column.Group, localiser.Text(BulkCreateStringKeys.GroupOf(column.Group)), column.Id == "name"))];
    IReadOnlyList<int> IColumnChooserHost.ShownSpecs => shown;
    string IColumnChooserHost.CurrentColumnSet => currentSet;
    bool IColumnChooserHost.ColumnsCustomised => columnsCustomised;
    /// <inheritdoc cref="IColumnChooserHost.ColumnSetChoices"/>
    IReadOnlyList<BulkEditColumnSetChoice> IColumnChooserHost.ColumnSetChoices => columnSetChoices;
    string IColumnChooserHost.KeepWithTitleLabel => localiser.Text(BulkCreateStringKeys.KeepNameAndFirst);
    double IColumnChooserHost.RowHeight { get => RowHeight; set => RowHeight = value; }
    int IColumnChooserHost.FrozenColumns { get => FrozenColumns; set => FrozenColumns = value; }
    void IColumnChooserHost.SelectColumnSet(string id) => SelectColumnSet(id);
    void IColumnChooserHost.ResetColumns() => ResetColumns();
    bool IColumnChooserHost.SaveCurrentAsSet(string name) => SaveCurrentAsSet(name);
    bool IColumnChooserHost.DeleteColumnSet(string name) => DeleteColumnSet(name);
    void IColumnChooserHost.ShowColumn(int spec) => ShowColumn(spec);
    void IColumnChooserHost.HideColumn(int spec) => HideColumn(spec);
    void IColumnChooserHost.MoveShown(int spec, int delta) => MoveShown(spec, delta);

    /// <summary>Takes the words in the current language, and rebuilds what wears them once the grid has been prepared.</summary>
    protected override void Resolve()
    {
        wordNew = localiser.Text(BulkCreateStringKeys.WordNew);
        wordOptionNew = localiser.Text(BulkCreateOptionsStringKeys.OptionNewBadge);
        // Suggestions may not exist yet when the language is first resolved.
        suggestions?.RefreshWords();
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["find_placeholder"] = localiser.Text(BulkEditGridStringKeys.GridFindPlaceholder),
            ["find_name"] = localiser.Text(BulkEditGridStringKeys.GridFindName),
            ["change_selected"] = localiser.Text(BulkEditGridStringKeys.GridChangeSelected),
            ["columns"] = localiser.Text(BulkEditGridStringKeys.GridColumns),
            ["column_set"] = localiser.Text(BulkEditGridStringKeys.GridColumnSet),
            ["undo"] = localiser.Text(BulkEditGridStringKeys.GridUndo),
            ["redo"] = localiser.Text(BulkEditGridStringKeys.GridRedo),
            ["sheet_name"] = localiser.Text(BulkEditGridStringKeys.GridSheetName),
            ["bar_value"] = localiser.Text(BulkEditGridStringKeys.GridBarValue),
            ["remove_ticked"] = localiser.Text(BulkCreateStringKeys.RemoveTicked),
            ["hints_name"] = localiser.Text(BulkCreateStringKeys.HintsName),
            ["options_button"] = localiser.Text(BulkCreateOptionsStringKeys.Button),
        };
        SheetWords = new SheetWords(
            localiser.Text(BulkEditGridStringKeys.GridStateChanged),
            localiser.Text(BulkEditGridStringKeys.GridStateRefused),
            localiser.Text(BulkEditGridStringKeys.GridStateAdvisory),
            localiser.Text(BulkEditGridStringKeys.GridStateLocked));
        // Columns and set choices are rebuilt only once the grid has been prepared, since before
        // that there are no columns to rename.
        if (prepared)
        {
            RebuildColumns();
            BuildColumnSetChoices();
        }
    }

    public string FooterRows => localiser.Plural(BulkCreateStringKeys.FooterRows, filledCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(filledCount) });

    public string FooterSelection
    {
        get
        {
            // Only a selection of more than one cell shows a count; a single cell leaves the
            // footer empty.
            int cells = selection.RowCount * selection.ColumnCount;
            return cells > 1
                ? localiser.Plural(BulkEditGridStringKeys.GridCellsSelected, cells, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(cells) })
                : string.Empty;
        }
    }

    /// <summary>Adds one block of blank rows at the end of the sheet, except while a find narrows what is shown.</summary>
    private bool AddRowsAtEnd()
    {
        // Rows are not added while a find narrows the sheet, so new blanks never appear hidden
        // behind the filter.
        if (IsNarrowedByFind)
        {
            return false;
        }
        AddBlankRows(BlockSize);
        sheet.RaiseReset();
        return true;
    }

    /// <summary>What the sheet shows at a point, which may be past the rows there are: below them is open for typing into.</summary>
    private SheetCell CellAt(int row, int column)
    {
        BulkCreateRow? data = RowAt(row);
        if (data is null)
        {
            // Rows past the end show as empty and unflagged, so the sheet can be typed into below
            // the last row.
            return new SheetCell(string.Empty, SheetCellFlags.None);
        }
        // A negative column is read as spec 0, the one column that is always shown.
        int spec = column < 0 ? 0 : slots[column];
        BulkCreateColumn definition = specs[spec];
        int place = placeOfSpec[spec];
        string text = data.Cells[place];
        SheetCellFlags flags = SheetCellFlags.None;
        string? suffix = null;

        if (definition.Kind == BulkCreateCellKind.Options)
        {
            // Never a value to type into: the cell shows the row's options.
            return OptionsCell(data);
        }

        if (definition.Derived)
        {
            return ProfitCell(data, flags | SheetCellFlags.Locked);
        }

        // A family's ruling comes before every other flag, so no check, type or stock lock is
        // added on top of it.
        if (data.FamilyKey != 0 && FamilyCell(data, definition, place) is { } tied)
        {
            // A row of a family may have its cell decided by the family, and then that is what shows.
            return tied;
        }

        // A cell the user filled in is shown in italics as well as any verdict flags.
        if (data.IsFilled(place))
        {
            flags |= SheetCellFlags.Italic;
        }

        ApplyVerdictFlags(data, definition, ref flags, ref suffix);

        // A cell the type decides has no choice: on a service there is nothing on a shelf to count.
        if (BulkCreateColumns.NeedsStock(definition) && BulkCreateColumns.IsNotStocked(data.Cells[PlaceOf["type"]]))
        {
            flags |= SheetCellFlags.Locked | SheetCellFlags.Muted;
        }

        // A strip level and a carton level rule each other out on one row, and a device type only applies with serial capture on.
        if (LockedByLadder(data, definition, place) || definition.Id == "device_type" && !BulkCreateColumns.IsSerialOn(data.Cells[PlaceOf["serial_capture"]]))
        {
            flags |= SheetCellFlags.Locked | SheetCellFlags.Muted;
        }

        // An opening quantity and a bought quantity rule each other out, and a bought quantity is shut while serial capture is on.
        if (LockedByStockChoice(data, definition, place) || definition.Id == "bought_qty" && BulkCreateColumns.IsSerialOn(data.Cells[PlaceOf["serial_capture"]]))
        {
            flags |= SheetCellFlags.Locked | SheetCellFlags.Muted;
        }

        return WordsCell(definition, text, flags, suffix);
    }

    /// <summary>The columns an opening stock is stated in, and the one a bought quantity is.</summary>
    private static readonly string[] OpeningEntryIds = [BulkCreateIds.OpeningStock, BulkCreateIds.BoxStock, BulkCreateIds.CartonStock, BulkCreateColumns.StripStock];
    private static readonly string[] BoughtEntryIds = [BulkCreateIds.Bought];

    /// <summary>The carton level's and the strip level's columns, each of which shuts the other level.</summary>
    private static readonly string[] CartonLadderIds = [BulkCreateColumns.CartonSize, BulkCreateColumns.CartonPrice, BulkCreateColumns.CartonBarcode, BulkCreateColumns.CartonStock];
    private static readonly string[] StripLadderIds = [BulkCreateColumns.StripSize, BulkCreateColumns.StripPrice, BulkCreateColumns.StripBarcode, BulkCreateColumns.StripStock];

    /// <summary>Whether this empty cell is shut because the other kind of quantity, opening or bought, is already filled in on the row.</summary>
    private bool LockedByStockChoice(BulkCreateRow data, BulkCreateColumn definition, int place)
    {
        bool boughtQty = definition.Id == "bought_qty";
        // A quantity cell that already holds text is never shut, so a value typed in before the
        // other kind stays editable and can be cleared.
        if (!boughtQty && Array.IndexOf(OpeningEntryIds, definition.Id) < 0 || data.Cells[place].Length > 0)
        {
            return false;
        }
        foreach (string entry in boughtQty ? OpeningEntryIds : BoughtEntryIds)
        {
            int spec = SpecOf(entry);
            // Only shown columns count, so a quantity in a hidden column never shuts a cell the
            // user cannot see the reason for.
            if (spec > 0 && shown.Contains(spec) && HoldsQuantity(data.Cells[placeOfSpec[spec]]))
            {
                return true;
            }
        }
        return false;
    }

    private bool HoldsQuantity(string text)
    {
        string normal = BulkCreateCellText.Normalise(BulkCreateCellKind.Quantity, text, currency);
        // Text that does not parse as a number still counts as a quantity, while zero or less does
        // not, so a 0 leaves the other kind of quantity open.
        return normal.Length > 0 && (!decimal.TryParse(normal, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal amount) || amount > 0m);
    }

    /// <summary>Marks the cell with what the last check said about it.</summary>
    private void ApplyVerdictFlags(BulkCreateRow data, BulkCreateColumn definition, ref SheetCellFlags flags, ref string? suffix)
    {
        BulkCreateCellVerdict? verdict = FindVerdictFor(data, definition.Id);
        if (verdict is null)
        {
            return;
        }
        switch (verdict.Severity)
        {
            case BulkCreateCellSeverity.Error:
                flags |= SheetCellFlags.Refused;
                break;
            case BulkCreateCellSeverity.Warning:
                flags |= SheetCellFlags.Advisory;
                break;
            // Any severity other than refused or advisory marks the cell with the word for new in
            // place of a flag.
            default:
                suffix = wordNew;
                break;
        }
    }

    /// <summary>A column with a fixed set of words, shown as the words rather than the code they are kept as.</summary>
    private SheetCell WordsCell(BulkCreateColumn definition, string text, SheetCellFlags flags, string? suffix)
    {
        if (definition.Kind == BulkCreateCellKind.Tick)
        {
            // A tick column shows no text, only the tick state.
            return new SheetCell(string.Empty, IsOn(definition, text) ? flags | SheetCellFlags.TickOn : flags);
        }
        return new SheetCell(
            definition.Id == "type" ? KindWords(text) : definition.Id == "device_type" ? DeviceTypeWords(text) : text, flags, suffix);
    }

    /// <summary>Whether this empty strip or carton cell is shut because the other packing level is already filled in on the row.</summary>
    private bool LockedByLadder(BulkCreateRow data, BulkCreateColumn definition, int place)
    {
        bool strip = BulkCreatePackRules.IsStripColumn(definition.Id);
        if (!strip && !BulkCreatePackRules.IsCartonColumn(definition.Id) || data.Cells[place].Length > 0)
        {
            return false;
        }
        foreach (string claimer in strip ? CartonLadderIds : StripLadderIds)
        {
            int spec = SpecOf(claimer);
            // As with quantities, only a shown strip or carton column can shut the other level.
            if (spec > 0 && shown.Contains(spec) && data.Cells[placeOfSpec[spec]].Length > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>What a product type is called, given the word it is kept as.</summary>
    private string KindWords(string text)
    {
        string? kind = KindMeaning(text);
        if (kind is null)
        {
            // A word with no known meaning is shown as typed rather than blanked.
            return text;
        }
        foreach ((string word, string name) in KindChoices())
        {
            if (name == kind)
            {
                return word;
            }
        }
        // A meaning with no word in the choices also falls back to the typed text.
        return text;
    }
}
