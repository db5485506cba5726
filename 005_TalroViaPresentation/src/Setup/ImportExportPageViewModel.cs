using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroVia.Application.Interchange;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>Import &amp; export — three tabs; every tab but History opens
/// with a tile picker.</summary>
[EditionFeature(Feature.InterchangeImportExport)]
public sealed class ImportExportPageViewModel : SettingsPageViewModel
{
    /// <summary>The tab keys — also the keys the declaration uses.</summary>
    public const string ImportTabKey = "import";

    /// <summary>The Export tab's key.</summary>
    public const string ExportTabKey = "export";

    /// <summary>The History tab's key.</summary>
    public const string HistoryTabKey = "history";

    private readonly ImportExportServices services;

    // ── Import ───────────────────────────────────────────────────────────

    private IImportExportFiles? files;
    private ImportTileViewModel? selectedTile;

    // ── Export ───────────────────────────────────────────────────────────

    private ImportTileViewModel? selectedExportTile;
    private ChipOption? selectedFormat;
    private int exporting;

    /// <summary>An export whose text cannot be written in its own character
    /// set waits here — the operator is asked rather than having characters
    /// silently become question marks.</summary>
    private bool pendingUnrepresentable;

    private string exportStatus = string.Empty;
    private InlineNoticeTone exportTone = InlineNoticeTone.Positive;

    // ── History ──────────────────────────────────────────────────────────

    private bool historyNewestFirst = true;
    private bool historyLoaded;
    private bool historyLoading;
    private ChipOption? selectedHistoryFilter;

    /// <summary>Everything one actor may read — newest first — each carrying
    /// who it was by, so either filter and either order is a re-sort, never
    /// a query.</summary>
    private readonly List<ImportHistoryEntryLine> historyLines = [];

    /// <summary>The sub-page line of an import — what the latest import was,
    /// and by whom.</summary>
    private string lastImportLine = string.Empty;

    /// <summary>Wires the page to its services and declares the tabs the
    /// actor may use.</summary>
    public ImportExportPageViewModel(ImportExportServices services)
        : base(
            (services ?? throw new ArgumentNullException(nameof(services))).Localiser,
            NavigationDestination.SetupImportExport,
            SetupStringKeys.MenuImportExport,
            services.Navigator)
    {
        this.services = services;
        Words = new ImportExportWords(services.Localiser);
        Flow = new ImportFlowViewModel(
            services.Flow,
            SetupImportStringKeys.WizardLeave,
            SetupImportStringKeys.WizardLeaveName);
        Flow.Imported += OnImported;

        // The pointer depends on the import loop's landing step — tell it
        // when that moves.
        Flow.PropertyChanged += (_, e) =>
        {
            // A null or empty property name means every property may have changed, so it is
            // treated like a change to IsLanding.
            if (e.PropertyName is null or "" or nameof(ImportFlowViewModel.IsLanding))
            {
                Notify(nameof(ShowsProductImportPointer));
                Notify(nameof(ShowsProductImportPointerAlone));
            }
        };

        ImportTiles = [];
        ExportTiles = [];
        FormatChips = [];
        HistoryFilters = [];
        HistoryRows = [];

        // Import needs a class imported here, which leaves out products; export counts every
        // class, products included.
        var canImport = ImportClasses().Count > 0;
        var canExport = ClassesFor(DataClasses.ExportPermissionOf).Count > 0;
        var canSeeHistory = services.Permissions.Has(Permissions.AuditView);
        CanImport = canImport;
        CanExport = canExport;
        CanSeeHistory = canSeeHistory;

        var declared = new List<SettingsTabSpec>();
        if (canImport)
        {
            // The tabs are added in TabSpecs order, import then export then history, so the fixed
            // indexes must match that list.
            declared.Add(TabSpecs[0]);
        }

        if (canExport)
        {
            declared.Add(TabSpecs[1]);
        }

        if (canSeeHistory)
        {
            declared.Add(TabSpecs[2]);
        }

        // With no tab declared the page shows only the product import pointer.
        HasNoTab = declared.Count == 0;
        DeclareTabs([.. declared]);

        // Only settings on a declared tab, whose permission is held, are
        // searchable.
        foreach (var spec in Specs)
        {
            // A setting is searchable only when its tab is declared and its own permission is
            // held; a declared tab alone is not enough, since one class may be allowed while
            // another is not.
            if (spec.TabKey is { } tab
                && declared.Any(declaredTab =>
                    string.Equals(declaredTab.Key, tab, StringComparison.Ordinal))
                && services.Permissions.Has(spec.RequiredPermission))
            {
                RegisterSetting(spec);
            }
        }

        // History reloads each time the page is shown, since other desks may have imported or
        // exported since.
        RefreshWhenShown(LoadHistoryAsync);
        Initialise();
    }

    /// <summary>Loads the history.</summary>
    public Task LoadAsync()
    {
        return LoadHistoryAsync();
    }

    /// <summary>The three tabs.</summary>
    public static IReadOnlyList<SettingsTabSpec> TabSpecs { get; } =
        [
            new(ImportTabKey, SetupImportStringKeys.TabImport),
            new(ExportTabKey, SetupImportStringKeys.TabExport),
            new(HistoryTabKey, SetupImportStringKeys.TabHistory),
        ];

    /// <summary>The searchable settings, each gated by its own
    /// permission.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } =
        [
            new(
                "import.customers",
                SetupImportStringKeys.SearchImportCustomers,
                SetupImportStringKeys.SearchImportCustomersText,
                ImportTabKey,
                Permission: DataClasses.ImportPermissionOf(DataClass.Customers),
                Feature: Feature.InterchangeImportExport),
            new(
                "import.suppliers",
                SetupImportStringKeys.SearchImportSuppliers,
                SetupImportStringKeys.SearchImportSuppliersText,
                ImportTabKey,
                Permission: DataClasses.ImportPermissionOf(DataClass.Suppliers),
                Feature: Feature.InterchangeImportExport),
            new(
                "export.products",
                SetupImportStringKeys.SearchExportProducts,
                SetupImportStringKeys.SearchExportProductsText,
                ExportTabKey,
                Permission: DataClasses.ExportPermissionOf(DataClass.Products),
                Feature: Feature.InterchangeImportExport),
            new(
                "export.customers",
                SetupImportStringKeys.SearchExportCustomers,
                SetupImportStringKeys.SearchExportCustomersText,
                ExportTabKey,
                Permission: DataClasses.ExportPermissionOf(DataClass.Customers),
                Feature: Feature.InterchangeImportExport),
            new(
                "export.suppliers",
                SetupImportStringKeys.SearchExportSuppliers,
                SetupImportStringKeys.SearchExportSuppliersText,
                ExportTabKey,
                Permission: DataClasses.ExportPermissionOf(DataClass.Suppliers),
                Feature: Feature.InterchangeImportExport),
            new(
                "history.list",
                SetupImportStringKeys.SearchHistory,
                SetupImportStringKeys.SearchHistoryText,
                HistoryTabKey,
                Permission: Permissions.AuditView,
                Feature: Feature.InterchangeImportExport),
        ];

    /// <summary>The classes imported on the desk — products are imported
    /// from the product page, never from here.</summary>
    public static IReadOnlyList<DataClass> ImportedHere { get; } =
        [.. DataClasses.All.Where(dataClass => dataClass != DataClass.Products)];

    /// <summary>Import &amp; export has nothing to save — every tab acts
    /// straight away.</summary>
    public override bool HasSave
    {
        get { return false; }
    }

    /// <summary>The sub-page line — what the latest import was.</summary>
    protected override string DisplayOnlySubtitle
    {
        get { return lastImportLine.Length > 0 ? lastImportLine : Localiser.Text(SetupImportStringKeys.SubtitleDefault); }
    }

    /// <summary>Never reached — the save area is hidden.</summary>
    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // Nothing is saved, so this always reports every setting as applied.
        return Task.FromResult(SettingsSaveResult.AllApplied(0));
    }

    protected override void DiscardCore()
    {
        // Nothing is held back — page has no store.
    }

    protected override void OnTabSelected(string tabKey)
    {
        // The key is not used: the three shown flags read SelectedTabKey themselves.
        _ = tabKey;

        // A tab's meaning is which key is selected, not which property
        // changed — every tab, and the pointer, move on a change to any of
        // them.
        Notify(nameof(ImportShown));
        Notify(nameof(ExportShown));
        Notify(nameof(HistoryShown));
        // ShowsProductImportPointerAlone is not raised here since it depends only on HasNoTab,
        // which never changes.
        Notify(nameof(ShowsProductImportPointer));
    }

    protected override void Resolve()
    {
        base.Resolve();

        // The choices are read before the tiles are rebuilt, since rebuilding replaces every tile
        // object; the same class is then looked up among the new tiles.
        var importChoice = selectedTile;
        var exportChoice = selectedExportTile;
        var format = selectedFormat?.Key;

        RebuildTiles(ImportTiles, ImportClasses());
        RebuildTiles(ExportTiles, ClassesFor(DataClasses.ExportPermissionOf));

        // With no earlier choice the first tile is chosen; a former choice whose class is gone
        // leaves nothing selected.
        selectedTile = importChoice is null
            ? ImportTiles.FirstOrDefault()
            : ImportTiles.FirstOrDefault(tile => tile.Class == importChoice.Class);
        selectedExportTile = exportChoice is null
            ? ExportTiles.FirstOrDefault()
            : ExportTiles.FirstOrDefault(tile => tile.Class == exportChoice.Class);

        // The import loop follows the restored choice.
        Flow.Use(selectedTile?.Class);
        Flow.Refresh();
        // The format is restored by key for the same reason, falling back to the first chip,
        // spreadsheet.
        RebuildFormats(format);
        RebuildHistoryFilters();
        RebuildHistory();
    }

    // ── The page ─────────────────────────────────────────────────────────

    /// <summary>Every string the interchange pages show.</summary>
    public ImportExportWords Words { get; }

    /// <summary>Which point of the import loop is showing.</summary>
    public ImportFlowViewModel Flow { get; }

    /// <summary>Lets the shell bind whether the selected tab is shown.</summary>
    public bool ImportShown
    {
        get { return CanImport && string.Equals(SelectedTabKey, ImportTabKey, StringComparison.Ordinal); }
    }

    /// <summary>Lets the shell bind whether the selected tab is shown.</summary>
    public bool ExportShown
    {
        get { return CanExport && string.Equals(SelectedTabKey, ExportTabKey, StringComparison.Ordinal); }
    }

    /// <summary>Lets the shell bind whether the selected tab is shown.</summary>
    public bool HistoryShown
    {
        get { return CanSeeHistory && string.Equals(SelectedTabKey, HistoryTabKey, StringComparison.Ordinal); }
    }

    // ── What the actor may do ────────────────────────────────────────────

    /// <summary>Whether the actor may import at least one class — the tab
    /// may not exist.</summary>
    public bool CanImport { get; }

    /// <summary>Whether the actor may export at least one class.</summary>
    public bool CanExport { get; }

    /// <summary>Whether the actor may read the audit history.</summary>
    public bool CanSeeHistory { get; }

    /// <summary>A Setup desk with none of the three — the sub-page then
    /// holds only the pointer to the product management page.</summary>
    public bool HasNoTab { get; }

    /// <summary>Whether the small pointer underneath the tabs is shown:
    /// always once there is no tab at all, since the sub-page then holds
    /// nothing else; otherwise only when Import is the showing tab and on
    /// its landing step.</summary>
    public bool ShowsProductImportPointer
    {
        get
        {
            // Without the product-import callback, or when it says no, the pointer is never shown.
            return (services.CanOpenProductImport?.Invoke() ?? false)
                && (HasNoTab || (ImportShown && Flow.IsLanding));
        }
    }

    /// <summary>Whether the pointer's card supplies the whole page — told
    /// apart from the pointer shown beside the Import tabs, whose subtitle
    /// explains it instead.</summary>
    public bool ShowsProductImportPointerAlone
    {
        get { return HasNoTab && ShowsProductImportPointer; }
    }

    /// <summary>The pointer's button — opens the product management page,
    /// whose own import route leads here for whatever it names.</summary>
    public void OpenProductImport()
    {
        services.OpenProductImport?.Invoke();
    }

    // ── Import ───────────────────────────────────────────────────────────

    /// <summary>The import tab's tiles.</summary>
    public ObservableCollection<ImportTileViewModel> ImportTiles { get; }

    /// <summary>The import tab's chosen class.</summary>
    public ImportTileViewModel? SelectedTile
    {
        get { return selectedTile; }
        set
        {
            // A selection cannot be emptied while there are tiles.
            if (value is null && ImportTiles.Count > 0)
            {
                return;
            }

            selectedTile = value;
            Flow.Use(value?.Class);
            Notify();
        }
    }

    // ── Export ───────────────────────────────────────────────────────────

    /// <summary>The export tab's tiles.</summary>
    public ObservableCollection<ImportTileViewModel> ExportTiles { get; }

    /// <summary>The export tab's chosen class.</summary>
    public ImportTileViewModel? SelectedExportTile
    {
        get { return selectedExportTile; }
        set
        {
            selectedExportTile = value;
            // A change of list drops the old status and any pending question, so neither is read
            // against the new choice.
            ClearExportStatus();
            Notify();
            Notify(nameof(ExportButtonText));
            Notify(nameof(CanExportNow));
            Notify(nameof(ExportNote));
        }
    }

    /// <summary>The export tab's formats.</summary>
    public ObservableCollection<ChipOption> FormatChips { get; }

    /// <summary>The export tab's chosen format — kept across the tab's
    /// lifetime, out of the settings ledger.</summary>
    public ChipOption? SelectedFormat
    {
        get { return selectedFormat; }
        set
        {
            selectedFormat = value;
            ClearExportStatus();
            Notify();
            Notify(nameof(ExportNote));
        }
    }

    /// <summary>What the chosen format produces.</summary>
    public string ExportNote
    {
        get
        {
            // A missing or unknown key reads as spreadsheet, the same fallback FormatOf gives the
            // export itself.
            return FormatOf(selectedFormat?.Key) switch
            {
                ExportFormat.Csv => Localiser.Text(SetupImportStringKeys.ExportNoteCsv),
                ExportFormat.Pdf => Localiser.Text(SetupImportStringKeys.ExportNotePdf),
                // Only the product import reads a workbook; the customer and supplier imports take CSV.
                _ => Localiser.Text(selectedExportTile is { Class: not DataClass.Products }
                    ? SetupImportStringKeys.ExportNoteXlsxRead : SetupImportStringKeys.ExportNoteXlsx),
            };
        }
    }

    /// <summary>The export button names the list it moves.</summary>
    public string ExportButtonText
    {
        get
        {
            return selectedExportTile is null
                ? string.Empty
                : Localiser.Text(
                    SetupImportStringKeys.ExportButton,
                    ImportFlowViewModel.Args(
                        ("list", ImportFlowViewModel.ListNameOf(Localiser, selectedExportTile.Class))));
        }
    }

    /// <summary>Whether an export can run — a list and a format chosen.</summary>
    public bool CanExportNow
    {
        get { return selectedExportTile is not null && selectedFormat is not null; }
    }

    /// <summary>What the last export said — removed the moment the list or
    /// the format changes, since a stale refusal there would be read against
    /// the new choice.</summary>
    public string ExportStatus
    {
        get { return exportStatus; }
    }

    /// <summary>Whether there is anything to show under the export button.</summary>
    public bool HasExportStatus
    {
        get { return exportStatus.Length > 0; }
    }

    /// <summary>How the last export's status was worded.</summary>
    public InlineNoticeTone ExportTone
    {
        get { return exportTone; }
    }

    /// <summary>Whether the last status is a question — the one that may run
    /// again anyway.</summary>
    public bool CanSaveAnyway
    {
        get { return pendingUnrepresentable; }
    }

    // ── Shared ───────────────────────────────────────────────────────────

    /// <summary>Whether an import or an export is running.</summary>
    protected override bool IsOperationRunning
    {
        // Either an import step or any export in progress counts as a running operation.
        get { return Flow.IsWorking || exporting > 0; }
    }

    protected override void EndInPageStep()
    {
        // Whatever in-page step the import was on is what the shell undoes
        // first on Esc.
        Flow.EndSteps();
        // Escape also drops the export status and any pending save-anyway question.
        ClearExportStatus();
    }

    // ── Export (continued) ───────────────────────────────────────────────

    /// <summary>The export formats, in the order page lists them.</summary>
    private enum ExportFormat
    {
        Xlsx,
        Csv,
        Pdf,
    }

    // ── History ──────────────────────────────────────────────────────────

    /// <summary>One row of the held history — the entry and who it was
    /// by.</summary>
    private readonly record struct ImportHistoryEntryLine(
        InterchangeHistoryEntry Entry,
        string Who);

    /// <summary>The history tab's filters, each with its count — rebuilt on
    /// a load, since filtering only re-sorts what is held.</summary>
    public ObservableCollection<ChipOption> HistoryFilters { get; }

    /// <summary>The history tab's chosen filter.</summary>
    public ChipOption? SelectedHistoryFilter
    {
        get { return selectedHistoryFilter; }
        set
        {
            selectedHistoryFilter = value;
            Notify();
            RebuildHistory();
        }
    }

    /// <summary>The history tab's rows — nothing in them formats anything, so
    /// a list and a detail pane draw the same object.</summary>
    public ObservableCollection<ImportHistoryRow> HistoryRows { get; }

    /// <summary>Whether the history reads newest first — its one setting,
    /// kept for the page's lifetime.</summary>
    public bool HistoryNewestFirst
    {
        get { return historyNewestFirst; }
    }

    /// <summary>Whether the history reads oldest first.</summary>
    public bool HistoryOldestFirst
    {
        get { return !historyNewestFirst; }
    }

    /// <summary>Reverses the order — the held list, the same rows, the same
    /// filter.</summary>
    public void ToggleHistoryOrder()
    {
        historyNewestFirst = !historyNewestFirst;
        RebuildHistory();
        Notify(nameof(HistoryNewestFirst));
        Notify(nameof(HistoryOldestFirst));
    }

    /// <summary>Whether the history has loaded and holds nothing — before a
    /// load an empty list only means it has not been read yet.</summary>
    public bool ShowHistoryEmpty
    {
        get { return historyLoaded && HistoryRows.Count == 0; }
    }

    /// <summary>Whether a load is in flight.</summary>
    public bool IsHistoryLoading
    {
        get { return historyLoading; }
    }

    /// <summary>Whether the history holds anything to draw.</summary>
    public bool HasHistoryRows
    {
        get { return HistoryRows.Count > 0; }
    }

    /// <summary>Hands the page its platform files — so it can save a
    /// document export and host a picker import.</summary>
    public void AttachFiles(IImportExportFiles platformFiles)
    {
        files = platformFiles;
        Flow.AttachFiles(platformFiles);
    }

    // ── The import loop ──────────────────────────────────────────────────

    private void OnImported(object? sender, EventArgs e)
    {
        _ = sender;
        _ = e;

        // The history now carries whatever the import recorded.
        _ = LoadHistoryAsync();
    }

    /// <summary>Exports the chosen class, in the chosen format. A csv export
    /// is written into the exports folder; a spreadsheet or a document is
    /// saved where the operator chooses.
    /// <paramref name="acceptUnrepresentable"/> is true on page being asked
    /// again after its question.</summary>
    public async Task ExportAsync(
        bool acceptUnrepresentable = false,
        CancellationToken cancellationToken = default)
    {
        // A counter rather than a flag, so two overlapping exports keep IsOperationRunning true
        // until the last one ends; the finally block keeps it balanced when the export throws or
        // is cancelled.
        exporting += 1;
        try
        {
            await ExportCoreAsync(acceptUnrepresentable, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            exporting -= 1;
        }
    }

    /// <summary>The export, past the busy marker.</summary>
    private async Task ExportCoreAsync(bool acceptUnrepresentable, CancellationToken cancellationToken)
    {
        var tile = selectedExportTile;
        if (tile is null || selectedFormat is null)
        {
            return;
        }

        // The actor is read once at the start, so the whole export runs as that actor even if
        // another signs in meanwhile; with no actor nothing is exported.
        var who = services.Actor(); // The desk may move on; this action is this one actor's.
        if (who is null)
        {
            return;
        }

        var format = FormatOf(selectedFormat.Key);
        // Clearing here also drops a pending unrepresentable question, so a question never
        // outlives the run that follows it.
        ClearExportStatus();

        if (format == ExportFormat.Csv)
        {
            var outcome = await services.Export[tile.Class].InvokeAsync(
                who,
                new ExportRequest(
                    services.Folder(),
                    false,
                    services.Now()),
                cancellationToken).ConfigureAwait(true);

            // The pattern needs both the guard to complete and the interchange result to be Done;
            // a completed guard with any other result is a failure, and a guard that did not
            // complete is a refusal.
            if (outcome is { Verdict: GuardVerdict.Executed, Result.Verdict: InterchangeVerdict.Done })
            {
                SetExportStatus(
                    Localiser.Plural(
                        SetupImportStringKeys.ExportSavedFolder,
                        outcome.Result.Created,
                        ImportFlowViewModel.Args(("path", outcome.Result.Path))),
                    InlineNoticeTone.Positive);
            }
            else if (outcome.Verdict == GuardVerdict.Executed)
            {
                SetExportStatus(
                    Localiser.Text(SetupImportStringKeys.ExportFailed),
                    InlineNoticeTone.Danger);
            }
            else
            {
                SetExportStatus(
                    Localiser.Text(SetupImportStringKeys.ExportRefused),
                    InlineNoticeTone.Warning);
            }
        }
        else
        {
            var tableFormat = format == ExportFormat.Pdf
                ? TableExportFormat.Pdf
                : TableExportFormat.Xlsx;
            // Only the stem of the folder path is used, so the chosen-location save gets the same
            // base name a csv export would; the empty folder argument is never written to.
            var stem = Path.GetFileNameWithoutExtension(
                ExportDataOperation.PathFor(
                    tile.Class,
                    new ExportRequest(string.Empty, false, services.Now())));

            var outcome = await services.ExportTable(
                tile.Class,
                tableFormat,
                (bytes, token) => files is null
                    ? Task.FromResult(false)
                    : files.SaveAsync(tableFormat, stem, bytes, token),
                acceptUnrepresentable,
                cancellationToken).ConfigureAwait(true);

            switch (outcome.Kind)
            {
                case RecordExportKind.Done:
                    SetExportStatus(
                        Localiser.Plural(
                            SetupImportStringKeys.ExportSavedChosen,
                            outcome.Rows),
                        InlineNoticeTone.Positive);
                    break;
                case RecordExportKind.Unrepresentable:
                    // Set after SetExportStatus's own clear has run, so CanSaveAnyway turns true
                    // only for this outcome; SaveAnywayAsync then reruns the same class and format
                    // with acceptUnrepresentable set.
                    pendingUnrepresentable = true;
                    SetExportStatus(
                        Localiser.Plural(
                            SetupImportStringKeys.ExportUnrepresentable,
                            outcome.UnrepresentableCharacters),
                        InlineNoticeTone.Warning);
                    break;
                case RecordExportKind.FileFailed:
                    SetExportStatus(
                        Localiser.Text(SetupImportStringKeys.ExportFailed),
                        InlineNoticeTone.Danger);
                    break;
                case RecordExportKind.Refused:
                    SetExportStatus(
                        Localiser.Text(SetupImportStringKeys.ExportRefused),
                        InlineNoticeTone.Warning);
                    break;
            }
        }

        // Not awaited: the history reload runs alongside the export's return and records whatever
        // this export wrote, whichever outcome it had.
        _ = LoadHistoryAsync();
    }

    /// <summary>Writes an export that asked first what its characters cost.</summary>
    public Task SaveAnywayAsync(CancellationToken cancellationToken = default)
    {
        return ExportAsync(acceptUnrepresentable: true, cancellationToken);
    }

    // ── Import history ───────────────────────────────────────────────────

    /// <summary>Reads this actor's audit history — both kinds, in one read —
    /// and rebuilds both filters and every row from it. Filtering one kind
    /// is then a re-sort of the held list, never a second query.</summary>
    public async Task LoadHistoryAsync()
    {
        // Without audit permission the history is never read, and the lines, rows and counts stay
        // empty.
        if (!CanSeeHistory)
        {
            return;
        }

        // With no actor no history is read, so nobody else's entries are shown.
        var who = services.Actor(); // Nobody's history is ever guessed at.
        if (who is null)
        {
            return;
        }

        historyLoading = true;
        Notify(nameof(IsHistoryLoading));
        List<ImportHistoryEntryLine> read;
        try
        {
            // The read is moved off the thread before it runs.
            read = await Task.Run(
                () => services.History(who)
                    .OrderByDescending(entry => entry.At)
                    .Select(entry => new ImportHistoryEntryLine(entry, services.NameOf(entry.ActorUid)))
                    .ToList())
                .ConfigureAwait(true);
        }
        finally
        {
            historyLoading = false;
            Notify(nameof(IsHistoryLoading));
        }

        // The list is replaced whole rather than merged, so two overlapping loads leave whichever
        // finished last.
        historyLines.Clear();
        historyLines.AddRange(read);
        historyLoaded = true;

        // The held list is newest first, so the first import found is the latest one; with no
        // import at all the subtitle falls back to its default text.
        var lastImport = historyLines.FindIndex(
            line => line.Entry.Kind == InterchangeEventKind.Import);
        lastImportLine = lastImport < 0
            ? string.Empty
            : Localiser.Text(
                SetupImportStringKeys.SubtitleLastImport,
                ImportFlowViewModel.Args(
                    ("when", services.Formatter.DateAndTime(historyLines[lastImport].Entry.At)),
                    ("who", ImportFlowViewModel.WhoOf(Localiser, historyLines[lastImport].Who))));

        RebuildHistoryFilters();
        RebuildHistory();
        Notify(nameof(IsHistoryLoading));
        // The history counts toward the tab's attention state, so it is re-evaluated once the rows
        // are rebuilt.
        Reevaluate(); // History is an attention tab.
    }

    /// <summary>Rebuilds the filter chips with their counts, keeping whatever
    /// was chosen before — All, Imports, Exports.</summary>
    private void RebuildHistoryFilters()
    {
        var keep = selectedHistoryFilter?.Key;
        var imports = historyLines.Count(
            line => line.Entry.Kind == InterchangeEventKind.Import);
        // Every entry that is not an import is counted as an export, so the All count always
        // equals imports plus exports.
        var exports = historyLines.Count - imports;

        HistoryFilters.Clear();
        HistoryFilters.Add(new ChipOption(
            "all",
            Localiser.Text(SetupImportStringKeys.HistoryFilterAll),
            services.Formatter.Count(historyLines.Count),
            StatTone.Neutral));
        HistoryFilters.Add(new ChipOption(
            "imports",
            Localiser.Text(SetupImportStringKeys.HistoryFilterImports),
            services.Formatter.Count(imports),
            StatTone.Neutral));
        HistoryFilters.Add(new ChipOption(
            "exports",
            Localiser.Text(SetupImportStringKeys.HistoryFilterExports),
            services.Formatter.Count(exports),
            StatTone.Neutral));

        // The earlier choice survives a reload when its key still exists; otherwise, and on the
        // first build, All is chosen. The backing field is set directly so RebuildHistory is not
        // run twice.
        selectedHistoryFilter =
            HistoryFilters.FirstOrDefault(chip => chip.Key == keep) ?? HistoryFilters[0];
        Notify(nameof(SelectedHistoryFilter));
    }

    /// <summary>Rebuilds the visible rows from the held list, in the chosen
    /// order, under the chosen filter.</summary>
    private void RebuildHistory()
    {
        HistoryRows.Clear();
        // A missing filter reads as All, and any key other than the imports and exports keys shows
        // every row.
        var filter = selectedHistoryFilter?.Key ?? "all";
        // Reversing the newest-first list gives oldest first without re-reading, which is why the
        // held list must stay sorted newest first.
        foreach (var (entry, who) in historyNewestFirst ? historyLines : historyLines.AsEnumerable().Reverse())
        {
            var imported = entry.Kind == InterchangeEventKind.Import;
            if (filter == "imports" && !imported)
            {
                continue;
            }

            if (filter == "exports" && imported)
            {
                continue;
            }

            HistoryRows.Add(new ImportHistoryRow(
                services.Formatter.DateAndTime(entry.At),
                Localiser.Text(imported
                    ? SetupImportStringKeys.HistoryKindImport
                    : SetupImportStringKeys.HistoryKindExport),
                imported ? Views.StatusTone.Positive : Views.StatusTone.Info,
                WhatOf(entry),
                HowOf(entry),
                ImportFlowViewModel.WhoOf(Localiser, who)));
        }

        // Both flags depend on the row count, so they are raised after every rebuild, including an
        // empty result.
        Notify(nameof(ShowHistoryEmpty));
        Notify(nameof(HasHistoryRows));
    }

    private string WhatOf(InterchangeHistoryEntry entry)
    {
        if (entry.Class is { } dataClass)
        {
            return ImportFlowViewModel.NameOf(Localiser, dataClass);
        }

        // An entry with no data class is a table export, named by its title and format.
        var title = entry.TableTitle.Length > 0
            ? entry.TableTitle
            : Localiser.Text(SetupImportStringKeys.HistoryUntitled);
        return Localiser.Text(
            SetupImportStringKeys.HistoryTableWhat,
            ImportFlowViewModel.Args(
                ("title", title),
                ("format", entry.Format.ToUpperInvariant() switch
                {
                    "XLSX" => Localiser.Text(SetupImportStringKeys.FormatXlsx),
                    "PDF" => Localiser.Text(SetupImportStringKeys.FormatPdf),
                    _ => Localiser.Text(SetupImportStringKeys.FormatCsv),
                })));
    }

    private string HowOf(InterchangeHistoryEntry entry)
    {
        // An export's event says what it wrote; an import's, what it
        // changed.
        if (entry.Kind == InterchangeEventKind.Export)
        {
            return entry.IsTemplate
                ? Localiser.Text(SetupImportStringKeys.HistoryTemplate)
                : Localiser.Plural(SetupImportStringKeys.HistoryRows, entry.Rows);
        }

        return ImportFlowViewModel.CountsOf(Localiser, services.Formatter, entry);
    }

    private void SetExportStatus(string text, InlineNoticeTone tone)
    {
        // Any status change also raises CanSaveAnyway, so the save-anyway button follows the
        // pending flag.
        exportStatus = text;
        exportTone = tone;
        Notify(nameof(ExportStatus));
        Notify(nameof(HasExportStatus));
        Notify(nameof(ExportTone));
        Notify(nameof(CanSaveAnyway));
    }

    private void ClearExportStatus()
    {
        // Setting the status to empty also hides it, since HasExportStatus checks the text length.
        pendingUnrepresentable = false;
        SetExportStatus(string.Empty, InlineNoticeTone.Positive);
    }

    // ── The tiles' and choosers' content ─────────────────────────────────

    /// <summary>The classes imported here whose import permission the actor
    /// holds.</summary>
    private List<DataClass> ImportClasses()
    {
        return [.. ImportedHere.Where(
            dataClass => services.Permissions.Has(DataClasses.ImportPermissionOf(dataClass)))];
    }

    /// <summary>Every class whose permission, as the given function names
    /// it, the actor holds.</summary>
    private List<DataClass> ClassesFor(Func<DataClass, PermissionKey> permission)
    {
        return [.. DataClasses.All.Where(dataClass => services.Permissions.Has(permission(dataClass)))];
    }

    private void RebuildTiles(
        ObservableCollection<ImportTileViewModel> tiles,
        IReadOnlyList<DataClass> classes)
    {
        tiles.Clear();
        foreach (var dataClass in classes)
        {
            tiles.Add(new ImportTileViewModel(
                dataClass,
                GlyphOf(dataClass),
                ImportFlowViewModel.NameOf(Localiser, dataClass),
                LineOf(dataClass)));
        }
    }

    private void RebuildFormats(string? keep)
    {
        FormatChips.Clear();
        FormatChips.Add(new ChipOption(
            "xlsx",
            Localiser.Text(SetupImportStringKeys.FormatXlsx),
            string.Empty,
            StatTone.Neutral));
        FormatChips.Add(new ChipOption(
            "csv",
            Localiser.Text(SetupImportStringKeys.FormatCsv),
            string.Empty,
            StatTone.Neutral));
        FormatChips.Add(new ChipOption(
            "pdf",
            Localiser.Text(SetupImportStringKeys.FormatPdf),
            string.Empty,
            StatTone.Neutral));

        // An unknown or missing key falls back to the first chip, spreadsheet.
        selectedFormat = FormatChips.FirstOrDefault(chip => chip.Key == keep) ?? FormatChips[0];
    }

    private static ExportFormat FormatOf(string? key)
    {
        return key switch
        {
            "csv" => ExportFormat.Csv,
            "pdf" => ExportFormat.Pdf,
            _ => ExportFormat.Xlsx,
        };
    }

    private static FluentIcons.Common.Symbol GlyphOf(DataClass dataClass)
    {
        return dataClass switch
        {
            DataClass.Products => FluentIcons.Common.Symbol.BarcodeScanner,
            DataClass.Customers => FluentIcons.Common.Symbol.People,
            _ => FluentIcons.Common.Symbol.Building,
        };
    }

    private string LineOf(DataClass dataClass)
    {
        return dataClass switch
        {
            DataClass.Products => Localiser.Text(SetupImportStringKeys.TileProductsLine),
            DataClass.Customers => Localiser.Text(SetupImportStringKeys.TileCustomersLine),
            _ => Localiser.Text(SetupImportStringKeys.TileSuppliersLine),
        };
    }
}
