using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// Pure, testable seam analysing what the shop has typed: mapping into the product
/// wizard's own model, validation against the adopted reference data, and the planner's verdict.
[EditionFeature(Feature.IndustrySpecificAttributes)]
internal sealed class BulkCreatePlanning
{
    private BulkCreatePlanning(
        IReadOnlyList<BulkCreateEntry> entries,
        IReadOnlyList<string> columnIds,
        BulkCreateSheet sheet,
        ImportPlan plan,
        ImportSelection? selection,
        IReadOnlyDictionary<int, IReadOnlyList<BulkCreateCellVerdict>> packFindings,
        IReadOnlySet<int> skipped,
        Currency currency,
        BulkCreateBoughtRules.Families boughtFamilies,
        IReadOnlySet<string> shown)
    {
        ShownIds = shown;
        Entries = entries;
        ColumnIds = columnIds;
        Sheet = sheet;
        Plan = plan;
        Selection = selection;
        PackFindings = packFindings;
        SkippedPlaces = skipped;
        Currency = currency;
        BoughtFamilies = boughtFamilies;
    }

    /// The currency the stock page writes prices and the opening stock value in - `ToCheck`
    /// totals the bought value with its formatting, not that of the sheet.
    internal Currency Currency { get; }

    /// The families the companion column is divided into, computed once for the check and the runner.
    internal BulkCreateBoughtRules.Families BoughtFamilies { get; }

    /// The companion reading of one place, for the preview to show against that entry's other
    /// values.
    internal BulkCreateBoughtReading? BoughtOf(int place) =>
        BulkCreateBoughtRules.Read(Entries, place, ShownIds, Currency, BoughtFamilies);

    /// The identifiers of the columns the page shows.
    internal IReadOnlySet<string> ShownIds { get; }

    /// Rows held back by the shop's choice, to be reported with their reason and never written -
    /// the same verdict the sheet's own refusals get, in the same screen.
    internal IReadOnlySet<int> SkippedPlaces { get; }

    /// Pack readings that could not be made, keyed by entry, to be shown against their cell in the
    /// preview - the same verdict place the row's own refusal gets, so this page analyses a packed
    /// sheet too instead of leaving those cells out of the count.
    internal IReadOnlyDictionary<int, IReadOnlyList<BulkCreateCellVerdict>> PackFindings { get; }

    internal IReadOnlyList<BulkCreateEntry> Entries { get; }

    internal IReadOnlyList<string> ColumnIds { get; }

    /// The sheet analysed for `Plan`, with the numbers the preview shows beside each row.
    internal BulkCreateSheet Sheet { get; }

    internal ImportPlan Plan { get; }

    internal ImportSelection? Selection { get; }

    /// <param name="shown">The identifiers of the columns the shop is shown, once per run. The
    /// sheet always carries them all, so a column the shop has not been shown stays out of the
    /// sheet rather than every caller repeating the filter.</param>
    internal static BulkCreatePlanning Make(
        IReadOnlyList<BulkCreateEntry> entries,
        IReadOnlyList<string> columnIds,
        ImportSnapshot snapshot,
        ImportCapabilities capabilities,
        ImportEditionView view,
        Currency currency,
        Func<decimal, Guid?>? findTaxGroup = null,
        bool canMakeTaxGroup = false,
        bool mayRecordPurchase = false,
        bool newProductsAreMedicines = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(snapshot);

        Func<decimal, string?>? adoptedTax = findTaxGroup is null
            ? null
            : rate => findTaxGroup(rate) is { } uid
                ? snapshot.TaxGroups.FirstOrDefault(group => group.Uid == uid && group.IsAdopted)?.Code
                : null;

        // The columns the shop added but left blank are a choice this row made, not part of the
        // sheet: the planner's own rules of what a blank cell means run on the same sheet the
        // file path reads, so an untouched departure is one neither runner reports or changes.
        List<BulkCreateEntry> filled = entries.Where(entry => !entry.IsBlank).ToList();

        // The pack columns judge each reading in turn before the planner sees the sheet - a
        // reading that cannot be made is held with its own reason, and never becomes the value
        // of the file generated from the same model.
        Dictionary<int, IReadOnlyList<BulkCreateCellVerdict>> packFindings = [];
        if (view.Packs)
        {
            HashSet<string> chosenPacks = [.. columnIds];
            for (int place = 0; place < filled.Count; place++)
            {
                IReadOnlyList<BulkCreateCellVerdict> findings =
                    BulkCreatePackRules.Judge(filled[place], chosenPacks, currency);
                if (findings.Count > 0)
                {
                    packFindings[place] = findings;
                }
            }
        }

        HashSet<string> chosen = [.. columnIds];

        // The bought companion of an option column is read once, here, and both the placement and the
        // writer read the same word - two readings of one column is how a file and what an import writes
        // come apart, and here that would be about money.
        BulkCreateBoughtRules.Families bought = BulkCreateBoughtRules.FamiliesOf(filled, view.Variants);
        if (BulkCreateBoughtRules.IsActive(chosen))
        {
            for (int place = 0; place < filled.Count; place++)
            {
                IReadOnlyList<BulkCreateCellVerdict> bad = BulkCreateBoughtRules.Judge(
                    filled, place, chosen, currency, snapshot, mayRecordPurchase,
                    capabilities.CanSeeAndSetCost, bought, newProductsAreMedicines);
                if (bad.Count > 0)
                {
                    // Bought findings append to any pack findings already held for the place, so a
                    // row keeps both sets of reasons instead of the later check replacing the
                    // earlier one.
                    List<BulkCreateCellVerdict> all = packFindings.TryGetValue(place, out IReadOnlyList<BulkCreateCellVerdict>? found)
                        ? [.. found] : [];
                    all.AddRange(bad);
                    packFindings[place] = all;
                }
            }
        }

        // A held option member is a row the sheet writes but the file read back will not send
        // (the parent is held, so refusing only the option would place an option under a
        // parent that is not the row beside it). The parent's own refusal travels on as a copy
        // under the option's row, so the preview and the file report say the same thing on both
        // rows instead of the option row going without a reason.
        if (view.Variants)
        {
            AddFamilyHeldFindings(filled, columnIds, packFindings);
        }

        // A row the shop chose to treat as the same product as one the catalogue already holds is
        // held back: ExpandHeld goes over it too, for the same reason as above - a held parent
        // would otherwise leave its options to be written alone.
        HashSet<int> shownHeld = [];
        for (int place = 0; place < filled.Count; place++)
        {
            if (filled[place].NearChoice != BulkCreateNearChoice.SameProduct)
            {
                continue;
            }
            BulkCreateEntryFamily? family = filled[place].Family;
            // Only a standalone row or a family head is held directly; an option row chosen as the
            // same product is left to ExpandHeld, which holds it only when its head is held.
            if (family is null || family.IsHead)
            {
                shownHeld.Add(place);
            }
        }
        // Without variants there are no families to widen over, so the places the shop chose are
        // held as they stand.
        HashSet<int> held = view.Variants ? BulkCreateSheetBuilder.ExpandHeld(filled, shownHeld) : shownHeld;

        BulkCreateSheet sheet = BulkCreateSheetBuilder.Build(
            filled, columnIds, view, currency, adoptedTax, canMakeTaxGroup,
            packFindings.Keys.Union(held).ToList());
        ImportPlan plan = ImportPlanner.PlanWithOwners(
            sheet.Rows, snapshot, capabilities, view, sheet.ContinuationOwners,
            // Family owners are only handed to the planner when the sheet placed any.
            sheet.FamilyOwners.Count > 0 ? sheet.FamilyOwners : null);
        ImportSelection? selection = null;
        if (plan.Refusal == ImportRefusal.None)
        {
            // A selection exists only when the planner refused nothing; the totals further down
            // read it and fall back to zero or empty lists when it is null.
            selection = plan.Select(ProductImportMode.ValidRowsOnly, plan.CreateNewTaxonomy).WithoutCompletions();
        }

        return new BulkCreatePlanning(
            filled, columnIds, sheet, plan, selection, packFindings, held, currency, bought, chosen);
    }

    /// <summary>
    /// Marks every member of a family held back by <paramref name="findings"/> that carries no
    /// finding of its own. The mark goes on the product cell, or on the options cell of a head
    /// when the page shows it, so the shop sees where the family is being held.
    /// </summary>
    private static void AddFamilyHeldFindings(
        List<BulkCreateEntry> filled,
        IReadOnlyList<string> columnIds,
        Dictionary<int, IReadOnlyList<BulkCreateCellVerdict>> findings)
    {
        // With no findings there is nothing to widen, and ExpandHeld is never called on an empty
        // set.
        if (findings.Count == 0)
        {
            return;
        }

        HashSet<int> held = BulkCreateSheetBuilder.ExpandHeld(filled, [.. findings.Keys]);
        bool showsOptions = columnIds.Contains("options");
        foreach (int place in held)
        {
            // A member that already carries its own finding keeps it; the family mark goes only on
            // members held because of a neighbour.
            if (findings.ContainsKey(place))
            {
                continue;
            }

            string cell = filled[place].Family is { IsHead: true } && showsOptions
                ? "options"
                : "name";
            findings[place] = new BulkCreateCellVerdict[]
            {
                new(cell, "import.cell.family-held-back", BulkCreateCellSeverity.Error, string.Empty, [], null),
            };
        }
    }

    internal BulkCreateCheck ToCheck()
    {
        if (Plan.Refusal != ImportRefusal.None
            && !(Plan.Refusal == ImportRefusal.NoRows && (PackFindings.Count > 0 || SkippedPlaces.Count > 0)))
        {
            return BulkCreateCheck.Empty with { Refusal = Plan.Refusal };
        }

        // The planner names its issues by import column; the shop's cells are named by the
        // sheet's own column identifiers.
        Dictionary<string, string> idByImport = [];
        foreach (string imported in ColumnIds)
        {
            BulkCreateColumn? column = BulkCreateColumns.Find(imported);
            if (column is { IsSent: true })
            {
                // TryAdd keeps the first sheet column that feeds an import column, so when two
                // shown columns feed the same import column, the planner's issue is told against
                // the earlier one.
                idByImport.TryAdd(column.ImportColumn, column.Id);
            }
        }

        HashSet<string> chosen = [.. ColumnIds];
        List<List<BulkCreateCellVerdict>> cells = Entries
            .Select(_ => new List<BulkCreateCellVerdict>()).ToList();
        RowClass[] rowClasses = new RowClass[Entries.Count];
        DuplicateReason?[] reasons = new DuplicateReason?[Entries.Count];
        // A line is still one product even with options: a continuation row the planner
        // did not pass holds back the entry it belongs to, unless that entry is already a duplicate.
        HashSet<int> heldOption = [];
        for (int place = 0; place < Entries.Count; place++)
        {
            // A skipped place is counted as a duplicate from the start, so it never reaches the
            // Ready class even though the plan has no row for it.
            rowClasses[place] = SkippedPlaces.Contains(place) ? RowClass.Duplicate : RowClass.Ready;
            if (PackFindings.TryGetValue(place, out IReadOnlyList<BulkCreateCellVerdict>? found))
            {
                cells[place].AddRange(found);
            }
        }
        foreach (PlannedRow row in Plan.Rows)
        {
            // A planned line that maps to no entry is skipped; its issues have no cell to be shown
            // against.
            if (!Sheet.Lines.TryGetValue(row.Line, out BulkCreateLine? line))
            {
                continue;
            }
            if (!row.IsContinuation)
            {
                // Only the product's own row sets the entry's class and duplicate reason;
                // continuation rows can only hold the entry back through heldOption.
                rowClasses[line.Entry] = row.CountsAs;
                reasons[line.Entry] = row.DuplicateReason;
            }
            else if (row.CountsAs is RowClass.Fixable or RowClass.Invalid
                     && rowClasses[line.Entry] != RowClass.Duplicate)
            {
                heldOption.Add(line.Entry);
            }

            foreach (CellIssue issue in row.Issues)
            {
                string? cell = FamilyCellOf(issue.ProblemKey, line.Entry, chosen)
                    ?? CellOf(issue.Column, line, idByImport, chosen);
                BulkCreateCellSeverity severity = issue.Severity == CellIssueSeverity.Warning
                    ? BulkCreateCellSeverity.Warning : BulkCreateCellSeverity.Error;
                // An unknown tax group typed as a rate is reported with this module's own key,
                // since no group could be made for that rate.
                string key = issue.ProblemKey == "import.cell.unknown-tax-group"
                          && BulkEditTaxRate.TryRead(issue.Typed, out _)
                    ? "bulk-create.tax-rate.not-made"
                    : issue.ProblemKey;
                cells[line.Entry].Add(new BulkCreateCellVerdict(
                    cell,
                    key,
                    severity,
                    issue.Typed,
                    issue.Detail,
                    ClashOf(issue, line.Entry)));
            }
        }

        HashSet<string> newCategories = NamesOf(
            Plan.NewTaxonomy.NewCategories.SelectMany(each => new[] { each.Path, each.Name }), CategoryKey);
        HashSet<string> newBrands = NamesOf(
            Plan.NewTaxonomy.NewBrands.Select(each => each.Name), ImportText.Fold);
        int ready = 0;
        int needs = 0;
        int duplicates = 0;
        var verdicts = new List<BulkCreateRowVerdict>();
        var rowClass = new BulkCreateRowClass[Entries.Count];
        HashSet<int> readyLines = [];
        for (int place = 0; place < Entries.Count; place++)
        {
            BulkCreateRowClass cls;
            if (rowClasses[place] == RowClass.Duplicate)
            {
                cls = BulkCreateRowClass.Duplicate;
                // The duplicate or skipped reason is inserted first, so it heads the row's cells
                // before any issues the planner attached.
                cells[place].Insert(0, SkippedPlaces.Contains(place)
                    ? SkippedVerdict(place)
                    : DuplicateVerdict(place, reasons[place], chosen));
                duplicates++;
            }
            else if (rowClasses[place] == RowClass.Ready && !heldOption.Contains(place)
                     && !cells[place].Any(each => each.Severity == BulkCreateCellSeverity.Error))
            {
                cls = BulkCreateRowClass.Ready;
                ready++;
                // Only a ready line's packs and opening stock are counted below.
                readyLines.Add(Sheet.ProductLines[place]);
            }
            else
            {
                cls = BulkCreateRowClass.NeedsAttention;
                needs++;
            }

            // MarkNew runs for every class, duplicates included, and stays silent on a cell that
            // already has an error, so a refused category is not also announced as new.
            MarkNew(cells[place], Entries[place], "category",
                "bulk-create.new.category", newCategories, CategoryKey);
            MarkNew(cells[place], Entries[place], "brand",
                "bulk-create.new.brand", newBrands, ImportText.Fold);

            rowClass[place] = cls;
            verdicts.Add(new BulkCreateRowVerdict(Entries[place].RowKey, cls, cells[place]));
        }

        // What the import would write: the write units of the ready lines, their packs,
        // and the opening stock they set up with its value at cost.
        int setUp = 0;
        decimal stock = 0;
        int packs = 0;
        decimal bought = 0m;
        if (Selection is not null)
        {
            // Only write units of ready lines count; a unit with zero or negative opening quantity
            // adds its packs but no stock. For example 4 units at a cost of 2.50 add 10.00, and a
            // missing cost counts as 0.
            foreach (ImportWriteUnit unit in Selection.WriteUnits.Where(unit => readyLines.Contains(unit.Line)))
            {
                packs += unit.Packs.Count;
                if (unit.OpeningQuantity > 0m)
                {
                    setUp++;
                    stock += unit.OpeningQuantity * (unit.Product.Cost ?? 0m);
                }
            }
        }
        List<BulkCreateNewName> newCategoryRows = Selection is null
            ? []
            : Selection.Taxonomy.NewCategories.Select(each => new BulkCreateNewName(each.Path, each.RowCount)).ToList();
        List<BulkCreateNewName> newBrandRows = Selection is null
            ? []
            : Selection.Taxonomy.NewBrands.Select(each => new BulkCreateNewName(each.Name, each.RowCount)).ToList();

        // What an import would record as a purchase: the ready rows that carry a bought reading,
        // and the total of those readings' values.
        int boughtRows = 0;
        decimal boughtTotal = 0m;
        for (int place = 0; place < Entries.Count; place++)
        {
            // Bought totals count ready rows only, whereas FamiliesOf sums bought over every
            // member whatever its class.
            if (rowClass[place] == BulkCreateRowClass.Ready
                && BoughtOf(place) is { } value)
            {
                boughtRows++;
                boughtTotal += value.Value;
            }
        }

        List<BulkCreateFamilyVerdict> families = FamiliesOf(
            rowClass, verdicts, out int optionsReady, out int barcodesToIssue);

        List<BulkCreateNewValue> newValues = Selection is null
            ? []
            : Selection.Taxonomy.NewAttributeValues
                .Select(each => new BulkCreateNewValue(each.Attribute, each.Value, each.RowCount))
                .ToList();
        return new BulkCreateCheck(
            ImportRefusal.None,
            verdicts,
            ready,
            needs,
            duplicates,
            newCategoryRows,
            newBrandRows,
            setUp,
            stock,
            packs) { Families = families, NewValues = newValues, OptionsReady = optionsReady, BarcodesToIssue = barcodesToIssue, BoughtRows = boughtRows, BoughtTotal = boughtTotal };
    }

    /// <summary>
    /// One verdict per variant family. A duplicate family is told once against its head
    /// regardless of how the options read.
    /// </summary>
    private List<BulkCreateFamilyVerdict> FamiliesOf(
        BulkCreateRowClass[] rowClasses,
        List<BulkCreateRowVerdict> verdicts,
        out int optionsReady,
        out int barcodesToIssue)
    {
        optionsReady = 0;
        barcodesToIssue = 0;
        List<BulkCreateFamilyVerdict> families = [];
        // Without any head in the sheet there are no families, and both out counts stay at zero.
        if (Sheet.HeadOfEntry.Count == 0)
        {
            return families;
        }

        // Every entry that belongs to a family, grouped under the head it continues (the entry
        // itself for a parent) - the planned rows only know their physical lines, so the entries
        // the plan folded away are recovered here rather than asked of it again.
        List<int> heads = [];
        Dictionary<int, List<int>> members = [];
        for (int place = 0; place < Entries.Count; place++)
        {
            if (!Sheet.HeadOfEntry.TryGetValue(place, out int head))
            {
                continue;
            }
            if (!members.TryGetValue(head, out List<int>? placed))
            {
                placed = [];
                members[head] = placed;
                heads.Add(head);
            }
            placed.Add(place);
        }
        // Heads are sorted so families come out in sheet order, whatever order their first member
        // was found in.
        heads.Sort();

        // ToDictionary assumes each planned row has its own line; a repeated line would throw
        // here.
        Dictionary<int, PlannedRow> rowByLine = Plan.Rows.ToDictionary(row => row.Line);
        TaxonomyRegistry registry = new(Plan.Snapshot);

        foreach (int head in heads)
        {
            List<int> entries = members[head];
            List<BulkCreateOptionPrice> prices = new(entries.Count);
            List<int> heldOptions = [];
            decimal? lowest = null, highest = null;
            decimal opening = 0m, value = 0m;
            // Bought is summed over the family's own readings, whatever held the row.
            decimal bought = 0m;
            decimal boughtValue = 0m;
            int missing = 0;

            // A family starts as ready only if its head is; any member that is not ready clears
            // this below.
            bool ready = rowClasses[head] == BulkCreateRowClass.Ready;
            if (HoldsProblemOf(verdicts[head], rowClasses[head]))
            {
                heldOptions.Add(Entries[head].RowKey);
            }

            foreach (int option in entries)
            {
                BulkCreateEntry entry = Entries[option];
                // Every entry grouped under a head has a family, which is why the null-forgiving
                // access holds here.
                BulkCreateEntryFamily family = entry.Family!;
                int line = Sheet.ProductLines[option];

                // A member the plan has no row for reads as no price, zero quantity and zero
                // value.
                rowByLine.TryGetValue(line, out PlannedRow? planned);
                decimal? price = planned?.AsTyped.Price;
                decimal quantity = planned?.AsTyped.OpeningQuantity ?? 0m;
                decimal v = quantity * (planned?.AsTyped.Cost ?? 0m);

                prices.Add(new BulkCreateOptionPrice(
                    entry.RowKey,
                    family.Coordinates,
                    price,
                    Sheet.OptionsWithOwnPrice.Contains(option),
                    quantity,
                    v));

                if (price is { } p)
                {
                    // Lowest and highest start as null and take the first price seen; for prices
                    // 5, 3 and 8 they end as 3 and 8. Members without a price leave them
                    // unchanged.
                    lowest = lowest is { } n && n <= p ? n : p;
                    highest = highest is { } m && m >= p ? m : p;
                }
                opening += quantity;
                value += v;
                if (BoughtOf(option) is { } read)
                {
                    bought += read.Quantity;
                    boughtValue += read.Value;
                }

                if (rowClasses[option] == BulkCreateRowClass.Ready)
                {
                    optionsReady++;
                    // A ready option with an empty barcode whose stated owner asks for one gets
                    // a barcode issued.
                    if (Sheet.FamilyOwners.TryGetValue(line, out StatedOption stated) && stated.IssueBarcode
                        && planned is { AsTyped.Barcode: { Length: 0 } })
                    {
                        barcodesToIssue++;
                    }
                }
                else
                {
                    ready = false;
                }

                if (HoldsProblemOf(verdicts[option], rowClasses[option]))
                {
                    heldOptions.Add(entry.RowKey);
                }

                // A member counts once toward missing when any of its option values would have to
                // be created, however many there are.
                if (family.Coordinates.Any(pair => registry
                        .ResolveCoordinate(pair.Attribute, pair.Value).NeedsCreation))
                {
                    missing++;
                }
            }

            // A duplicate head makes the whole family a duplicate, whatever its options read.
            BulkCreateRowClass cls = rowClasses[head] == BulkCreateRowClass.Duplicate
                ? BulkCreateRowClass.Duplicate
                : ready ? BulkCreateRowClass.Ready : BulkCreateRowClass.NeedsAttention;
            families.Add(new BulkCreateFamilyVerdict(
                Entries[head].RowKey,
                cls,
                [.. entries.Select(option => Entries[option].RowKey)],
                [.. Entries[entries[0]].Family!.Coordinates.Select(pair => pair.Attribute)],
                entries.Count,
                lowest,
                highest,
                opening,
                value,
                prices,
                heldOptions,
                missing) { Bought = bought, BoughtValue = boughtValue });
        }

        return families;
    }

    /// <summary>
    /// Whether this row carries a problem serious enough to hold its variant family back - a row
    /// held as a duplicate, or any error other than the family-held-back mark itself.
    /// </summary>
    private static bool HoldsProblemOf(BulkCreateRowVerdict verdict, BulkCreateRowClass rowClass) =>
        rowClass == BulkCreateRowClass.Duplicate
        || verdict.Cells.Any(cell => cell.Severity == BulkCreateCellSeverity.Error
                                     && cell.ProblemKey != "import.cell.family-held-back");

    /// <summary>
    /// The column a family-level problem of this row is told against: the options cell of a head
    /// when the page shows it, else the product name.
    /// </summary>
    private string? FamilyCellOf(string problemKey, int entry, HashSet<string> chosen)
    {
        // Only these two keys are family-level; any other issue falls through to CellOf.
        bool familyLevel = problemKey == "import.cell.family-held-back"
            || problemKey == "import.cell.too-many-options";
        if (!familyLevel)
        {
            return null;
        }
        BulkCreateEntryFamily? family = Entries[entry].Family;
        return family is { IsHead: true } && chosen.Contains("options")
            ? "options"
            : "name";
    }

    /// <summary>
    /// The shop's column a planner issue is told against. A pack issue goes to the pack unit's
    /// own column of the same kind, else to its size column; other import columns go to the
    /// column that feeds them, and whatever has no column of its own goes to the product name.
    /// </summary>
    private static string? CellOf(
        string importColumn, BulkCreateLine line, Dictionary<string, string> idByImport, HashSet<string> chosen)
    {
        if (ProductImportColumns.Find(importColumn)?.Group == ProductImportColumnGroup.Packs)
        {
            // A pack issue without a pack unit, or whose candidate columns are not shown, falls
            // through to the product name.
            if (line.PackUnit.Length > 0)
            {
                string word = importColumn switch
                {
                    "pack_sell_price" => "price",
                    "pack_barcode" => "barcode",
                    _ => "size"
                };
                // The column of the matching kind is tried first, then the unit's size column, so
                // an unshown price or barcode column still lands on that unit.
                foreach (string candidate in new[] { line.PackUnit + "_" + word, line.PackUnit + "_size" })
                {
                    if (chosen.Contains(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }
        else if (idByImport.TryGetValue(importColumn, out string? id))
        {
            return id;
        }
        else if (importColumn == "device_type"
            && chosen.Contains("serial_capture"))
        {
            return "serial_capture";
        }
        else if (importColumn == "opening_qty")
        {
            // Which of the three stock columns the shop filled is not known to this seam any more,
            // so the first of them the page shows is named.
            foreach (string candidate in new[]
                     { "box_stock", "carton_stock", "strip_stock" })
            {
                if (chosen.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
        return "name";
    }

    private BulkCreateCellVerdict SkippedVerdict(int entry) =>
        Entries[entry].Family is { IsHead: false }
            ? new("name", "import.cell.family-held-back",
                  BulkCreateCellSeverity.Error, string.Empty)
            : new("name", "bulk-create.near.skipped",
                  BulkCreateCellSeverity.Error, Entries[entry].Cell("name").Trim());

    private BulkCreateCellVerdict DuplicateVerdict(
        int entry, DuplicateReason? reason, HashSet<string> chosen)
    {
        BulkCreateEntry row = Entries[entry];
        switch (reason)
        {
            // Each duplicate reason names its own column only when the page shows it; otherwise it
            // falls to the name-in-shop default.
            case DuplicateReason.SkuInShop when chosen.Contains("sku"):
                return new("sku", "bulk-create.duplicate.sku-in-shop",
                           BulkCreateCellSeverity.Error, row.Cell("sku").Trim());
            case DuplicateReason.BarcodeInShop when chosen.Contains("barcode"):
                return new("barcode", "bulk-create.duplicate.barcode-in-shop",
                           BulkCreateCellSeverity.Error, row.Cell("barcode").Trim());
            // The refusal names the earlier row itself, so the shop sees which of its own lines
            // it collided with.
            case DuplicateReason.NameInFile:
                return new("name", "bulk-create.duplicate.name-in-sheet",
                           BulkCreateCellSeverity.Error, row.Cell("name").Trim(),
                           ClashRowKey: EarlierRowWithName(entry));
            case DuplicateReason.ParentAlreadyHere:
                return new("name", "bulk-create.duplicate.family-already-here",
                           BulkCreateCellSeverity.Error, string.Empty);
            // An option carrying the same values, on the head the product stands under.
            case DuplicateReason.VariantInFile:
                return new("name", "bulk-create.duplicate.option-in-sheet",
                           BulkCreateCellSeverity.Error, string.Empty, ClashRowKey: EarlierOptionWithSameValues(entry));
            default:
                return new("name", "bulk-create.duplicate.name-in-shop",
                           BulkCreateCellSeverity.Error, row.Cell("name").Trim());
        }
    }

    /// <summary>
    /// The row a problem's clash is named against: for a repeated SKU, the earlier row carrying
    /// the same SKU; no pointer is claimed for any other problem.
    /// </summary>
    private int? ClashOf(CellIssue issue, int entry) => issue.ProblemKey switch
    {
        "import.cell.sku-repeated" => EarlierRowWithSku(entry),
        _ => null,
    };

    /// <summary>The earlier entry carrying the same option values under the same head.</summary>
    private int? EarlierOptionWithSameValues(int entry)
    {
        if (!Sheet.HeadOfEntry.TryGetValue(entry, out int head))
        {
            return null;
        }

        string key = CanonicalOf(Entries[entry]);
        // Only earlier places are searched, so the first row of a repeated option set gets no
        // clash pointer and each later one points at that first row.
        for (int place = 0; place < entry; place++)
        {
            if (Sheet.HeadOfEntry.TryGetValue(place, out int otherHead)
                && otherHead == head
                && CanonicalOf(Entries[place]) == key)
            {
                return Entries[place].RowKey;
            }
        }

        return null;
    }

    /// <summary>A row's option values in the canonical form the duplication is judged on.</summary>
    private static string CanonicalOf(BulkCreateEntry entry)
    {
        List<ImportVariantPair> raw = [];
        raw.AddRange((entry.Family?.Coordinates ?? []).Select(pair =>
            new ImportVariantPair(pair.Attribute.Trim(), pair.Value.Trim())));
        return ImportVariantKeys.Canonical(raw);
    }

    /// <summary>The first earlier entry carrying the same product name, compared by the same
    /// fold the planner uses.</summary>
    private int? EarlierRowWithName(int entry)
    {
        string key = ImportText.Fold(Entries[entry].Cell("name"));
        for (int place = 0; place < entry; place++)
        {
            // A blank name or SKU never claims a clash, even against another blank.
            if (key.Length > 0
                && ImportText.Fold(Entries[place].Cell("name")) == key)
            {
                return Entries[place].RowKey;
            }
        }
        return null;
    }

    /// <summary>The first earlier entry carrying the same SKU text, trimmed and compared
    /// ordinally ignoring case.</summary>
    private int? EarlierRowWithSku(int entry)
    {
        string sku = Entries[entry].Cell("sku").Trim();
        for (int place = 0; place < entry; place++)
        {
            if (sku.Length > 0
                && string.Equals(Entries[place].Cell("sku").Trim(), sku, StringComparison.OrdinalIgnoreCase))
            {
                return Entries[place].RowKey;
            }
        }
        return null;
    }

    /// <summary>Normalizes a category path to its key, so a new deep chain is read once
    /// instead of reporting every segment below the root as its own new category.</summary>
    private static string CategoryKey(string text) => CategoryPaths.KeyOf(CategoryPaths.Split(text));

    private static HashSet<string> NamesOf(IEnumerable<string> names, Func<string, string> keyOf)
    {
        // Keys are compared ordinally because keyOf has already folded or normalised them; an
        // empty key is dropped so a blank name never marks a cell as new.
        HashSet<string> built = new(StringComparer.Ordinal);
        foreach (string name in names)
        {
            string key = keyOf(name);
            if (key.Length > 0)
            {
                built.Add(key);
            }
        }
        return built;
    }

    private static void MarkNew(
        List<BulkCreateCellVerdict> cells, BulkCreateEntry row, string columnId, string key,
        HashSet<string> news, Func<string, string> keyOf)
    {
        string typed = row.Cell(columnId).Trim();
        // Nothing is marked when the cell is blank, no new names exist, or the same column already
        // holds an error.
        if (typed.Length == 0 || news.Count == 0
            || cells.Exists(each => each.ColumnId == columnId && each.Severity == BulkCreateCellSeverity.Error))
        {
            return;
        }

        if (news.Contains(keyOf(typed)))
        {
            cells.Add(new BulkCreateCellVerdict(columnId, key, BulkCreateCellSeverity.New, typed));
        }
    }
}
