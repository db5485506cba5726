using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    public string ChangeKeyHint { get; set; } = string.Empty;

    /// <summary>
    /// Replaced wholesale, never cleared in place, so anyone holding the previous dictionary keeps
    /// a consistent snapshot; keyed by row key, not by position.
    /// </summary>
    private Dictionary<int, BulkCreateRowVerdict> verdicts = new();

    /// <summary>
    /// The values typed on the rows, for each list's "Add ... to list".  Recomputed only when
    /// <see cref="typedNewVersion"/> moved on; the popover can reopen without a version bump,
    /// and a list of eight thousand rows is work worth not redoing.
    /// </summary>
    private readonly Dictionary<string, (int, IReadOnlyList<string>)> typedNewCache = new();

    /// <summary>
    /// Data order, not shown order; a row's Key stays fixed while its position can change, so
    /// lookups across edits go by key.
    /// </summary>
    private readonly List<BulkCreateRow> rows = new();
    /// <summary>
    /// Indexes into specs for the columns on screen, in display order; no duplicates are added by
    /// the apply paths shown.
    /// </summary>
    private readonly List<int> shown = new();
    private readonly Dictionary<string, double> widths = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys start at 1 and only grow, StartAgain included, so a key from an older attempt is never
    /// reused for a new row.
    /// </summary>
    private int nextKey = 1;
    private string pieceUnit = string.Empty;
    private IReadOnlyList<BulkCreateColumn> specs = Array.Empty<BulkCreateColumn>();
    /// <summary>
    /// Parallel to specs: placeOfSpec[i] is the cell position in a row for specs[i]; rebuilt
    /// whenever specs is.
    /// </summary>
    private int[] placeOfSpec = Array.Empty<int>();
    private int[] slots = Array.Empty<int>();
    private double rowHeight = 36;
    private double titleColumnWidth = 280;
    private string currentSet = "starting";
    /// <summary>
    /// Starts on column -1, i.e. no column chosen yet.
    /// </summary>
    private SheetRange selection = SheetRange.Single(0, -1);
    private int activeColumn = -1;
    private IReadOnlyList<BulkEditColumnSetChoice> columnSetChoices = Array.Empty<BulkEditColumnSetChoice>();

    /// <summary>The Left-Out panel's display-only entries (the owned view model's).</summary>
    public IReadOnlyList<BulkCreateLeftOut> LeftOutRows(int cap)
    {
        var entries = new List<BulkCreateLeftOut>();
        // Stops once cap entries are collected, so a long block is not walked past what the panel
        // will show.
        for (var i = 0; i < rows.Count && entries.Count < cap; i++)
        {
            if (!verdicts.TryGetValue(rows[i].Key, out var verdict))
            {
                continue;
            }

            // Only the first Left-severity cell becomes the row's entry; other problems on the
            // same row are not listed.
            var first = verdict.Cells.FirstOrDefault(cell =>
                cell.Severity == BulkCreateCellSeverity.Error);
            if (first is null)
            {
                continue;
            }

            var name = NameForListing(rows[i]);
            entries.Add(new BulkCreateLeftOut(
                rows[i].Key,
                localiser.Text(BulkCreateStringKeys.LeftOutRow, new Dictionary<string, string>(
                    StringComparer.Ordinal)
                {
                    ["number"] = formatter.Count(i + 1),
                    ["name"] = name.Length > 0 ? name : localiser.Text(BulkCreateStringKeys.NoName),
                }),
                ProblemText(first),
                first.ColumnId,
                localiser.Text(BulkCreateStringKeys.PageGoTo)));
        }

        return entries;
    }

    /// <summary>
    /// Start again: the owned view model's discard-without-asking behaviour, and its
    /// guarantee that nothing from the old attempt lingers under the new one — the
    /// storage key is the same by design, so the old draft goes too.
    /// </summary>
    public void StartAgain()
    {
        // Cancelled and the generation bumped first, so a check still in flight cannot write its
        // verdicts onto the fresh rows.
        pending?.Cancel();
        generation++;

        rows.Clear();
        tickedKeys.Clear();
        undo.Clear();
        redo.Clear();
        // A new dictionary instead of Clear, so a verdict set already handed out is not emptied
        // underneath its reader.
        verdicts = new Dictionary<int, BulkCreateRowVerdict>();
        latest = null;
        refusalCount = 0;
        familySpecs.Clear();
        RebuildFamilies();

        // Rows are refilled before Find is cleared and the view computed, so the reset shows a
        // full block instead of an empty sheet.
        AddBlankRows(BlockSize);
        ClearFind();
        ComputeVisible();
        sheet.RaiseReset();
        RecountFilled();
        // Comes after the rebuild; the draft shares the same storage key, so the old attempt is
        // dropped instead of coming back.
        ForgetDraft();

        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        NotifyCounts();
        NotifyCellBar();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---- the choice lists (owned): Add <x> / Add choice only — no column creation ---

    public BulkEditChoiceModel ChoicePopover =>
        choicePopover ??= new BulkEditChoiceModel(new ChoiceHost(this));

    /// <summary>
    /// The value lists' contents.  Wherever this is called, the typed-value memo is
    /// wiped out — the memo must never outlive the lists it was computed against.
    /// </summary>
    public void UseChoices(BulkCreateChoiceLists lists)
    {
        choices = lists ?? BulkCreateChoiceLists.None;
        // Moving the version is what invalidates typedNewCache; every change to the lists has to
        // go through it.
        typedNewVersion++;
    }

    /// <summary>
    /// The category taxes (per-kind percentage), for the proposed selling price's tax
    /// in the editor's consequences.
    /// </summary>
    public void UseCategoryTaxes(
        IReadOnlyDictionary<string, decimal> taxByCategory)
    {
        categoryTaxes = taxByCategory
            ?? new Dictionary<string, decimal>();
        // Also moves the typed-value version, so the memo is recomputed even though taxes do not
        // feed it.
        typedNewVersion++;
    }

    /// <summary>
    /// One column's list contents.  False when the column's list kind is free text (no
    /// popover opens).
    /// </summary>
    private bool BuildListItems(string id, ChoiceListContent content)
    {
        switch (id)
        {
            case "category":
                AddNames(content, choices.Categories);
                AddTypedOnOtherRows(content, id,
                    choices.Categories.Select(each => each.Title));
                // Category and brand keep free text and capitalise what was typed, so a new name
                // can be entered beside the list items.
                content.KeepsText = true;
                content.CapitaliseTyped = true;
                return true;
            case "brand":
                // Leaving a product unbranded is a valid choice, named in the list.
                content.Items.Add(new BulkEditChoiceItem(
                    localiser.Text(BulkEditGridStringKeys.ChoiceEmpty),
                    null, BulkEditValue.OfText(string.Empty)));
                AddNames(content, choices.Brands);
                AddTypedOnOtherRows(content, id,
                    choices.Brands.Select(each => each.Title));
                content.KeepsText = true;
                content.CapitaliseTyped = true;
                return true;
            // Units offer no "Add to list" entries: only the shop's own names.
            case "unit":
                AddNames(content, choices.Units);
                return true;
            case "dosage_form":
                AddSuggestions(content, choices.DosageForms);
                AddTypedOnOtherRows(content, id, choices.DosageForms);
                return true;
            case StorageConditionsId:
                AddSuggestions(content, choices.StorageConditions);
                AddTypedOnOtherRows(content, id, choices.StorageConditions);
                return true;
            case "type":
                foreach (var (label, value) in KindChoices())
                {
                    content.Items.Add(new BulkEditChoiceItem(
                        label, null, BulkEditValue.OfText(value)));
                }

                return true;
            case "device_type":
                foreach (var (label, value) in DeviceTypeChoices())
                {
                    content.Items.Add(new BulkEditChoiceItem(
                        label, null, BulkEditValue.OfText(value)));
                }

                return true;
        }

        // Unknown ids are treated as free text, and no popover opens for them.
        return false;
    }

    /// <summary>
    /// "Add &lt;x&gt; to list" items: the values typed under this column that are not yet on
    /// the list, each marked as new.
    /// </summary>
    private void AddTypedOnOtherRows(ChoiceListContent content, string id,
        IEnumerable<string> shopNames)
    {
        foreach (var name in TypedNewValues(id, shopNames))
        {
            content.Items.Add(new BulkEditChoiceItem(
                name, wordNew, BulkEditValue.OfText(name)));
        }
    }

    /// <summary>
    /// The rows typed under that column that the list does not already have — first
    /// occurrence, in the rows' order, trimmed, folded the way importing matches names.
    /// </summary>
    private IReadOnlyList<string> TypedNewValues(string id, IEnumerable<string> shopNames)
    {
        // A hit needs the stored version to equal the current one; a stale entry is recomputed and
        // overwritten rather than removed.
        if (typedNewCache.TryGetValue(id, out var cached)
            && cached.Item1 == typedNewVersion)
        {
            return cached.Item2;
        }

        // Throws for an id without a place, so this is only reached for columns BuildListItems
        // knows.
        var place = PlaceOf[id];
        IReadOnlyList<string> result;
        if (id == "category")
        {
            // Categories take their own matching rule; the other lists use the fold set below.
            result = TalroVia.Application.Interchange.Products.SheetCategories.NewOffers(
                shopNames, rows.Select(row => row.Cells[place]));
        }
        else
        {
            // The shop's names are folded first, so a typed value that only differs by that
            // folding counts as already known.
            var known = new HashSet<string>(
                shopNames.Select(TalroVia.Application.Interchange.Products.ImportText.Fold));
            var fresh = new List<string>();
            foreach (var row in rows)
            {
                var value = row.Cells[place].Trim();
                // known.Add returning false skips both names already on the list and repeats
                // further down, so only the first trimmed spelling is kept; for example "Box", "
                // box " gives just "Box" if folding ignores case.
                if (value.Length > 0
                    && known.Add(TalroVia.Application.Interchange.Products.ImportText.Fold(value)))
                {
                    fresh.Add(value);
                }
            }

            result = fresh;
        }

        typedNewCache[id] = (typedNewVersion, result);
        return result;
    }

    /// <summary>The shop's names, each with its detail.</summary>
    private static void AddNames(ChoiceListContent content, IReadOnlyList<BulkEditChoice> names)
    {
        foreach (var name in names)
        {
            content.Items.Add(new BulkEditChoiceItem(
                name.Title, name.Detail, BulkEditValue.OfText(name.Title)));
        }
    }

    /// <summary>Suggested values; the cell keeps free text, and the first six show as a hint.</summary>
    private static void AddSuggestions(ChoiceListContent content, IReadOnlyList<string> suggestions)
    {
        foreach (var suggestion in suggestions)
        {
            content.Items.Add(new BulkEditChoiceItem(
                suggestion, null, BulkEditValue.OfText(suggestion)));
        }

        content.KeepsText = true;
        // Only the first six make up the hint; the list itself holds every suggestion.
        content.Suggestions = string.Join(" · ", suggestions.Take(6));
    }

    /// <summary>The "*new*" marker's words, when there is one to show.</summary>
    private string wordNew = string.Empty;

    // ---- progressive option departments (the initial-product cycle) ------------

    private readonly Dictionary<int, BulkCreateFamilySpec> familySpecs = new();
    private readonly Dictionary<int, BulkCreateRow> headRows = new();
    private readonly Dictionary<int, List<BulkCreateRow>> optionRows = new();
    private readonly Dictionary<int, HashSet<string>> newValueKeysOfFamily = new();
    private readonly Dictionary<string, string> newValueCodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> existingValueCodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> attributeCodes = new(StringComparer.Ordinal);
    private BulkCreateOptionVocabulary optionVocabulary = BulkCreateOptionVocabulary.None;
    private readonly Dictionary<int, (string Name, string Sku)> suggestedSkus = new();
    private SheetRowKind[] kinds = Array.Empty<SheetRowKind>();
    private string wordOptionNew = string.Empty;
    private string optionsKeyHint = string.Empty;
    public string FillSelectionKeyHint { get; set; } = string.Empty;
    public string FindKeyHint { get; set; } = string.Empty;

    /// <summary>The per-kind taxes that feed the derived price.</summary>
    private IReadOnlyDictionary<string, decimal> categoryTaxes =
        new Dictionary<string, decimal>();

    /// <summary>The servers' choice lists (empty until they arrive).</summary>
    private BulkCreateChoiceLists choices = BulkCreateChoiceLists.None;

    private readonly List<EditStep> undo = new();
    private readonly List<EditStep> redo = new();
    private readonly HashSet<int> tickedKeys = new();

    /// <summary>The Find phrase, trimmed — empty when none is set.</summary>
    private string findText = string.Empty;

    public SheetWords SheetWords { get; private set; } = SheetWords.Empty;

    public IReadOnlyDictionary<string, string> Words { get; private set; }
        = new Dictionary<string, string>();

    /// <summary>Key hints — the build's working bindings (the owned step-3 behaviour).</summary>
    public string KeyHints { get; set; } = string.Empty;

    // ---- the owned model's contract (it reuses the shared presentation, unchanged) ---

    /// <summary>The sheet's columns, one for each shown column in order.</summary>
    private List<SheetColumn> sheetColumns = new();

    public BulkCreateGridViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        BulkEditColumnSetStore columnSets,
        BulkCreateDraftStore drafts,
        Func<BulkCreateCheckRequest, CancellationToken, Task<BulkCreateCheckCall>> check,
        INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(columnSets);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(check);

        this.localiser = localiser;
        this.formatter = formatter;
        this.currency = currency;
        this.columnSets = columnSets;
        this.drafts = drafts;
        this.check = check;
        this.notifier = notifier;
        sheet = new BulkCreateSheetSource(this);
        specs = BulkCreateColumns.Available(access);
        // Built before the columns are applied, because ColumnOf and the cell writes depend on it.
        placeOfSpec = specs.Select(column => PlaceOf[column.Id]).ToArray();
        ApplyStartingColumns();
        AddBlankRows(BlockSize);
        // Runs only after the rows and columns exist.
        Resolve();
    }

    public event EventHandler? Changed;

    public event EventHandler<BulkEditCellRequestedEventArgs>? CellRequested;

    public ISheetSource Sheet => sheet;

    public Currency Currency => currency;

    public ILocaliser Localiser => localiser;

    public IValueFormatter Formatter => formatter;

    public int FilledCount => filledCount;

    public bool HasRows => filledCount > 0;

    public int RefusalCount => refusalCount;

    public bool HasRefusals => refusalCount > 0;

    public bool CanUndo => undo.Count > 0;

    public bool CanRedo => redo.Count > 0;

    public bool AllRowsTicked
    {
        get => allTicked;
        set
        {
            if (allTicked == value)
            {
                return;
            }

            // Through the same per-row toggle everything else uses, in visible order.
            allTicked = value;
            // Goes through the shown rows only, so under Find the rows hidden by it keep their
            // ticks.
            for (var shownRow = 0; shownRow < VisibleCount; shownRow++)
            {
                SetTicked(shownRow, value);
            }

            Notify(nameof(AllRowsTicked));
            RaiseTicksChanged();
        }
    }

    public bool HasTicked => tickedKeys.Count > 0;

    /// <summary>How many rows the block holds.</summary>
    public int RowCount => rows.Count;

    // ---- the document controls that open in place (the 7-block shape) -------------

    public BulkEditColumnsPanelModel ColumnsPanel => columnsPanel ??= new BulkEditColumnsPanelModel(this);

    public void ToggleColumnsPanel() => ColumnsPanel.Toggle();

    public IReadOnlyList<BulkEditColumnSetChoice> ColumnSetChoices => columnSetChoices;

    /// <summary>The bound selection.</summary>
    public BulkEditColumnSetChoice? SelectedColumnSet
    {
        get => columnSetChoices.FirstOrDefault(choice =>
            string.Equals(choice.Id, currentSet, StringComparison.OrdinalIgnoreCase));
        set { if (value != null) SelectColumnSet(value.Id); }
    }

    /// <summary>
    /// The view's chosen row height (the view supplies its own points from its resources, so
    /// the constant never duplicates the XAML's setter); any other value takes the standard 36.
    /// </summary>
    public double RowHeight
    {
        get => rowHeight;
        set
        {
            // Only 32 and 40 are kept; anything else, 36 included, becomes 36. For example 38
            // becomes 36.
            var applied = value is 32 or 40 ? value : 36;
            if (applied == rowHeight)
            {
                return;
            }

            rowHeight = applied;
            Notify(nameof(RowHeight));
            SavePreferences();
        }
    }

    /// <summary>
    /// The view's fixed first column's measured width, kept between 60 and 600 and stored.
    /// </summary>
    public double TitleColumnWidth
    {
        get => titleColumnWidth;
        set
        {
            // Clamped before the compare, so setting 700 while the width is already 600 saves
            // nothing.
            var clamped = Math.Clamp(value, 60, 600);
            if (clamped == titleColumnWidth)
            {
                return;
            }

            titleColumnWidth = clamped;
            SavePreferences();
            Notify(nameof(TitleColumnWidth));
        }
    }

    public int FrozenColumns
    {
        // Capped by the shown column count, so with no columns the value reads 0 whatever was
        // stored.
        get => Math.Min(requestedFrozen, slots.Length);
        set
        {
            // Any value other than 1 counts as 0.
            var chosen = value == 1 ? 1 : 0;
            if (chosen == requestedFrozen)
            {
                return;
            }

            requestedFrozen = chosen;
            RebuildColumns();
            sheet.RaiseReset();
            SavePreferences();
            Notify(nameof(FrozenColumns));
        }
    }

    /// <summary>
    /// Called each time the page is entered, with the piece-unit name — every blank row's
    /// Unit cell takes it.
    /// </summary>
    /// <remarks>
    /// The category taxes feed the proposed selling price's tax in the editor's
    /// consequences — one read when the page is entered, like the rest.
    /// </remarks>
    public void Prepare(string unitName, BulkCreateAccess allowed,
        IReadOnlyDictionary<string, decimal>? taxByCategory = null,
        BulkCreateChoiceLists? choiceLists = null)
    {
        pieceUnit = unitName ?? string.Empty;
        categoryTaxes = taxByCategory ?? new Dictionary<string, decimal>();
        choices = choiceLists ?? BulkCreateChoiceLists.None;
        typedNewVersion++;
        access = allowed;
        specs = BulkCreateColumns.Available(access);
        placeOfSpec = specs.Select(column => PlaceOf[column.Id]).ToArray();
        shown.Clear();
        // Reset just before the check, so the saved preferences and column set are read again on
        // every entry.
        prepared = false;

        if (!prepared)
        {
            prepared = true;
            var saved = columnSets.Read();
            rowHeight = saved.RowHeight;
            requestedFrozen = saved.FrozenColumns;
            titleColumnWidth = saved.TitleWidth > 0 ? saved.TitleWidth : 280;
            // A saved set that no longer resolves, for example after access narrowed, falls back
            // to the starting columns.
            if (!TryApplySet(saved.LastSet ?? "starting"))
            {
                ApplyStartingColumns();
            }
        }

        // Only blank rows take the new unit and defaults; rows that already hold typing keep their
        // values.
        foreach (var row in rows)
        {
            if (row.IsBlank)
            {
                row.Cells[PlaceOf["unit"]] = pieceUnit;
            }
        }

        foreach (var row in rows)
        {
            if (row.IsBlank)
            {
                row.Cells[PlaceOf["price_tax_inclusive"]] = DefaultTick;
                row.Cells[PlaceOf["serial_capture"]] = DefaultSerial;
                row.Cells[PlaceOf["device_type"]] = DefaultDeviceType;
                row.Cells[PlaceOf["medicine"]] = DefaultMedicine;
                row.Cells[PlaceOf["price_change_allowed"]] = DefaultPriceChange;
            }
        }

        BuildColumnSetChoices();
        sheet.RaiseReset();
        // An empty name announces every property as changed.
        Notify(string.Empty);
    }

    // ---- rows & columns ------------------------------------------------------------

    /// <summary>
    /// Appends blank rows carrying the starting values; the shown rows are recomputed when
    /// they are tracked and no Find narrows them.
    /// </summary>
    private void AddBlankRows(int count)
    {
        for (var i = 0; i < count; i++)
        {
            var row = new BulkCreateRow(nextKey++);
            ApplyDefaults(row);
            rows.Add(row);
        }

        // Under Find the visible map is left alone, so the new blank rows stay hidden until Find
        // clears.
        if (visibleRows != null && !IsNarrowedByFind)
        {
            ComputeVisible();
        }
    }

    /// <summary>The fixed starting values a new blank row takes.</summary>
    private void ApplyDefaults(BulkCreateRow row)
    {
        row.Cells[PlaceOf["unit"]] = pieceUnit;
        row.Cells[PlaceOf["price_tax_inclusive"]] = DefaultTick;
        row.Cells[PlaceOf["serial_capture"]] = DefaultSerial;
        row.Cells[PlaceOf["device_type"]] = DefaultDeviceType;
        row.Cells[PlaceOf["medicine"]] = DefaultMedicine;
        row.Cells[PlaceOf["price_change_allowed"]] = DefaultPriceChange;
    }

    /// <summary>Ticked when the access starts with a device; otherwise empty.</summary>
    private string DefaultSerial => access.StartsWithDevice ? DefaultTick : string.Empty;

    /// <summary>The device line's starting kind, as its own word; empty off that line.</summary>
    private string DefaultDeviceType => access.StartsWithDevice
        ? BulkCreateDeviceTypes.WordOf(access.StartingDevice) : string.Empty;

    /// <summary>Ticked where the access shows Medicine; otherwise empty.</summary>
    private string DefaultMedicine => access.ShowsMedicine ? DefaultTick : string.Empty;

    /// <summary>"no" where a line's workflow does not allow later price changes; empty elsewhere.</summary>
    private string DefaultPriceChange => access.PriceChangeAllowedByDefault
        ? string.Empty : DefaultNo;

    private string DefaultOf(string id) => id switch
    {
        "unit" => pieceUnit,
        "price_tax_inclusive" => DefaultTick,
        "serial_capture" => DefaultSerial,
        "device_type" => DefaultDeviceType,
        "medicine" => DefaultMedicine,
        "price_change_allowed" => DefaultPriceChange,
        _ => string.Empty,
    };

    /// <summary>True while a Find phrase is set (trimmed; empty means none).</summary>
    private bool IsNarrowedByFind => findText.Length > 0;

    /// <summary>The number of rows shown (all of them when no Find is set).</summary>
    private int VisibleCount => visibleRows?.Length ?? rows.Count;

    /// <summary>A shown row's position in the data block (-1 when out of range).</summary>
    private int DataIndex(int shownRow) =>
        shownRow is >= 0 && shownRow < VisibleCount
            ? (visibleRows is { } shownMap ? shownMap[shownRow] : shownRow) : -1;

    /// <summary>A data row's position among the shown rows (-1 when it is not shown).</summary>
    private int ShownIndexOf(int dataIndex)
    {
        // Linear scan over the shown map; without Find the two indexes are the same.
        return visibleRows is { } shown ? Array.IndexOf(shown, dataIndex) : dataIndex;
    }

    private BulkCreateRow? RowAt(int shownRow) =>
        DataIndex(shownRow) is var position and >= 0 ? rows[position] : null;

    /// <summary>The position in <see cref="rows"/> of a row by its key (-1 when gone).</summary>
    private int IndexOfKey(int key)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Key == key)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Extends the data block when a navigation lands on the last shown row (never under Find).</summary>
    private void ExtendIfAtEnd(int row)
    {
        // Reaching the last shown row appends another block, so typing downward never runs out of
        // rows.
        if (!IsNarrowedByFind && row >= VisibleCount - 1)
        {
            AddBlankRows(BlockSize);
            sheet.RaiseReset();
        }
    }

    /// <summary>Starting columns: the access's starting set.</summary>
    private void ApplyStartingColumns()
    {
        shown.Clear();
        foreach (var id in BulkCreateColumns.Starting(access))
        {
            var place = SpecOf(id);
            // The test is > 0, so the spec at place 0 is never added here; the same test applies
            // in TryApplySet.
            if (place > 0)
            {
                shown.Add(place);
            }
        }

        currentSet = "starting";
        columnsCustomised = false;
        RebuildColumns();
    }

    /// <summary>A spec's place by its own identifier (-1 when not in this build).</summary>
    private int SpecOf(string id)
    {
        for (var i = 0; i < specs.Count; i++)
        {
            if (string.Equals(specs[i].Id, id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Applies a saved set — including the starting set — when any of its ids resolves
    /// in this build and allowance; false (leaving anything current in place) otherwise.
    /// </summary>
    private bool TryApplySet(string id)
    {
        IReadOnlyList<string>? columns = null;
        if (string.Equals(id, "starting", StringComparison.OrdinalIgnoreCase))
        {
            // "starting" is matched without case and resolves from access, not from the store.
            columns = BulkCreateColumns.Starting(access).ToList();
        }
        else if (columnSets.Read().Sets.FirstOrDefault(each => string.Equals(each.Name,
            id, StringComparison.OrdinalIgnoreCase)) is { } saved)
        {
            columns = saved.Columns.ToList();
        }

        if (columns is null)
        {
            return false;
        }

        var places = new List<int>();
        foreach (var column in columns)
        {
            var place = SpecOf(column);
            // Repeats in a saved set are dropped, keeping the first occurrence's order.
            if (place > 0 && !places.Contains(place))
            {
                places.Add(place);
            }
        }

        // A set where nothing resolves returns false without touching shown, so the current
        // columns stay.
        if (places.Count == 0)
        {
            return false;
        }

        shown.Clear();
        shown.AddRange(places);
        currentSet = id;
        columnsCustomised = false;
        RebuildColumns();
        return true;
    }

    private void RebuildColumns()
    {
        slots = shown.ToArray();
        // A leading reference column freezes along with the chosen count.
        var kindOffset = shown.Count > 0
            && specs[shown[0]].Kind == BulkCreateCellKind.Code ? 1 : 0;
        frozenColumns = Math.Min(requestedFrozen + kindOffset, slots.Length);
        sheetColumns = shown.Select(ColumnOf).ToList();
    }
}
