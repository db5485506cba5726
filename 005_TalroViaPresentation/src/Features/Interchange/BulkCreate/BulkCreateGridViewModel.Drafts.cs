/*
 * Turns cell verdicts into readable problem text, moves the cursor to refused cells, and keeps the
 * sheet as a draft across sessions. BuildDraft reads the rows, their column bitmasks, the family
 * specs and the shown columns into a BulkCreateDraft. SaveDraft stores that draft, or clears the
 * store once the grid holds nothing, and uses draftKept so the clear happens only after something
 * was held. RestoreDraft does the reverse, giving rows fresh keys and remapping family keys to
 * them. ApplyOutcome drops the rows a commit made, turns what was refused into verdicts, and then
 * saves the draft again.
 */
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    // The plain-language text for what is wrong with the selected cell.
    private string ProblemText(BulkCreateCellVerdict verdict)
    {
        // Keys that need their own wording or placeholders are handled here. Any other key, and
        // any guarded case whose guard fails, breaks out to the generic lookup after the switch.
        switch (verdict.ProblemKey)
        {
            // The guard holds only while the clashing row is still in the grid. The number is
            // one-based: a clash row at index 4 reads as 5. If that row has gone, the unguarded
            // case just below gives wording without a number.
            case "bulk-create.duplicate.name-in-sheet" when verdict.ClashRowKey is { } sourceKey && IndexOfKey(sourceKey) >= 0:
                return this.localiser.Text(BulkCreateStringKeys.RuleNameInSheetRow, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = this.formatter.Count(this.IndexOfKey(sourceKey) + 1),
                });
            case "bulk-create.duplicate.name-in-sheet":
                return this.localiser.Text(BulkCreateStringKeys.RuleNameInSheet);
            case "bulk-create.duplicate.name-in-shop":
                return this.localiser.Text(BulkCreateStringKeys.RuleNameInShop);
            case "bulk-create.duplicate.sku-in-shop":
                return this.localiser.Text(BulkCreateStringKeys.RuleSkuInShop);
            case "bulk-create.duplicate.barcode-in-shop":
                return this.localiser.Text(BulkCreateStringKeys.RuleBarcodeInShop);
            case "bulk-create.duplicate.family-already-here":
                return this.localiser.Text(BulkCreateOptionsStringKeys.RuleFamilyAlreadyHere);
            // There is no unguarded fallback for this key, so when the source row has gone the
            // text comes from the generic lookup. The option is shown as its coordinate values
            // joined with OptionSeparator, for example Red and Large.
            case "bulk-create.duplicate.option-in-sheet" when verdict.ClashRowKey is { } optionSource && this.IndexOfKey(optionSource) >= 0:
                return this.localiser.Text(BulkCreateOptionsStringKeys.RuleOptionInSheet, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = this.formatter.Count(this.IndexOfKey(optionSource) + 1),
                    ["option"] = string.Join(BulkCreateGridViewModel.OptionSeparator, this.rows[this.IndexOfKey(optionSource)].Coordinates.Select(each => each.Value)),
                });
            case "bulk-create.near.name-in-shop":
                return this.NearWarningText(verdict);
            case "bulk-create.near.skipped":
                return this.localiser.Text(BulkCreateStringKeys.RuleNearSkipped);
            // Category and brand share one wording, with the typed text standing in as the name.
            case "bulk-create.new.category":
            case "bulk-create.new.brand":
                return this.localiser.Text(BulkCreateStringKeys.RuleNew, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = verdict.Typed });
            // Here, and for the box and carton range keys, the typed value fills the placeholder.
            case "bulk-create.tax-rate.not-made":
                return this.localiser.Text(BulkCreateStringKeys.RuleTaxRateNotMade, new Dictionary<string, string>(StringComparer.Ordinal) { ["rate"] = verdict.Typed });
            case "bulk-create.pack.ladder":
                return this.localiser.Text(BulkCreateStringKeys.RulePackLadder);
            case "bulk-create.pack.box-needs-strip":
                return this.localiser.Text(BulkCreateStringKeys.RuleBoxNeedsStrip);
            case "bulk-create.pack.box-out-of-range":
                return this.localiser.Text(BulkCreateStringKeys.RuleBoxOutOfRange, new Dictionary<string, string>(StringComparer.Ordinal) { ["strips"] = verdict.Typed });
            case "bulk-create.pack.carton-needs-box":
                return this.localiser.Text(BulkCreateStringKeys.RuleCartonNeedsBox);
            case "bulk-create.pack.carton-out-of-range":
                return this.localiser.Text(BulkCreateStringKeys.RuleCartonOutOfRange, new Dictionary<string, string>(StringComparer.Ordinal) { ["boxes"] = verdict.Typed });
            case "bulk-create.bought.and-opening-stock":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemAndOpening);
            case "bulk-create.bought.not-positive":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemNotPositive);
            case "bulk-create.bought.too-many-decimals":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemTooManyDecimals);
            case "bulk-create.bought.needs-cost":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemNeedsCost);
            case "bulk-create.bought.not-stocked":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemNotStocked);
            case "bulk-create.bought.serial-product":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemSerial);
            case "bulk-create.bought.tracked-product":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemTracked);
            case "bulk-create.bought.medicine":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemMedicine);
            case "bulk-create.bought.family-heading":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemFamilyHeading);
            case "bulk-create.bought.not-permitted":
                return this.localiser.Text(BulkCreateBoughtStringKeys.ProblemNotPermitted);
            case "import.cell.price-missing":
                return this.localiser.Text(BulkCreateStringKeys.RuleNoPrice);
            // Whether the earlier row is an option decides the wording: an option row is named by
            // its number and its coordinate values, a plain row by its number alone.
            case "import.cell.sku-repeated" when verdict.ClashRowKey is { } repeatedOf && this.IndexOfKey(repeatedOf) >= 0:
                return this.rows[this.IndexOfKey(repeatedOf)].IsOption
                    ? this.localiser.Text(BulkCreateOptionsStringKeys.RuleSkuInSheetOption, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["number"] = this.formatter.Count(this.IndexOfKey(repeatedOf) + 1),
                        ["option"] = string.Join(BulkCreateGridViewModel.OptionSeparator, this.rows[this.IndexOfKey(repeatedOf)].Coordinates.Select(each => each.Value)),
                    })
                    : this.localiser.Text(BulkCreateStringKeys.RuleSkuInSheetRow, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["number"] = this.formatter.Count(this.IndexOfKey(repeatedOf) + 1),
                    });
            default:
                break;
        }

        // For example, a message "Bad value" with the details a and b reads "Bad value a; b". With
        // no details, the message stands alone.
        var text = this.localiser.Text(ProductsImportProblemStringKeys.MessageOf(verdict.ProblemKey));
        return verdict.Detail.Count == 0 ? text : string.Join(' ', text, string.Join("; ", verdict.Detail));
    }

    /// <summary>
    /// Raises a change notice for every property the cell bar reads, so bindings fetch them again
    /// after the rows or verdicts have been replaced.
    /// </summary>
    private void NotifyCellBar()
    {
        this.Notify(nameof(this.ActiveColumnTitle));
        this.Notify(nameof(this.ActiveRowTitle));
        this.Notify(nameof(this.ActiveValueText));
        this.Notify(nameof(this.ActiveRuleText));
        this.Notify(nameof(this.IsRuleRefused));
        this.Notify(nameof(this.IsRuleAdvisory));
        this.Notify(nameof(this.IsRuleNeutral));
        this.Notify(nameof(this.FooterSelection));
        this.Notify(nameof(this.CanOpenOptions));
        this.Notify(nameof(this.OptionsDisabledReason));
        this.Notify(nameof(this.ShowsNearChoices));
        this.Notify(nameof(this.CanChooseSameProduct));
    }

    /// <summary>Moves the cursor to the next refused cell, from this one.</summary>
    public void NextRefusal()
    {
        // A negative index means no current data row, so the search starts as if from row 0.
        var start = this.DataIndex(this.activeRow);
        var from = start < 0 ? 0 : start;
        // Each row is visited once, wrapping past the end. With 5 rows and from 3 the order is 4,
        // 0, 1, 2, 3, so the current row is checked last. An empty grid skips the loop, which also
        // avoids a modulo by zero.
        for (var step = 1; step <= this.rows.Count; step++)
        {
            var index = (from + step) % this.rows.Count;
            if (!this.verdicts.TryGetValue(this.rows[index].Key, out var verdict))
            {
                continue;
            }

            // Only Error severity counts as a refusal. Within a row the first refused cell is
            // chosen, whatever column the cursor is in.
            var refused = verdict.Cells.FirstOrDefault(cell => cell.Severity == BulkCreateCellSeverity.Error);
            if (refused is not null)
            {
                this.GoTo(this.rows[index].Key, refused.ColumnId);
                return;
            }
        }
    }

    /// <summary>Puts the cursor on a named cell of a named row, bringing its column back to the grid and clearing a find that would hide it.</summary>
    public void GoTo(int rowKey, string columnId)
    {
        // An unknown row key or column id ends the call without moving the cursor.
        var rowIndex = this.IndexOfKey(rowKey);
        var spec = this.SpecOf(columnId);
        if (rowIndex < 0 || spec < 0)
        {
            return;
        }

        // A hidden column is shown before the cursor moves there. Spec 0 is never held in shown,
        // so it gets -1 rather than a shown position.
        if (spec > 0 && !this.shown.Contains(spec))
        {
            this.ShowColumn(spec);
        }

        var shownSpec = spec == 0 ? -1 : this.shown.IndexOf(spec);
        this.UnfoldFor(this.rows[rowIndex]); // a cell under a closed row cannot be rested on - open its group
        // If the row is still outside the visible set after unfolding, the find is emptied and
        // FindText is announced so the find box matches.
        if (this.ShownIndexOf(rowIndex) < 0)
        {
            this.FindInSet(string.Empty);
            this.Notify(nameof(this.FindText));
        }

        // The shown positions are read only now, after the column, fold and find changes that
        // could shift them.
        this.CellRequested?.Invoke(this, new BulkEditCellRequestedEventArgs(this.ShownIndexOf(rowIndex), shownSpec));
    }

    /// <summary>What is in the grid as a draft to hold, or <see langword="null"/> when nothing is.</summary>
    public BulkCreateDraft? BuildDraft()
    {
        // A null result is what SaveDraft takes to mean there is nothing to hold.
        if (this.filledCount == 0)
        {
            return null;
        }

        var draftRows = new List<BulkCreateDraftRow>(this.filledCount);
        foreach (var row in this.rows)
        {
            if (row.IsBlank)
            {
                continue;
            }

            var cells = new Dictionary<string, string>(StringComparer.Ordinal);
            // These lists stay null unless some column sets them, so a row with no marks stores
            // nulls rather than empty lists.
            List<string>? filled = null, cleared = null, typed = null;
            for (var column = 0; column < row.Cells.Length; column++)
            {
                var id = BulkCreateColumns.All[column].Id;
                // Empty text is never stored. On an option row, only columns whose family role is
                // StartingValue or OptionOwn are written.
                if (row.Cells[column].Length > 0 && (!row.IsOption || RoleAt(column, false) is BulkCreateFamilyRole.StartingValue or BulkCreateFamilyRole.OptionOwn))
                {
                    cells[id] = row.Cells[column];
                }

                if (row.IsFilled(column))
                {
                    (filled ??= []).Add(id);
                }

                // Cleared and Typed are bitmasks in which bit n stands for column n, so column 3
                // is tested with 8. MaskOf turns the id lists back into these masks.
                if ((row.Cleared & (1L << column)) != 0)
                {
                    (cleared ??= []).Add(id);
                }

                if ((row.Typed & (1L << column)) != 0)
                {
                    (typed ??= []).Add(id);
                }
            }

            // A FamilyKey of 0 marks a row outside any family, so both its family and head fields
            // are null. Near choices are kept as the strings RestoreDraft reads back.
            draftRows.Add(new BulkCreateDraftRow(
                cells,
                filled,
                cleared,
                typed,
                row.FamilyKey == 0 ? null : row.FamilyKey,
                row.FamilyKey == 0 ? null : row.IsHead,
                row.IsOption ? row.Coordinates.Select(each => new BulkCreateDraftCoordinate(each.Attribute, each.Value)).ToList() : null,
                EffectiveNearChoice(row) switch
                {
                    BulkCreateNearChoice.SameProduct => "same",
                    BulkCreateNearChoice.DifferentProduct => "different",
                    _ => null,
                }));
        }

        List<BulkCreateDraftFamily>? draftFamilies = null;
        foreach (var (key, spec) in this.familySpecs)
        {
            if (!this.headRows.ContainsKey(key))
            {
                continue; // a family whose parent row has gone is nothing to hold
            }

            (draftFamilies ??= []).Add(new BulkCreateDraftFamily(
                key,
                [.. spec.Attributes],
                spec.Ticked.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.Ordinal),
                [.. spec.NewValueKeys],
                spec.GiveBarcodes,
                spec.Folded));
        }

        var columns = new List<string> { "name" }; // the name column always leads
        // Columns follow their shown order after name. RestoreDraft drops name and any unknown id
        // when it reads them back.
        columns.AddRange(this.shown.Select(place => this.specs[place].Id));

        // The timestamp is taken in UTC.
        return new BulkCreateDraft(DateTimeOffset.UtcNow, columns, draftRows) { Version = 2, Families = draftFamilies };
    }

    /// <summary>Holds the sheet as it stands, or forgets what was held when nothing remains.</summary>
    private void SaveDraft()
    {
        // draftKept means a draft was saved or restored since the last clear. With it, an emptied
        // grid clears the store once and not again on every later save.
        var draft = this.BuildDraft();
        if (draft is not null)
        {
            this.draftKept = true;
            this.drafts.Save(draft);
            return;
        }

        if (this.draftKept)
        {
            this.draftKept = false;
            this.drafts.Clear();
        }
    }

    /// <summary>Settles a debounced draft save now, for a sheet about to be shut down.</summary>
    public void FlushDraft()
    {
        // Save comes first so that the flush settles this latest state and not an earlier one.
        this.SaveDraft();
        this.drafts.Flush();
    }

    /// <summary>Forgets the held draft.</summary>
    public void ForgetDraft()
    {
        this.draftKept = false;
        this.drafts.Clear();
    }

    /// <summary>Blanks every row, rebuilds the sheet from a draft, and returns the number of rows the draft held.</summary>
    public int RestoreDraft(BulkCreateDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Draft column ids become places. Unknown ids, spec 0 and repeats are dropped, and if none
        // remain the current columns stay as they are.
        var restored = new List<int>();
        foreach (var id in draft.ColumnIds)
        {
            var spec = this.SpecOf(id);
            if (spec > 0 && !restored.Contains(spec))
            {
                restored.Add(spec);
            }
        }

        if (restored.Count > 0)
        {
            this.shown.Clear();
            this.shown.AddRange(restored);
            this.columnsCustomised = true;
            this.RebuildColumns();
        }

        // Undo and redo are cleared as well, since their entries refer to the rows being replaced.
        this.rows.Clear();
        this.tickedKeys.Clear();
        this.undo.Clear();
        this.redo.Clear();
        this.familySpecs.Clear();

        var keyFor = new Dictionary<int, int>(); // a draft's family key to the key its head row is given now

        foreach (var stored in draft.Rows)
        {
            if (stored.Family is not null && !this.access.Variants && stored.Head != true) // without the right to variants only a family's head row stays, as a plain row
            {
                continue;
            }

            // Rows get fresh keys from nextKey, so keys stored in the draft are never reused.
            // keyFor links each stored family to its head's new key, and an option is kept only if
            // its head came earlier in draft.Rows.
            var row = new BulkCreateRow(this.nextKey++);
            if (stored.Family is { } key && this.access.Variants)
            {
                if (stored.Head == true)
                {
                    row.FamilyKey = row.Key; // a parent is its own family's thread: see BulkCreateFamily.cs
                    row.IsHead = true;
                    keyFor[key] = row.Key;
                }
                else if (keyFor.TryGetValue(key, out var head))
                {
                    row.FamilyKey = head;
                    row.Coordinates = [.. (stored.Coordinates ?? []).Select(each => new BulkCreateCoordinate(each.Attribute, each.Value))];
                }
                else
                {
                    continue; // an option with nothing to hang on falls away - see BulkCreateFamily.cs
                }
            }

            foreach (var (id, text) in stored.Cells)
            {
                // Cells for columns that are no longer known are dropped.
                var column = this.SpecOf(id);
                if (column >= 0)
                {
                    row.Cells[BulkCreateGridViewModel.PlaceOf[id]] = text;
                }
            }

            row.Filled = BulkCreateGridViewModel.MaskOf(stored.Filled);
            row.Cleared = BulkCreateGridViewModel.MaskOf(stored.Cleared);
            row.Typed = BulkCreateGridViewModel.MaskOf(stored.Typed);
            // Near choices are restored only on rows that are not options. A choice other than
            // None also stores the row's folded name in NearChoiceName.
            if (!row.IsOption)
            {
                row.NearChoice = stored.NearChoice switch
                {
                    "same" => BulkCreateNearChoice.SameProduct,
                    "different" => BulkCreateNearChoice.DifferentProduct,
                    _ => BulkCreateNearChoice.None,
                };
                row.NearChoiceName = row.NearChoice == BulkCreateNearChoice.None ? string.Empty : NameFold(row);
            }

            if (!row.IsOption && row.Cells[BulkCreateGridViewModel.PlaceOf["price_tax_inclusive"]].Length == 0)
            {
                row.Cells[BulkCreateGridViewModel.PlaceOf["price_tax_inclusive"]] = DefaultTick; // an old draft kept without the column - the default a fresh row carries
            }

            if (!row.IsOption && row.Cells[BulkCreateGridViewModel.PlaceOf["medicine"]].Length == 0)
            {
                row.Cells[BulkCreateGridViewModel.PlaceOf["medicine"]] = this.DefaultMedicine; // an old draft kept without the column - the default a fresh row carries
            }

            if (!row.IsOption && row.Cells[BulkCreateGridViewModel.PlaceOf["price_change_allowed"]].Length == 0)
            {
                row.Cells[BulkCreateGridViewModel.PlaceOf["price_change_allowed"]] = this.DefaultPriceChange; // an old draft kept without the column - the default a fresh row carries
            }

            this.rows.Add(row);
        }

        // Each family comes back under the key its head row was given now.
        foreach (var stored in draft.Families ?? [])
        {
            // A family whose head row did not come back is dropped with it.
            if (keyFor.TryGetValue(stored.Id, out var key))
            {
                this.familySpecs[key] = new BulkCreateFamilySpec(stored.Attributes, stored.Ticked.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value, StringComparer.Ordinal), stored.NewValues, stored.GiveBarcodes, stored.Folded);
            }
        }

        // Old verdicts are discarded and ScheduleCheck asks for new ones, so the problems shown
        // match the restored rows.
        this.verdicts = [];
        this.latest = null;
        this.RebuildFamilies();
        // At least one blank row is always added.
        this.AddBlankRows(Math.Max(BulkCreateGridViewModel.BlockSize, 1));
        this.ClearFind();
        this.ComputeVisible();
        this.sheet.RaiseReset();
        this.RecountFilled();
        this.NotifyLayout();
        this.NotifyCounts();
        this.NotifyCellBar();
        this.ScheduleCheck();
        this.Changed?.Invoke(this, EventArgs.Empty);
        // The result is the count the draft held, including any rows dropped above.
        return draft.Rows.Count;
    }

    /// <summary>
    /// Unknown ids are skipped and null gives 0. For example, ids at places 0 and 2 give 5.
    /// </summary>
    private static long MaskOf(List<string>? ids)
    {
        long mask = 0;
        foreach (var id in ids ?? [])
        {
            if (BulkCreateGridViewModel.PlaceOf.TryGetValue(id, out var place))
            {
                mask |= 1L << place;
            }
        }

        return mask;
    }

    /// <summary>Takes what a commit left: the made rows leave the grid, and the rest come back with their refusals as verdicts.</summary>
    public void ApplyOutcome(BulkCreateOutcome outcome)
    {
        // A row made with something missing counts as made too and leaves the grid.
        ArgumentNullException.ThrowIfNull(outcome);

        // the rows the commit made
        var made = outcome.Rows
            .Where(row => row.Result is BulkCreateRowResult.Made or BulkCreateRowResult.MadeWithSomethingMissing)
            .Select(row => row.RowKey)
            .ToHashSet();
        var refusals = new Dictionary<int, BulkCreateRowVerdict>();
        foreach (var row in outcome.Rows)
        {
            if (made.Contains(row.RowKey))
            {
                continue;
            }

            // Problems for the whole row are put on the name column as errors, so NextRefusal can
            // land on them. A row with neither cells nor problems gets no verdict.
            var cells = row.Cells.ToList();
            foreach (var key in row.ProblemKeys)
            {
                cells.Add(new BulkCreateCellVerdict("name", key, BulkCreateCellSeverity.Error, string.Empty, Array.Empty<string>()));
            }

            if (cells.Count > 0)
            {
                refusals[row.RowKey] = new BulkCreateRowVerdict(row.RowKey, BulkCreateRowClass.NeedsAttention, cells);
            }
        }

        // Made rows leave the ticked set as well, so no tick points at a missing row.
        this.rows.RemoveAll(row => made.Contains(row.Key));
        this.tickedKeys.RemoveWhere(made.Contains);
        this.undo.Clear();
        this.redo.Clear();
        // The draft is marked as held, so the SaveDraft below clears the store when the commit
        // leaves nothing to hold.
        this.draftKept = true;
        this.verdicts = refusals;
        this.latest = null;
        // Every row with a verdict here counts as one refusal.
        this.refusalCount = refusals.Count;

        // The grid is topped up with blank rows until it has BlockSize rows.
        if (this.rows.Count < BulkCreateGridViewModel.BlockSize)
        {
            this.AddBlankRows(BulkCreateGridViewModel.BlockSize - this.rows.Count);
        }

        this.ComputeVisible();
        this.sheet.RaiseReset();
        this.RecountFilled();
        this.Notify(nameof(this.CanUndo));
        this.Notify(nameof(this.CanRedo));
        this.NotifyCounts();
        this.NotifyCellBar();
        this.RaiseTicksChanged();

        // This holds the remaining rows, or clears the store when the commit made every row.
        this.SaveDraft();

        // Listeners hear of the change only after the draft has been written.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }
}
