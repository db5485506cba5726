/*
 * Drives a six-step product import wizard (choose sheets, match columns, products, names, check,
 * import) and the landing page around it. Each step's Next gate is a predicate handed to the
 * wizard host. Step changes start the one-time reads for products, names and the check.
 * Cancelling, ending or finishing clears the run state, then the file state, then restarts the
 * wizard. After any state change, NotifyWizard re-raises the computed properties and asks the host
 * to re-evaluate the gates. Template downloads bump a call counter so the screen counts as working
 * while a save is in flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>Importing products from a spreadsheet, one question at a time.</summary>
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    private string LineText(int line)
    {
        // Reads the field once into a local, so the bounds check and the indexing below see the
        // same list.
        IReadOnlyList<RowOrigin>? seen = origins;
        return seen is not null && line >= 1 && line <= seen.Count
            ? Localiser.Text(ProductsImportV2StringKeys.LineInSheet, Args(("sheet", seen[line - 1].SheetName), ("row", services.Formatter.Count(seen[line - 1].SheetLine))))
            : services.Formatter.Count(line);
    }

    /// <summary>Makes the picked sheets the working copy.</summary>
    private void UseJoined(CombinedSheets joined, string name, int sheets)
    {
        // Wraps the joined rows as a single working sheet. The second argument is always false
        // here.
        TabularSheet file = new(name, false, joined.Rows);
        sheetCount = sheets;
        // Origins are kept only for a multi-sheet join; LineText relies on null to mean plain line
        // numbers.
        origins = sheets > 1 ? joined.Origins : null;
        sheet = file;
        // Any earlier column match and check were built on the old columns, so both are dropped
        // before the new sheet is used.
        ForgetMatch();
        ResetCheck();
        // Fewer than two rows means there is no row below the first, so the sheet is flagged and
        // named in the problem text.
        sheetProblem = file.Rows.Count < 2 ? Localiser.Text(ProductsImportV2StringKeys.ChooseSheetEmpty, Args(("sheet", file.Name))) : string.Empty;
        FileRows.Clear();
        // The preview shows at most the first 6 rows and 6 columns. Null cells become empty
        // strings, and every cell is trimmed.
        for (int r = 0; r < Math.Min(file.Rows.Count, 6); r++)
        {
            // The second argument is true only for the first row, marking it apart from the data
            // rows below.
            FileRows.Add(new ImportPreviewRow([.. file.Rows[r].Take(6).Select(static cell => (cell ?? string.Empty).Trim())], r == 0));
        }
    }

    /// <summary>
    /// Counts the rows below the first. An empty sheet gives 0 rather than -1, for example 1 row
    /// gives 0 and 10 rows give 9.
    /// </summary>
    private string RowsLine(TabularSheet each) => Counted(SetupImportStringKeys.FileSummary, Math.Max(each.Rows.Count - 1, 0));

    private string RefusalText(TabularFileResult result)
    {
        // Any refusal not named below, including values added later, is reported as a damaged
        // file.
        return result.Refusal switch
        {
            TabularRefusal.TooLarge => TooLargeText(result.Limit),
            TabularRefusal.TooManyRows => Localiser.Text(ProductsImportV2StringKeys.RefuseTooManyRows, Args(("count", services.Formatter.Count(result.Limit)))),
            TabularRefusal.TooManyColumns => Localiser.Text(ProductsImportV2StringKeys.RefuseTooManyColumns, Args(("count", services.Formatter.Count(result.Limit)))),
            TabularRefusal.NotWorkbook => Text(ProductsImportV2StringKeys.RefuseNotWorkbook),
            TabularRefusal.Unsupported => Text(ProductsImportV2StringKeys.RefuseUnsupported),
            _ => Text(ProductsImportV2StringKeys.RefuseDamaged),
        };
    }

    /// <summary>Says the measured size in whole megabytes, or that the workbook would expand past its cap.</summary>
    private string TooLargeText(int limit)
    {
        // The limit value picks the message. A limit equal to ExampleRows gets the expands text,
        // and a limit of exactly 5000000 is shown as a plain count.
        if (limit == ExampleRows)
        {
            return Text(ProductsImportV2StringKeys.RefuseExpands);
        }

        // Any other limit is shown in megabytes using integer division, so a remainder below one
        // megabyte is dropped.
        return limit == 5000000
            ? Localiser.Text(ProductsImportV2StringKeys.RefuseCells, Args(("count", services.Formatter.Count(limit))))
            : Localiser.Text(ProductsImportV2StringKeys.RefuseTooLarge, Args(("size", services.Formatter.Count(limit / BytesInAMegabyte))));
    }

    public string ConfirmHeading { get; private set; } = string.Empty;

    private string checkMessage = string.Empty;
    /// <summary>
    /// Starts at -1 rather than zero.
    /// </summary>
    private int namesToProducts = -1;
    /// <summary>
    /// Starts true.
    /// </summary>
    private bool createNewTaxonomy = true;

    private List<ColumnMatchRow> matchRows = [];
    public ObservableCollection<ColumnMatchRow> ShownMatchRows { get; } = [];
    public string MatchRecognisedText { get; private set; } = string.Empty;
    public IReadOnlyList<RequiredColumnLine> RequiredRows { get; private set; } = System.Array.Empty<RequiredColumnLine>();
    public string NotInEditionNote { get; private set; } = string.Empty;
    public string DuplicatesNote { get; private set; } = string.Empty;
    private string namesMessage = string.Empty;
    private List<NameCard> nameCards = [];
    private IReadOnlyList<string> newOptionNames = System.Array.Empty<string>();

    private string pictureProblemBreakdown = string.Empty;
    public PagedRows<PictureProblemLine> PictureProblems { get; private set; } = new();
    public IReadOnlyList<string> PictureMatchLines { get; private set; } = System.Array.Empty<string>();
    private string productsMessage = string.Empty;

    private FamilyIndex familyIndex = FamilyIndex.Empty;
    private List<PickRow> categoryRows = [];
    private List<PickRow> brandRows = [];
    /// <summary>
    /// Tick arrays sit beside the pick-row lists and start empty.
    /// </summary>
    private bool[] categoryTick = System.Array.Empty<bool>();
    private bool[] brandTick = System.Array.Empty<bool>();
    private string categorySearch = string.Empty;
    private string brandSearch = string.Empty;
    public BatchCollection<PickRow> CategoryRows { get; } = new();
    public BatchCollection<PickRow> BrandRows { get; } = new();

    /// <summary>
    /// A new flow starts in the LoadingShop phase.
    /// </summary>
    private ProductImportPhase phase = ProductImportPhase.LoadingShop;
    private string fileName = string.Empty;
    private string fileRefusal = string.Empty;
    private List<TabularSheet> readable = [];
    private string sheetProblem = string.Empty;
    /// <summary>
    /// Defaults to one sheet, matching the state ClearFile restores.
    /// </summary>
    private int sheetCount = 1;
    private string firstSheetName = string.Empty;
    private List<string> outcomeParts = [];
    private string outcomeHeadline = string.Empty;
    private string outcomeMessage = string.Empty;
    /// <summary>
    /// Starts as AllOrNothing.
    /// </summary>
    private ProductImportMode lastMode = ProductImportMode.AllOrNothing;

    public ProductImportFlowViewModel(ProductImportFlowServices services, ResourceKey leaveKey, ResourceKey leaveNameKey)
    {
        // Every later member reads services, so a null is refused here rather than failing later.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.leaveKey = leaveKey;
        this.leaveNameKey = leaveNameKey;
        Words = new ProductImportWords(services.Localiser);
        Progress = new DeterminateProgressViewModel(services.Localiser, services.Formatter);
        TableChrome = TableChromeText.From(services.Localiser, services.Formatter);
        SelectionText = ListSelectionText.From(services.Localiser, services.Formatter);
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, EndSteps);
        // The leave dialog's own changes are relayed as this view model's IsLeaveOpen and
        // LeaveDialogName.
        LeaveQuestion.PropertyChanged += (_, _) =>
        {
            Notify(nameof(IsLeaveOpen));
            Notify(nameof(LeaveDialogName));
        };
        FileRows = [];
        SheetChoices = [];
        TaxonomyLines = [];
        UnitLines = [];
        WarningLines = [];
        Problems = new();
        ModeChoices = [];
        ConfirmLines = [];
        OutcomeTiles = System.Array.Empty<ResultTile>();
        OutcomeDetails = [];
        OutcomeFailures = [];
        // Steps run in the order listed. Each step's lambda is its gate, and the last key is the
        // Next button label. The import step passes only when nothing is running and a mode is
        // chosen.
        Wizard = new WizardHostViewModel(
            services.Localiser,
            [
                new WizardStep(ChooseStep, SetupImportStringKeys.StepChoose, () => IsFileReady, SetupImportStringKeys.NextMatch),
                new WizardStep(MatchStep, SetupImportStringKeys.StepMatch, () => MappingComplete, ProductsImportV2StringKeys.NextProducts),
                new WizardStep(ProductsStep, ProductsImportV2StringKeys.StepProducts, () => ProductsReady, ProductsImportV2StringKeys.NextNames),
                new WizardStep(NamesStep, ProductsImportV2StringKeys.StepNames, () => NamesReady, SetupImportStringKeys.NextCheck),
                new WizardStep(CheckStep, SetupImportStringKeys.StepCheck, () => CheckPassed, SetupImportStringKeys.NextReview),
                new WizardStep(ImportStep, SetupImportStringKeys.StepImport, () => !isRunning && selectedChoice is not null, SetupImportStringKeys.NextImport),
            ]);
        // Step changes start the lazy reads, and finishing the last step runs the import.
        Wizard.StepChanged += OnStepChanged;
        Wizard.Finished += OnFinished;
        ComposePictureRun();
    }

    public event EventHandler? Imported;

    public ILocaliser Localiser => services.Localiser;
    public ProductImportWords Words { get; }
    public WizardHostViewModel Wizard { get; }
    public DeterminateProgressViewModel Progress { get; }
    public TableChromeText TableChrome { get; private set; }
    public ListSelectionText SelectionText { get; private set; }
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>Attaches the platform's file saving before the screen is shown.</summary>
    public void AttachFiles(IImportExportFiles platformFiles) => files = platformFiles;

    /// <summary>
    /// Re-renders the parts of the flow that hold localised text. Each rebuild runs only when its
    /// underlying data already exists, so an unfinished flow does no extra work.
    /// </summary>
    protected override void Resolve()
    {
        // Chrome and selection text are built once from the localiser, so they are rebuilt here to
        // pick up the current language.
        TableChrome = TableChromeText.From(services.Localiser, services.Formatter);
        SelectionText = ListSelectionText.From(services.Localiser, services.Formatter);
        if (checkData is not null)
        {
            RenderCheck();
            BuildModes();
        }

        if (matchBuilt)
        {
            RefreshPictureMatch();
        }

        PictureRun?.Refresh();

        if (matchBuilt)
        {
            RebuildMatchInNewLanguage();
        }

        RelabelSheets();

        if (productsSummary is not null)
        {
            LabelProducts();
            Notify(nameof(ProductsSummaryText));
        }

        if (namesSummary is not null)
        {
            RebuildNamesInNewLanguage();
        }
    }

    public string LandingPrompt => Text(ProductsImportV2StringKeys.LandingPrompt);
    public string MatchedNote => Localiser.Text(SetupImportStringKeys.TileMatched, Args(("field", Text(SetupImportStringKeys.FieldName))));
    public bool CanDownloadTemplate => services.Permissions.Has(Permissions.ProductExport);

    public bool IsWizardActive { get; private set; }
    public bool IsLanding => !IsWizardActive;
    public string LeaveText => Text(leaveKey);
    public string LeaveName => Text(leaveNameKey);
    public string WizardTitle => Localiser.Text(SetupImportStringKeys.WizardTitle, Args(("list", Text(SetupImportStringKeys.ListProducts))));

    public bool ShowWizardBar => !isRunning && !hasOutcome;

    /// <summary>Why the shown step cannot move on yet, or nothing when it can.</summary>
    public string NextDisabledReason
    {
        get
        {
            // Arms are tried top to bottom, and the first match wins. On the products step, a
            // running read shows the wait text before ProductsReason. On the check step, a running
            // check outranks the picture room and nothing-passed reasons.
            return Wizard.CurrentKey switch
            {
                MatchStep when !MappingComplete
                    => Localiser.Text(ProductsImportV2StringKeys.MatchReason, Args(("fields", effectiveMap is null ? string.Empty : MissingFields(effectiveMap)))),
                ChooseStep when NoSheetTicked => Text(ProductsImportV2StringKeys.ChooseSheetNoneTicked),
                ProductsStep when productsRead == StepRead.Running => Text(SetupImportStringKeys.CheckReasonWait),
                NamesStep when namesRead == StepRead.Running => Text(SetupImportStringKeys.CheckReasonWait),
                CheckStep when checkState == CheckState.Running => Text(SetupImportStringKeys.CheckReasonWait),
                ImportStep when selectedChoice is null => Text(ProductsImportV2StringKeys.ConfirmChoose),
                ProductsStep when HasProductLists && !ProductsReady => Text(ProductsImportV2StringKeys.ProductsReason),
                CheckStep when PictureRoomShort => Text(ProductPicturesImportStringKeys.RoomShortReason),
                CheckStep when checkState == CheckState.Finished && !CheckPassed => Text(ProductsImportV2StringKeys.ReasonNothing),
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// Each Show flag needs an active wizard, no import running and no outcome shown, plus its own
    /// step key.
    /// </summary>
    public bool ShowChoose => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == ChooseStep;
    public bool ShowMatch => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == MatchStep;
    public bool ShowProducts => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == ProductsStep;
    public bool ShowNames => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == NamesStep;
    public bool ShowCheck => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == CheckStep;
    public bool ShowImport => IsWizardActive && !isRunning && !hasOutcome && Wizard.CurrentKey == ImportStep;
    public bool IsRunning => isRunning;
    /// <summary>
    /// Includes calls, the count of template downloads in progress, as well as the running reads,
    /// check and import.
    /// </summary>
    public bool IsWorking => isRunning || checkState == CheckState.Running || productsRead == StepRead.Running || namesRead == StepRead.Running || calls > 0;
    public bool IsLeaveOpen => LeaveQuestion.IsOpen;
    public string LeaveDialogName => LeaveQuestion.Dialog?.Title ?? string.Empty;

    /// <summary>
    /// Counts as unsaved work only once a file has a name and the wizard has moved past the choose
    /// step.
    /// </summary>
    public bool IsDirty => IsWizardActive && !isRunning && !hasOutcome && fileName.Length > 0 && Wizard.CurrentKey != ChooseStep;

    /// <summary>
    /// Returns false when there is nothing to leave or an import is running. With unsaved work it
    /// opens the leave question and returns true. Otherwise it cancels directly.
    /// </summary>
    public bool RequestLeave()
    {
        if (!IsWizardActive || isRunning)
        {
            return false;
        }

        if (IsDirty)
        {
            // The callback passed here does nothing. The question itself was built with EndSteps.
            LeaveQuestion.Ask(static () => { });
            return true;
        }

        return CancelWizard();
    }

    /// <summary>Ends the steps and goes back to the landing page, unless work is still running.</summary>
    public void EndSteps()
    {
        // Refuses while any read, check, import or download is still working.
        if (IsWorking)
        {
            return;
        }

        // ResetRun clears isRunning and hasOutcome first, so CancelWizard's guard lets it through.
        ResetRun();
        CancelWizard();
    }

    /// <summary>
    /// Returns false without changing anything when the wizard is inactive or an import is running.
    /// Otherwise it clears run and file state, shows the landing page and restarts the steps.
    /// </summary>
    public bool CancelWizard()
    {
        if (!IsWizardActive || isRunning)
        {
            return false;
        }

        ResetRun();
        ClearFile();
        IsWizardActive = false;
        Wizard.Restart();
        NotifyWizard();
        return true;
    }

    /// <summary>
    /// Same order as EndSteps but with no IsWorking check. ResetRun clears isRunning, so
    /// CancelWizard proceeds.
    /// </summary>
    public void FinishOutcome()
    {
        ResetRun();
        CancelWizard();
    }

    /// <summary>Saves the blank product workbook, when the person may export products.</summary>
    public async Task DownloadWorkbookAsync(CancellationToken cancellationToken = default)
    {
        if (!CanDownloadTemplate)
        {
            services.Notifier.Warning(Text(ProductsImportV2StringKeys.TemplateRefused));
            return;
        }

        // The counter keeps IsWorking true during the save. The finally block lowers it again even
        // when building or saving throws.
        calls++;
        try
        {
            // The workbook is built off the UI thread. ConfigureAwait(true) brings the
            // continuation back to the captured context before the notifier and properties are
            // touched.
            byte[]? bytes = await Task.Run(() => services.BuildWorkbook(cancellationToken), cancellationToken).ConfigureAwait(true);
            // A null workbook is reported with the same refusal text as a missing permission.
            if (bytes is null)
            {
                services.Notifier.Warning(Text(ProductsImportV2StringKeys.TemplateRefused));
                return;
            }

            await SaveAndSayAsync(TableExportFormat.Xlsx, Text(ProductsImportV2StringKeys.FileNameWorkbook), bytes, ProductsImportV2StringKeys.TemplateSaved, ProductsImportV2StringKeys.TemplateFailed, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            calls--;
        }
    }

    /// <summary>Saves the CSV template: the same columns as the workbook, as one plain text file.</summary>
    public async Task DownloadCsvTemplateAsync(CancellationToken cancellationToken = default)
    {
        if (!CanDownloadTemplate)
        {
            services.Notifier.Warning(Text(ProductsImportV2StringKeys.TemplateRefused));
            return;
        }

        calls++;
        try
        {
            // Encoding.UTF8.GetBytes returns only the encoded text, with no byte order mark in
            // front.
            byte[] bytes = await Task.Run(() => System.Text.Encoding.UTF8.GetBytes(services.BuildCsvTemplate()), cancellationToken).ConfigureAwait(true);
            await SaveAndSayAsync(TableExportFormat.Csv, Text(ProductsImportV2StringKeys.FileNameCsv), bytes, ProductsImportV2StringKeys.TemplateSaved, ProductsImportV2StringKeys.TemplateFailed, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            calls--;
        }
    }

    /// <summary>
    /// Only Saved and Failed produce a notice. A dismissed save dialog says nothing.
    /// </summary>
    private async Task SaveAndSayAsync(TableExportFormat format, string stem, byte[] bytes, ResourceKey saved, ResourceKey failed, CancellationToken cancellationToken)
    {
        switch (await SaveFileAsync(format, stem, bytes, cancellationToken).ConfigureAwait(true))
        {
            case SaveResult.Saved:
                services.Notifier.Info(Text(saved));
                break;
            case SaveResult.Failed:
                services.Notifier.Danger(Text(failed));
                break;
        }
    }

    /// <summary>
    /// Maps the platform save to three outcomes. No attached files, an IOException and an
    /// UnauthorizedAccessException all count as Failed. A false result from SaveAsync counts as
    /// Dismissed. Any other exception propagates.
    /// </summary>
    private async Task<SaveResult> SaveFileAsync(TableExportFormat format, string stem, byte[] bytes, CancellationToken cancellationToken)
    {
        if (files is null)
        {
            return SaveResult.Failed;
        }

        try
        {
            return await files.SaveAsync(format, stem, bytes, cancellationToken).ConfigureAwait(true) ? SaveResult.Saved : SaveResult.Dismissed;
        }
        catch (IOException)
        {
            return SaveResult.Failed;
        }
        catch (UnauthorizedAccessException)
        {
            return SaveResult.Failed;
        }
    }

    /// <summary>
    /// async void, because it is an event handler. Exceptions from the awaited reads are not
    /// returned to the wizard host.
    /// </summary>
    private async void OnStepChanged(object? sender, EventArgs e)
    {
        string key = Wizard.CurrentKey;
        // The column match is built lazily, on the first visit to the match step.
        if (key == MatchStep && !matchBuilt)
        {
            BuildMatch(null);
        }

        // Going back to any step before the check may change its inputs, so an earlier check
        // result is dropped.
        if (key is ChooseStep or MatchStep or ProductsStep or NamesStep)
        {
            ResetCheck();
        }

        // Notifies before any awaited read starts, so the view shows the new step while the read
        // runs.
        NotifyWizard();
        // Products, names and the check are each read once, while still not run. Later visits
        // reuse the result.
        if (key == ProductsStep && productsRead == StepRead.NotRun)
        {
            await ReadProductsAsync().ConfigureAwait(true);
        }

        if (key == NamesStep && namesRead == StepRead.NotRun)
        {
            await ReadNamesAsync().ConfigureAwait(true);
        }

        if (key == CheckStep && checkState == CheckState.NotRun)
        {
            await RunCheckAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// async void handler. The import runs once the wizard reports its last step finished.
    /// </summary>
    private async void OnFinished(object? sender, EventArgs e) => await RunImportAsync().ConfigureAwait(true);

    /// <summary>
    /// Clears everything tied to one import run and its outcome. The file and the column match are
    /// left alone.
    /// </summary>
    private void ResetRun()
    {
        ResetCheck();
        hasOutcome = false;
        isRunning = false;
        outcomeNeedsCheck = false;
        lastPlan = null;
        lastSelection = null;
        outcomeResult = null;
        outcomeParts = [];
        pictureLaunch = null;
        OutcomeFailures.Clear();
        OutcomeDetails.Clear();
        OutcomeTiles = System.Array.Empty<ResultTile>();
        NotifyOutcome();
    }

    /// <summary>
    /// Clears everything read from the chosen file: name, refusal, sheets, origins, the match and
    /// the preview.
    /// </summary>
    private void ClearFile()
    {
        fileName = string.Empty;
        ForgetCatalogue();
        fileRefusal = string.Empty;
        readable = [];
        sheet = null;
        sheetProblem = string.Empty;
        origins = null;
        sheetCount = 1;
        firstSheetName = string.Empty;
        isReading = false;
        ForgetMatch();
        FileRows.Clear();
        SheetChoices.Clear();
    }

    /// <summary>
    /// The Show flags, gates and labels are computed properties, so each one is re-raised by name.
    /// Wizard.Invalidate then makes the host re-query the step gates.
    /// </summary>
    private void NotifyWizard()
    {
        Notify(nameof(IsWizardActive));
        Notify(nameof(IsLanding));
        Notify(nameof(LandingPictureRun));
        Notify(nameof(OutcomePictureRun));
        Notify(nameof(WizardTitle));
        Notify(nameof(ShowWizardBar));
        Notify(nameof(ShowChoose));
        Notify(nameof(ShowMatch));
        Notify(nameof(ShowProducts));
        Notify(nameof(ShowNames));
        Notify(nameof(ShowCheck));
        Notify(nameof(ShowImport));
        Notify(nameof(IsRunning));
        Notify(nameof(IsDirty));
        Notify(nameof(FileName));
        Notify(nameof(IsFileReady));
        Notify(nameof(IsFileRefused));
        Notify(nameof(FileRefusal));
        Notify(nameof(FileAside));
        Notify(nameof(FileSummary));
        Notify(nameof(FileFirstText));
        Notify(nameof(IsReading));
        Notify(nameof(HasSheetChoice));
        Notify(nameof(NoSheetTicked));
        Notify(nameof(HasSheetProblem));
        Notify(nameof(SheetProblem));
        Notify(nameof(MappingComplete));
        Notify(nameof(NextDisabledReason));
        Notify(nameof(RunningLabel));
        Notify(nameof(CanCancel));
        Notify(nameof(CancelText));
        Wizard.Invalidate();
    }

    private string Text(ResourceKey key) => services.Localiser.Text(key);

    /// <summary>
    /// The plural form is chosen by count, and the same count is also formatted into the count
    /// argument.
    /// </summary>
    private string Counted(ResourceKey key, int count) => services.Localiser.Plural(key, count, Args(("count", services.Formatter.Count(count))));

    /// <summary>
    /// Builds the named arguments for localised text with ordinal name matching. A repeated name
    /// keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        foreach ((string name, string value) in pairs)
        {
            map[name] = value;
        }

        return map;
    }

    /// <summary>The modes offered for this file.</summary>
    public ObservableCollection<ModeChoice> ModeChoices { get; }

    /// <summary>The chosen mode, which the last step runs.</summary>
    public ModeChoice? SelectedModeChoice
    {
        get => selectedChoice;
        set
        {
            // Null and the already-chosen instance are ignored, so re-selecting the same choice
            // does not re-render the confirm text.
            if (value is null || ReferenceEquals(value, selectedChoice))
            {
                return;
            }

            // An unavailable mode is refused, but the change is still raised with the old choice
            // stored, so a bound view reads the previous selection back.
            if (!value.IsAvailable)
            {
                Notify(nameof(SelectedModeChoice));
                return;
            }

            // The confirm text depends on the mode, so it is rendered before the gates are
            // re-evaluated.
            selectedChoice = value;
            RenderConfirm();
            Notify(nameof(SelectedModeChoice));
            NotifyWizard();
        }
    }

    /// <summary>The lines of the confirm question below its heading.</summary>
    public ObservableCollection<string> ConfirmLines { get; }

    /// <summary>The heading and the confirm lines as one paragraph.</summary>
    public string ConfirmSentence => ConfirmHeading.Length == 0 ? string.Empty : string.Join(" ", ConfirmLines.Prepend(ConfirmHeading));
    /// <summary>
    /// An empty heading means there is no confirm text yet; ConfirmSentence relies on the same
    /// check. For a heading "A" with lines "B" and "C", the sentence is "A B C".
    /// </summary>
    public bool HasConfirm => ConfirmHeading.Length > 0;
}
