/*
 * Runs a guided import of one chosen list (products, customers or suppliers) from a CSV or text
 * file. A landing picks the list, ChooseFileAsync reads and vets the file, the match step pairs
 * the file's header columns with the list's fields, the check step sends a remapped copy as a
 * trial import, and finishing the wizard sends that same remapped text for real. The remapped text
 * is kept in remapped, so the final run imports exactly what was checked. Going back to the first
 * two steps, or changing any mapping, resets the check. The calls counter, isRunning and
 * checkState together make IsWorking, which EndSteps consults before tearing anything down, and
 * each state change ends in a Notify helper so bound views re-read the derived properties.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Interchange;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>The guided flow to bring a list of products — or customers, or suppliers — in from a file someone already has.<br/>The steps, in order. Pick a file reads a CSV or text file and refuses, in plain words, Excel workbooks and other file types. Match lines the file's columns up to the fields the list has. Check trial-imports and writes nothing. Import brings the rows in and shows what got in. A template for the chosen list can be saved at any time.</summary>
[EditionFeature(Feature.ImportExport)]
public sealed partial class ImportFlowViewModel : LocalisedViewModel
{
    /// <summary>
    /// NotRun until the check step starts a check, Running while the trial import is awaited,
    /// Finished once the result or message is in place. ResetCheck puts it back to NotRun, and the
    /// step gate and the Next reason both read it.
    /// </summary>
    private ImportFlowViewModel.CheckState checkState;

    /// <summary>
    /// Rows the last finished check would add. Together with skippedCount and failedCount it is
    /// zeroed by ResetCheck and again just before a fresh check result is copied in.
    /// </summary>
    private int readyCount;

    private int skippedCount;

    /// <summary>
    /// Rows the last check rejected. Any value above zero keeps CheckPassed false and the check
    /// step's Next disabled.
    /// </summary>
    private int failedCount;

    /// <summary>
    /// True only while RunImportAsync awaits the real import. It hides every step panel and the
    /// wizard bar, closes the last step's gate, and makes CancelWizard refuse.
    /// </summary>
    private bool isRunning;

    /// <summary>
    /// File reads and template saves in flight. Each one increments the counter before it awaits
    /// and decrements it in a finally, so a throwing call still leaves the count balanced. Any
    /// value above zero makes IsWorking true.
    /// </summary>
    private int calls;

    /// <summary>
    /// Empty means no file has been picked; FileAside and IsFileReady both treat an empty name as
    /// nothing to show.
    /// </summary>
    private string fileName = string.Empty;

    /// <summary>
    /// A non-empty value is the localised reason the picked file was turned away, and it blocks
    /// IsFileReady.
    /// </summary>
    private string fileRefusal = string.Empty;

    /// <summary>
    /// Every parsed line of the picked file, with the header at index 0. BuildMapping reads the
    /// header from it and Remap reads the data lines; FileRows holds only the preview subset.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> fileRows = System.Array.Empty<IReadOnlyList<string>>();

    /// <summary>
    /// Set by ShowOutcome and cleared by ResetRun. While it is true, every step panel and the
    /// wizard bar stay hidden so the done screen shows alone.
    /// </summary>
    private bool hasOutcome;

    private ResultTone outcomeTone;

    private string outcomeHeadline = string.Empty;

    private string outcomeMessage = string.Empty;

    private IReadOnlyList<ResultTile> outcomeTiles = System.Array.Empty<ResultTile>();

    private const string ChooseStep = "choose";

    private const string MatchStep = "match";

    private const string CheckStep = "check";

    private const string ImportStep = "import";

    /// <summary>
    /// Caps ProblemRows, SkippedRows and OutcomeProblems. Past the cap a "more" line counts the
    /// rest, so 130 problem rows show 100 entries plus a count of 30.
    /// </summary>
    private const int ListCap = 100;

    /// <summary>
    /// Includes the header row. The file preview keeps the header plus five lines, and the check's
    /// sample keeps a header plus up to five valid rows.
    /// </summary>
    private const int SampleRows = 6;

    /// <summary>
    /// Only the first six columns are shown in either preview table; Remap and the import still
    /// carry every mapped column.
    /// </summary>
    private const int SampleColumns = 6;

    /// <summary>
    /// Supplied by the hosting page and read through LeaveText, so the same flow can offer a
    /// different way back on each page.
    /// </summary>
    private readonly ResourceKey leaveKey;

    private readonly ResourceKey leaveNameKey;

    private readonly ImportFlowServices services;

    /// <summary>
    /// The chosen list, or null. Most actions return early while it is null, and every
    /// list-specific text reads empty.
    /// </summary>
    private DataClass? dataClass;

    /// <summary>
    /// Set by AttachFiles. When present, template saves go through its save call instead of
    /// straight into services.Folder().
    /// </summary>
    private IImportExportFiles? files;

    /// <summary>
    /// The CSV text the current check was built from, or empty when no check applies.
    /// RunImportAsync sends this exact text, and RunCheckAsync compares its reference to spot a
    /// stale result.
    /// </summary>
    private string remapped = string.Empty;

    /// <summary>
    /// Non-empty when a finished check produced no row results, for example a refused header, an
    /// empty file or a denied permission. HasCheckResult and HasCheckMessage split on this.
    /// </summary>
    private string checkMessage = string.Empty;

    /// <summary>
    /// Empty hides the template notice. SetTemplateStatus is the only place this value and
    /// templateTone change, so both properties are always notified together.
    /// </summary>
    private string templateStatus = string.Empty;

    private InlineNoticeTone templateTone = InlineNoticeTone.Positive;

    /// <summary>Raised once a run has brought rows in, so the page that holds this flow can refresh its list.</summary>
    public event EventHandler? Imported;

    /// <summary>
    /// Builds the four wizard steps, each with a gate predicate the wizard re-evaluates whenever
    /// NotifyWizard calls Invalidate. The two handlers wired at the end make the wizard's
    /// navigation drive mapping, checking and the final import.
    /// </summary>
    public ImportFlowViewModel(
        ImportFlowServices services,
        ResourceKey leaveKey,
        ResourceKey leaveNameKey)
    {
        // Only services is null-checked; the resource keys are stored as given and are resolved
        // only when LeaveText or LeaveName is read.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.leaveKey = leaveKey;
        this.leaveNameKey = leaveNameKey;
        this.Words = new ImportExportWords(services.Localiser);
        this.Progress = new DeterminateProgressViewModel(services.Localiser, services.Formatter);
        this.FileRows = new ObservableCollection<ImportPreviewRow>();
        this.MappingRows = new ObservableCollection<MappingRowViewModel>();
        this.ProblemRows = new ObservableCollection<ImportProblemRow>();
        this.SkippedRows = new ObservableCollection<ImportSkippedRow>();
        this.SampleTable = new ObservableCollection<ImportPreviewRow>();
        this.OutcomeProblems = new ObservableCollection<ImportProblemRow>();
        // The step order here is the wizard's order, and each key is the constant the Show*
        // properties compare against. The last gate is !isRunning, so the Next button cannot start
        // a second import while one is still awaited.
        this.Wizard = new WizardHostViewModel(
            services.Localiser,
            [
                new WizardStep(
                    ImportFlowViewModel.ChooseStep,
                    SetupImportStringKeys.StepChoose,
                    () => this.IsFileReady,
                    SetupImportStringKeys.NextMatch),
                new WizardStep(
                    ImportFlowViewModel.MatchStep,
                    SetupImportStringKeys.StepMatch,
                    () => this.MappingComplete,
                    SetupImportStringKeys.NextCheck),
                new WizardStep(
                    ImportFlowViewModel.CheckStep,
                    SetupImportStringKeys.StepCheck,
                    () => this.CheckPassed,
                    SetupImportStringKeys.NextReview),
                new WizardStep(
                    ImportFlowViewModel.ImportStep,
                    SetupImportStringKeys.StepImport,
                    () => !this.isRunning,
                    SetupImportStringKeys.NextImport),
            ]);
        // StepChanged builds the mapping and starts checks as the user moves between steps;
        // Finished, raised after the last step, starts the real import.
        this.Wizard.StepChanged += this.OnStepChanged;
        this.Wizard.Finished += this.OnFinished;
    }

    public ILocaliser Localiser => this.services.Localiser;

    public ImportExportWords Words { get; }

    /// <summary>The list the landing picked — the Products or Customers or Suppliers tile — or null while none is picked.</summary>
    public DataClass? Class => this.dataClass;

    /// <summary>Whether a list is picked, so the pick's strip shows.</summary>
    public bool HasClass => this.dataClass is not null;

    /// <summary>Points the flow at a list; picking the list already chosen changes nothing.</summary>
    public void Use(DataClass? chosen)
    {
        // Re-picking the same list, or null again, returns at once, so an existing template
        // message survives.
        if (this.dataClass == chosen)
        {
            return;
        }

        this.dataClass = chosen;
        // A template message belongs to the previous list, so switching lists clears it before the
        // list-dependent texts are re-raised.
        this.SetTemplateStatus(string.Empty, InlineNoticeTone.Positive);
        this.Notify(nameof(this.Class));
        this.Notify("HasClass");
        this.Notify(nameof(this.LandingPrompt));
        this.Notify(nameof(this.MatchedNote));
        this.Notify(nameof(this.CanDownloadTemplate));
        this.NotifyWizard();
    }

    protected override void Resolve()
    {
    }

    /// <summary>The landing's lead-in — empty while no list is chosen.</summary>
    public string LandingPrompt =>
        this.dataClass is { } chosen
            ? this.Localiser.Text(
                SetupImportStringKeys.LandingPrompt,
                ImportFlowViewModel.Args(("list", ImportFlowViewModel.NameOf(this.Localiser, chosen))))
            : string.Empty;

    /// <summary>How the second step explains its pick of the match key.</summary>
    public string MatchedNote =>
        this.dataClass is { } chosenClass
            ? this.Localiser.Text(
                SetupImportStringKeys.TileMatched,
                ImportFlowViewModel.Args(("field", this.FieldLabel(DataClasses.MatchColumnOf(chosenClass)))))
            : string.Empty;

    /// <summary>Whether a template for the chosen list can be offered at all. False while no list is chosen, or where the user may not export that list.</summary>
    public bool CanDownloadTemplate =>
        this.dataClass is { } chosenClass
        && this.services.Permissions.Has(DataClasses.ExportPermissionOf(chosenClass));

    /// <summary>What the template step said after the last save — where it went, or why it did not.</summary>
    public string TemplateStatus => this.templateStatus;

    public bool HasTemplateStatus => this.templateStatus.Length > 0;

    public InlineNoticeTone TemplateTone => this.templateTone;

    public WizardHostViewModel Wizard { get; }

    /// <summary>True while the wizard's steps are shown instead of the landing.</summary>
    public bool IsWizardActive { get; private set; }

    /// <summary>
    /// The landing and the wizard are shown one at a time; this is simply the inverse of
    /// IsWizardActive.
    /// </summary>
    public bool IsLanding => !this.IsWizardActive;

    public string LeaveText => this.Localiser.Text(this.leaveKey);

    public string LeaveName => this.Localiser.Text(this.leaveNameKey);

    /// <summary>
    /// Uses the plural list wording from ListNameOf, unlike LandingPrompt, which uses NameOf's
    /// class name.
    /// </summary>
    public string WizardTitle =>
        this.dataClass is { } chosen
            ? this.Localiser.Text(
                SetupImportStringKeys.WizardTitle,
                ImportFlowViewModel.Args(("list", ImportFlowViewModel.ListNameOf(this.Localiser, chosen))))
            : string.Empty;

    /// <summary>
    /// The bar hides during a run and on the done screen, matching the Show* properties below.
    /// </summary>
    public bool ShowWizardBar => !this.isRunning && !this.hasOutcome;

    /// <summary>
    /// Only the match and check steps explain a disabled Next. The arms are tried in order, so a
    /// running check explains first and rejected rows take precedence over there being nothing to
    /// add. If the required fields Name and Unit have no column, the match reason lists "Name,
    /// Unit" using each row's label.
    /// </summary>
    public string NextDisabledReason =>
        this.Wizard.CurrentKey switch
        {
            ImportFlowViewModel.MatchStep when !this.MappingComplete => this.Localiser.Text(
                SetupImportStringKeys.MatchReason,
                ImportFlowViewModel.Args(
                    ("fields",
                     string.Join(", ", this.MappingRows.Where(row => row.IsRequired && !row.HasColumn).Select(row => row.Label)))
                )),
            ImportFlowViewModel.CheckStep when this.checkState == ImportFlowViewModel.CheckState.Running =>
                this.Localiser.Text(SetupImportStringKeys.CheckReasonWait),
            ImportFlowViewModel.CheckStep when this.checkState == ImportFlowViewModel.CheckState.Finished && this.failedCount > 0 =>
                this.Localiser.Text(SetupImportStringKeys.CheckReasonFix),
            ImportFlowViewModel.CheckStep when this.checkState == ImportFlowViewModel.CheckState.Finished && !this.CheckPassed =>
                this.Localiser.Text(SetupImportStringKeys.CheckReasonNothing),
            _ => string.Empty,
        };

    /// <summary>
    /// The four Show* flags are mutually exclusive through CurrentKey. All four are false on the
    /// landing, during a run and on the done screen.
    /// </summary>
    public bool ShowChoose => this.IsWizardActive && !this.isRunning && !this.hasOutcome && this.Wizard.CurrentKey == ImportFlowViewModel.ChooseStep;

    public bool ShowMatch => this.IsWizardActive && !this.isRunning && !this.hasOutcome && this.Wizard.CurrentKey == ImportFlowViewModel.MatchStep;

    public bool ShowCheck => this.IsWizardActive && !this.isRunning && !this.hasOutcome && this.Wizard.CurrentKey == ImportFlowViewModel.CheckStep;

    public bool ShowImport => this.IsWizardActive && !this.isRunning && !this.hasOutcome && this.Wizard.CurrentKey == ImportFlowViewModel.ImportStep;

    public bool IsRunning => this.isRunning;

    /// <summary>True while an operation of this flow's is in train — a check, a run, or a file read or template save. A page that navigates away must not close the flow underneath that operation.</summary>
    public bool IsWorking => this.isRunning || this.checkState == CheckState.Running || this.calls > 0;

    /// <summary>Called when leaving the steps: clears the run and closes the wizard, unless an operation is still in train.</summary>
    public void EndSteps()
    {
        // While anything is in flight nothing is torn down; the caller gets no signal and has to
        // call again later.
        if (this.IsWorking)
        {
            return;
        }

        // ResetRun runs first so the outcome is cleared even when CancelWizard returns false
        // because the wizard was not active; the template notice is cleared in both cases.
        this.ResetRun();
        this.CancelWizard();
        this.SetTemplateStatus(string.Empty, InlineNoticeTone.Positive);
    }

    public DeterminateProgressViewModel Progress { get; }

    /// <summary>The name of the file picked in the first step.</summary>
    public string FileName => this.fileName;

    /// <summary>
    /// Needs a header and at least one data line. A header-only file has a count of 1 and is never
    /// ready; ChooseFileAsync also refuses it outright.
    /// </summary>
    public bool IsFileReady => this.fileName.Length > 0 && this.fileRefusal.Length == 0 && this.fileRows.Count > 1;

    public bool IsFileRefused => this.fileRefusal.Length > 0;

    public string FileRefusal => this.fileRefusal;

    /// <summary>
    /// Three cases: no file gives nothing, a readable file gives its name with a row summary, and a
    /// refused or unread file gives the bare name.
    /// </summary>
    public string FileAside =>
        this.fileName.Length == 0
            ? string.Empty
            : this.IsFileReady
                ? this.Localiser.Text(
                    SetupImportStringKeys.FileAside,
                    ImportFlowViewModel.Args(("name", this.fileName), ("summary", this.FileSummary)))
                : this.fileName;

    public string FileSummary
    {
        get
        {
            // Subtracts the header line from the count; Math.Max keeps an empty file at 0 rather
            // than −1.
            var rows = Math.Max(this.fileRows.Count - 1, 0);
            return this.Localiser.Plural(SetupImportStringKeys.FileSummary, rows);
        }
    }

    public string FileFirstText
    {
        get
        {
            // Counts the preview collection, not the whole file, so with SampleRows at 6 the
            // number shown is at most 5.
            var rows = Math.Max(this.FileRows.Count - 1, 0);
            return this.Localiser.Text(
                SetupImportStringKeys.FileFirst,
                ImportFlowViewModel.Args(("shown", this.services.Formatter.Count(rows))));
        }
    }

    public ObservableCollection<ImportPreviewRow> FileRows { get; }

    public ObservableCollection<MappingRowViewModel> MappingRows { get; }

    /// <summary>
    /// Empty before BuildMapping has run, so the match step cannot pass until its rows exist;
    /// optional fields may stay unmapped.
    /// </summary>
    public bool MappingComplete =>
        this.MappingRows.Count > 0 && this.MappingRows.All(row => !row.IsRequired || row.HasColumn);

    public string MatchKeyNote =>
        this.dataClass is { } chosenClass
            ? this.Localiser.Text(
                SetupImportStringKeys.MatchKeyNote,
                ImportFlowViewModel.Args(("field", this.FieldLabel(DataClasses.MatchColumnOf(chosenClass)))))
            : string.Empty;

    public bool IsChecking => this.checkState == ImportFlowViewModel.CheckState.Running;

    /// <summary>
    /// A finished check is either a row-level result or a single message, told apart by whether
    /// checkMessage is empty.
    /// </summary>
    public bool HasCheckResult => this.checkState == ImportFlowViewModel.CheckState.Finished && this.checkMessage.Length == 0;

    public bool HasCheckMessage => this.checkState == ImportFlowViewModel.CheckState.Finished && this.checkMessage.Length > 0;

    public string CheckMessage => this.checkMessage;

    /// <summary>The shout is green only when there is an import behind it — a refused file, or a file nobody has a new row in, must not read as a success.</summary>
    public bool CheckPassed => this.HasCheckResult && this.failedCount == 0 && this.readyCount > 0;

    /// <summary>
    /// HasProblems, AllSkipped and CheckPassed split a row-level result three ways: any failures,
    /// no failures and nothing new, or no failures with at least one row to add.
    /// </summary>
    public bool HasProblems => this.HasCheckResult && this.failedCount > 0;

    public bool AllSkipped => this.HasCheckResult && this.failedCount == 0 && this.readyCount == 0;

    public string AllSkippedText => this.Localiser.Text(SetupImportStringKeys.CheckAllSkipped);

    public string FixNote => this.Localiser.Text(SetupImportStringKeys.CheckFixNote);

    public string ReadyText => this.services.Formatter.Count(this.readyCount);

    public string FixText => this.services.Formatter.Count(this.failedCount);

    public string SkipText => this.services.Formatter.Count(this.skippedCount);

    /// <summary>
    /// Danger tone only when at least one row failed; zero failures read as neutral.
    /// </summary>
    public StatTone FixTone => this.failedCount > 0 ? StatTone.Danger : StatTone.Neutral;

    public ObservableCollection<ImportProblemRow> ProblemRows { get; }

    public bool HasProblemsMore => this.ProblemsMore.Length > 0;

    public string ProblemsMore { get; private set; } = string.Empty;

    public ObservableCollection<ImportSkippedRow> SkippedRows { get; }

    public bool HasSkipped => this.SkippedRows.Count > 0;

    public bool HasSkippedMore => this.SkippedMore.Length > 0;

    public string SkippedMore { get; private set; } = string.Empty;

    /// <summary>What is about to be added, as a count.</summary>
    public string PreviewHeadline =>
        this.dataClass is { } chosen
            ? this.Localiser.Plural(ImportFlowViewModel.PreviewKey(chosen), this.readyCount)
            : string.Empty;

    /// <summary>
    /// Counts sample rows without their header row, so a table of one header and three rows reads
    /// 3.
    /// </summary>
    public string SampleCaption =>
        this.Localiser.Text(
            SetupImportStringKeys.PreviewSample,
            ImportFlowViewModel.Args(("shown", this.services.Formatter.Count(Math.Max(this.SampleTable.Count - 1, 0)))));

    public ObservableCollection<ImportPreviewRow> SampleTable { get; }

    public string RunningLabel =>
        this.dataClass is { } chosen
            ? this.Localiser.Text(
                SetupImportStringKeys.RunningLabel,
                ImportFlowViewModel.Args(("list", ImportFlowViewModel.ListNameOf(this.Localiser, chosen))))
            : string.Empty;

    public bool HasOutcome => this.hasOutcome;

    public ResultTone OutcomeTone => this.outcomeTone;

    public string OutcomeHeadline => this.outcomeHeadline;

    public string OutcomeMessage => this.outcomeMessage;

    public IReadOnlyList<ResultTile> OutcomeTiles => this.outcomeTiles;

    public ObservableCollection<ImportProblemRow> OutcomeProblems { get; }

    public bool HasOutcomeProblems => this.OutcomeProblems.Count > 0;

    public string OutcomeProblemsHeading => this.OutcomeProblems.Count > 0 ? this.Localiser.Text(SetupImportStringKeys.DoneProblemsHeading) : string.Empty;

    public string OutcomePrimary => this.Localiser.Text(SetupImportStringKeys.DonePrimary);

    public string OutcomeSecondary => this.Localiser.Text(SetupImportStringKeys.DoneSecondary);

    /// <summary>
    /// Ignored until a list is chosen. Every accepted call clears the previous run, file and
    /// mapping, opens the wizard and restarts it at the first step before the file is vetted, so a
    /// refused file still shows inside the wizard. readText is only called for .csv and .txt names.
    /// </summary>
    public async Task ChooseFileAsync(string name, Func<Task<string?>> readText)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(readText);
        if (this.dataClass is null)
        {
            return;
        }

        this.ResetRun();
        this.fileName = name;
        this.fileRefusal = string.Empty;
        this.fileRows = System.Array.Empty<IReadOnlyList<string>>();
        this.FileRows.Clear();
        this.MappingRows.Clear();
        this.IsWizardActive = true;
        this.Wizard.Restart();
        // GetExtension keeps the leading dot, and lower-casing lets "Stock.XLSX" yield ".xlsx" and
        // take the Excel refusal.
        var extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
        if (extension is ".xlsx" or ".xls" or ".xlsm")
        {
            this.fileRefusal = this.Localiser.Text(SetupImportStringKeys.RefuseExcel);
        }
        else if (extension is not ".csv" and not ".txt")
        {
            this.fileRefusal = this.Localiser.Text(SetupImportStringKeys.RefuseType);
        }
        else
        {
            // IOException and UnauthorizedAccessException become the unreadable refusal. Any other
            // exception propagates after calls is decremented. A null result leaves no rows and no
            // refusal, so the file is simply not ready.
            string? text = null;
            this.calls++;
            try
            {
                text = await readText().ConfigureAwait(true);
            }
            catch (IOException)
            {
                this.fileRefusal = this.Localiser.Text(SetupImportStringKeys.RefuseUnreadable);
            }
            catch (UnauthorizedAccessException)
            {
                this.fileRefusal = this.Localiser.Text(SetupImportStringKeys.RefuseUnreadable);
            }
            finally
            {
                this.calls--;
            }

            if (text is not null)
            {
                var rows = Csv.Read(text);
                // Fewer than two parsed rows means at most a header, with nothing to bring in.
                if (rows.Count < 2)
                {
                    this.fileRefusal = this.Localiser.Text(SetupImportStringKeys.RefuseEmpty);
                }
                else
                {
                    this.fileRows = rows;
                    // Only the first six lines, of six columns, are kept for preview. Index 0 is flagged as the
                    // header. fileRows keeps every line for the check.
                    for (var index = 0; index < Math.Min(rows.Count, ImportFlowViewModel.SampleRows); index++)
                    {
                        this.FileRows.Add(new ImportPreviewRow([.. rows[index].Take(ImportFlowViewModel.SampleColumns)], index == 0));
                    }
                }
            }
        }

        // Runs on every path, so refusals, previews and the restarted wizard all reach the view.
        this.NotifyWizard();
    }

    /// <summary>
    /// Does nothing without a list and an acting user. With platform files attached, it defers to
    /// the asking path. Otherwise it exports straight into services.Folder() and reports the
    /// resulting path.
    /// </summary>
    public async Task DownloadTemplateAsync(CancellationToken cancellationToken = default)
    {
        if (this.dataClass is not { } chosen || this.services.Actor() is not { } who)
        {
            return;
        }

        if (this.files is { } platform)
        {
            await this.DownloadTemplateAskingAsync(platform, chosen, who, cancellationToken).ConfigureAwait(true);
            return;
        }

        // calls covers only the export await; the status is set after the finally, once the
        // operation no longer counts as in flight.
        this.calls++;
        GuardedOutcome<InterchangeOutcome> exported;
        try
        {
            exported = await this.services.Export[chosen]
                .InvokeAsync(
                    who,
                    new ExportRequest(this.services.Folder(), true, this.services.Now()),
                    cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            this.calls--;
        }

        // Success needs both the guard to have executed and the export to be Done. A permission
        // denial warns. Every other combination, including an executed export that was not Done,
        // reads as a failure.
        if (exported.Verdict == GuardVerdict.Executed && exported.Result.Verdict == InterchangeVerdict.Done)
        {
            this.SetTemplateStatus(
                this.Localiser.Text(SetupImportStringKeys.TemplateSaved, ImportFlowViewModel.Args(("path", exported.Result.Path))),
                InlineNoticeTone.Positive);
        }
        else if (exported.Verdict == GuardVerdict.PermissionDenied)
        {
            this.SetTemplateStatus(this.Localiser.Text(SetupImportStringKeys.TemplateRefused), InlineNoticeTone.Warning);
        }
        else
        {
            this.SetTemplateStatus(this.Localiser.Text(SetupImportStringKeys.TemplateFailed), InlineNoticeTone.Danger);
        }
    }

    public void AttachFiles(IImportExportFiles platformFiles) => this.files = platformFiles;

    /// <summary>
    /// The suggested file name is the name the export operation would give its output, computed
    /// with an empty folder and stripped of its extension. The producer passed to SaveProducedAsync
    /// exports into a fresh temporary folder, hands back the file's bytes, and records the guarded
    /// outcome in made, so the status afterwards can tell a denial from a failure.
    /// </summary>
    private async Task DownloadTemplateAskingAsync(IImportExportFiles platform, DataClass chosen, UserActor who, CancellationToken cancellationToken)
    {
        var suggested = System.IO.Path.GetFileNameWithoutExtension(
            ExportDataOperation.PathFor(chosen, new ExportRequest(string.Empty, true, this.services.Now())));
        GuardedOutcome<InterchangeOutcome>? made = null;
        this.calls++;
        try
        {
            var saved = await platform.SaveProducedAsync(
                TableExportFormat.Csv,
                suggested,
                async token =>
                {
                    // A new GUID in "N" form gives every save its own folder, so two saves never
                    // read each other's output.
                    var scratch = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalroVia", "templates", Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(scratch);
                    try
                    {
                        var exported = await this.services.Export[chosen]
                            .InvokeAsync(who, new ExportRequest(scratch, true, this.services.Now()), token)
                            .ConfigureAwait(true);
                        made = exported;
                        // A null result stands for "no file was produced": the bytes are read only
                        // when the export executed and is Done.
                        return exported.Verdict == GuardVerdict.Executed && exported.Result.Verdict == InterchangeVerdict.Done
                            ? await System.IO.File.ReadAllBytesAsync(exported.Result.Path, token).ConfigureAwait(true)
                            : null;
                    }
                    finally
                    {
                        try
                        {
                            // Runs in the finally, so the temporary folder goes whether the export
                            // succeeded or threw; the bytes have already been read into memory by
                            // then.
                            System.IO.Directory.Delete(scratch, recursive: true);
                        }
                        catch (IOException)
                        {
                            // The saved copy stays regardless; a stray one in the temp folder is nobody's concern.
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Same as IOException — temp cleanup failing is not a downgrade of the success.
                        }
                    }
                },
                cancellationToken).ConfigureAwait(true);

            // A non-null saved value is reported as the destination. If made is still null the
            // producer never ran, so there is nothing to report and the notice is cleared.
            // Otherwise the recorded outcome picks a refusal or a failure notice.
            if (saved is not null)
            {
                this.SetTemplateStatus(
                    this.Localiser.Text(SetupImportStringKeys.TemplateSaved, ImportFlowViewModel.Args(("path", saved))),
                    InlineNoticeTone.Positive);
            }
            else if (made is null)
            {
                this.SetTemplateStatus(string.Empty, InlineNoticeTone.Positive);
            }
            else if (made is { Verdict: GuardVerdict.PermissionDenied })
            {
                this.SetTemplateStatus(this.Localiser.Text(SetupImportStringKeys.TemplateRefused), InlineNoticeTone.Warning);
            }
            else
            {
                this.SetTemplateStatus(this.Localiser.Text(SetupImportStringKeys.TemplateFailed), InlineNoticeTone.Danger);
            }
        }
        finally
        {
            this.calls--;
        }
    }

    /// <summary>
    /// Refuses, returning false, when the wizard is not open or an import is running. Otherwise it
    /// clears the run, file and mapping, returns to the landing and returns true.
    /// </summary>
    public bool CancelWizard()
    {
        if (!this.IsWizardActive || this.isRunning)
        {
            return false;
        }

        this.ResetRun();
        this.IsWizardActive = false;
        this.fileName = string.Empty;
        this.fileRefusal = string.Empty;
        this.fileRows = System.Array.Empty<IReadOnlyList<string>>();
        this.FileRows.Clear();
        this.MappingRows.Clear();
        this.Wizard.Restart();
        this.NotifyWizard();
        return true;
    }

    /// <summary>
    /// ResetRun clears the done screen first, because CancelWizard itself only refuses on
    /// isRunning, not on a shown outcome.
    /// </summary>
    public void FinishOutcome()
    {
        this.ResetRun();
        this.CancelWizard();
    }

    /// <summary>
    /// The mapping is built only when none exists, so going back and forth keeps the user's picks;
    /// a new file or a cancel empties MappingRows and forces a rebuild. Landing on the first two
    /// steps clears the check. A check starts only from NotRun, so stepping back from the import
    /// step keeps the finished result instead of rerunning it.
    /// </summary>
    private async void OnStepChanged(object? sender, EventArgs e)
    {
        if (this.Wizard.CurrentKey == ImportFlowViewModel.MatchStep && this.MappingRows.Count == 0)
        {
            this.BuildMapping();
        }

        if (this.Wizard.CurrentKey is ImportFlowViewModel.ChooseStep or ImportFlowViewModel.MatchStep)
        {
            this.ResetCheck();
        }

        // Notifies before the check starts, so the check step is already visible when
        // RunCheckAsync switches it to the running state.
        this.NotifyWizard();
        if (this.Wizard.CurrentKey == ImportFlowViewModel.CheckStep && this.checkState == ImportFlowViewModel.CheckState.NotRun)
        {
            await this.RunCheckAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// An async void event handler: the wizard's Finished event cannot await, so the import runs on
    /// from here.
    /// </summary>
    private async void OnFinished(object? sender, EventArgs e) => await this.RunImportAsync().ConfigureAwait(true);

    /// <summary>
    /// Builds one mapping row per field of the list, each offering the same choices and a
    /// preselected column where the header matches. Nothing is built without a list or without file
    /// rows.
    /// </summary>
    private void BuildMapping()
    {
        if (this.dataClass is not { } chosenClass || this.fileRows.Count == 0)
        {
            return;
        }

        var header = this.fileRows[0];
        // The first choice is "not imported", with index −1, so header column i sits at picks[i +
        // 1].
        var picks = new List<ColumnChoice> { new ColumnChoice(-1, this.Localiser.Text(SetupImportStringKeys.MatchNotImported)) };
        for (var index = 0; index < header.Count; index++)
        {
            // A blank header cell is offered under a numbered default; the third column passes the
            // number 3, counting from one.
            var name = header[index].Trim();
            picks.Add(
                new ColumnChoice(
                    index,
                    name.Length > 0
                        ? name
                        : this.Localiser.Text(SetupImportStringKeys.MatchColumnDefault, ImportFlowViewModel.Args(("number", (index + 1).ToString(CultureInfo.InvariantCulture))))));
        }

        // Required fields come from the list's own definition and are compared ordinally, so
        // "Name" would not count as "name".
        var required = DataClasses.RequiredColumnsOf(chosenClass);
        this.MappingRows.Clear();
        foreach (var field in DataClasses.ColumnsOf(chosenClass))
        {
            var label = this.FieldLabel(field);
            var found = ImportFlowViewModel.FindColumn(header, field, label);
            this.MappingRows.Add(
                new MappingRowViewModel(
                    field,
                    label,
                    required.Contains(field, StringComparer.Ordinal),
                    picks,
                    found >= 0 ? picks[found + 1] : null,
                    this.Localiser.Text(SetupImportStringKeys.MatchPick, ImportFlowViewModel.Args(("field", label))),
                    this.Localiser.Text(SetupImportStringKeys.MatchNeeded),
                    this.Localiser.Text(SetupImportStringKeys.MatchMissing),
                    this.Localiser.Text(SetupImportStringKeys.MatchMatched),
                    this.Localiser.Text(SetupImportStringKeys.MatchChosen),
                    this.OnMappingChanged));
        }
    }

    /// <summary>
    /// Any change to a pick invalidates the check, because the remapped text it ran on no longer
    /// matches.
    /// </summary>
    private void OnMappingChanged()
    {
        this.ResetCheck();
        this.Notify(nameof(this.MappingComplete));
        this.NotifyWizard();
    }

    /// <summary>
    /// Returns the first header column whose folded text equals the folded field key or the folded
    /// label, or −1. Blank headers fold to empty and are skipped, so they never match. A header of
    /// "Bar-code" folds to "barcode" and matches the barcode field.
    /// </summary>
    private static int FindColumn(IReadOnlyList<string> header, string field, string label)
    {
        var wanted = ImportFlowViewModel.Fold(field);
        var wantedLabel = ImportFlowViewModel.Fold(label);
        for (var index = 0; index < header.Count; index++)
        {
            var candidate = ImportFlowViewModel.Fold(header[index]);
            if (candidate.Length > 0 && (candidate == wanted || candidate == wantedLabel))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Drops whitespace, hyphens and underscores, then lower-cases with the invariant culture, so
    /// "Name_Urdu" and "name_urdu" both fold to "nameurdu".
    /// </summary>
    private static string Fold(string text) =>
        new string(text.Where(character => !char.IsWhiteSpace(character) && character is not '-' and not '_').ToArray()).ToLowerInvariant();

    /// <summary>The file the list's import operation expects: the matched fields as the header, and each row's picked columns in that order.</summary>
    private string Remap()
    {
        if (this.dataClass is null)
        {
            return string.Empty;
        }

        // Unmapped fields are left out entirely. Columns follow the list's field order, not the
        // file's order.
        var columns = this.MappingRows.Where(row => row.HasColumn).ToList();
        var writer = new System.Text.StringBuilder();
        writer.Append(Csv.Row([.. columns.Select(row => row.Field)])).Append("\r\n");
        // Starts at 1 to skip the source header. A short source row yields empty cells for columns
        // past its end. If name maps to column 2 and unit to column 0, and name comes first among
        // the list's fields, the source row kg,x,Rice becomes Rice,kg.
        for (var line = 1; line < this.fileRows.Count; line++)
        {
            var source = this.fileRows[line];
            writer.Append(
                Csv.Row(
                    [.. columns.Select(row => row.ColumnIndex < source.Count ? source[row.ColumnIndex] : string.Empty)]))
                .Append("\r\n");
        }

        return writer.ToString();
    }

    /// <summary>
    /// Nothing happens without a list or an acting user; checkState then stays as it was.
    /// </summary>
    private async Task RunCheckAsync()
    {
        if (this.dataClass is not { } chosen || this.services.Actor() is not { } who)
        {
            return;
        }

        // Marked as running and notified before any work, so Next shows the wait reason at once.
        this.checkState = ImportFlowViewModel.CheckState.Running;
        this.checkMessage = string.Empty;
        this.NotifyCheck();
        var text = this.Remap();
        // Stored before the await. The guard after it compares references: ResetCheck sets
        // remapped to empty, and a newer check stores a fresh string, so either way the older
        // result is dropped.
        this.remapped = text;
        // Sent with CancellationToken.None, so the call always completes; a stale result is
        // discarded by the guard instead of being cancelled.
        var checked_ = await this.services.Import[chosen]
            .InvokeAsync(who, new ImportRequest(text, true), CancellationToken.None).ConfigureAwait(true);
        // A check that was reset or replaced while it ran leaves the current state alone.
        if (this.checkState != ImportFlowViewModel.CheckState.Running || !ReferenceEquals(this.remapped, text))
        {
            return;
        }
        // Cleared only once the result is known to be current, so a dropped result never wipes the
        // newer state.
        this.ProblemRows.Clear();
        this.SkippedRows.Clear();
        this.SampleTable.Clear();
        this.ProblemsMore = string.Empty;
        this.SkippedMore = string.Empty;
        this.readyCount = 0;
        this.skippedCount = 0;
        this.failedCount = 0;
        // A guard verdict other than Executed gives a message and no counts: the not-permitted
        // text for a denial, the general refusal for anything else.
        if (checked_.Verdict != GuardVerdict.Executed)
        {
            this.checkMessage = checked_.Verdict == GuardVerdict.PermissionDenied
                ? this.Localiser.Text(SetupImportStringKeys.FailNotPermitted)
                : this.Localiser.Text(SetupImportStringKeys.CheckRefused);
        }
        else
        {
            var outcome = checked_.Result;
            switch (outcome.Verdict)
            {
                // Only Done fills counts and lists. A refused header, an empty file and any other
                // verdict each set a message, which keeps CheckPassed false.
                case InterchangeVerdict.Done:
                    this.readyCount = outcome.Created;
                    this.skippedCount = outcome.Skipped;
                    this.failedCount = outcome.Failed;
                    this.FillCheckLists(outcome.Rows);
                    break;
                case InterchangeVerdict.RefusedHeader:
                    this.checkMessage = this.Localiser.Text(SetupImportStringKeys.CheckHeaderRefused);
                    break;
                case InterchangeVerdict.RefusedEmpty:
                    this.checkMessage = this.Localiser.Text(SetupImportStringKeys.CheckEmpty);
                    break;
                default:
                    this.checkMessage = this.Localiser.Text(SetupImportStringKeys.CheckRefused);
                    break;
            }
        }

        // Finished is set only after the counts or the message are in place, so the notifications
        // that follow see a complete result.
        this.checkState = ImportFlowViewModel.CheckState.Finished;
        this.NotifyCheck();
        this.NotifyWizard();
    }

    /// <summary>
    /// Re-parses the remapped text, so sample values are the mapped ones in mapped order, not the
    /// raw file's. Totals are counted in full even where the lists stop at ListCap.
    /// </summary>
    private void FillCheckLists(IReadOnlyList<RowResult> rows)
    {
        var lines = Csv.Read(this.remapped);
        var columns = this.MappingRows.Where(row => row.HasColumn).ToList();
        var problems = 0;
        var skipped = 0;
        var sampleRows = 0;
        foreach (var row in rows)
        {
            var number = this.services.Formatter.Count(row.LineNumber);
            switch (row.Verdict)
            {
                case RowVerdict.Error:
                    problems++;
                    if (this.ProblemRows.Count < ImportFlowViewModel.ListCap)
                    {
                        this.ProblemRows.Add(this.ProblemOf(row, number));
                    }

                    break;
                case RowVerdict.Duplicate:
                    skipped++;
                    if (this.SkippedRows.Count < ImportFlowViewModel.ListCap)
                    {
                        this.SkippedRows.Add(new ImportSkippedRow(number, row.Subject, this.Words.SkippedNotChanged));
                    }

                    break;
                case RowVerdict.Valid:
                    if (sampleRows < ImportFlowViewModel.SampleRows - 1 && row.LineNumber - 1 < lines.Count)
                    {
                        if (sampleRows == 0)
                        {
                            this.SampleTable.Add(
                                new ImportPreviewRow(
                                    [.. columns.Take(ImportFlowViewModel.SampleColumns).Select(map => map.Label)],
                                    true));
                        }

                        var data = lines[row.LineNumber - 1];
                        this.SampleTable.Add(
                            new ImportPreviewRow(
                                [.. columns.Take(ImportFlowViewModel.SampleColumns)
                                    .Select((map, column) => column < data.Count ? data[column].Trim() : string.Empty)],
                                false));
                        sampleRows++;
                    }

                    break;
            }
        }

        // 250 skipped rows show 100 and a plural "more" text for 150; counts at or below the cap
        // leave the text empty.
        this.ProblemsMore = problems > ImportFlowViewModel.ListCap
            ? this.Localiser.Plural(SetupImportStringKeys.CheckMore, problems - ImportFlowViewModel.ListCap)
            : string.Empty;
        this.SkippedMore = skipped > ImportFlowViewModel.ListCap
            ? this.Localiser.Plural(SetupImportStringKeys.CheckMore, skipped - ImportFlowViewModel.ListCap)
            : string.Empty;
    }

    /// <summary>
    /// Three known problem codes get their own reason and fix texts; every other code falls to the
    /// general refused pair. The row's subject is carried through either way.
    /// </summary>
    private ImportProblemRow ProblemOf(RowResult row, string number) => row.Problem switch
    {
        "import.error.no-name" => new ImportProblemRow(number, this.Localiser.Text(InterchangeStringKeys.RowNoName), this.Localiser.Text(SetupImportStringKeys.FixNoName), row.Subject),
        "import.error.unknown-unit" => new ImportProblemRow(number, this.Localiser.Text(InterchangeStringKeys.RowUnknownUnit), this.Localiser.Text(SetupImportStringKeys.FixUnit), row.Subject),
        "import.error.price" => new ImportProblemRow(number, this.Localiser.Text(InterchangeStringKeys.RowPrice), this.Localiser.Text(SetupImportStringKeys.FixPrice), row.Subject),
        _ => new ImportProblemRow(number, this.Localiser.Text(InterchangeStringKeys.RowRefused), this.Localiser.Text(SetupImportStringKeys.FixRefused), row.Subject),
    };

    /// <summary>
    /// Sends the remapped text kept from the passed check, so it imports exactly what was checked.
    /// isRunning is cleared in a finally, so an exception still restores the steps.
    /// </summary>
    private async Task RunImportAsync()
    {
        if (this.dataClass is not { } chosen || this.services.Actor() is not { } who)
        {
            return;
        }

        this.isRunning = true;
        this.NotifyWizard();
        GuardedOutcome<InterchangeOutcome> imported;
        try
        {
            imported = await this.services.Import[chosen]
                .InvokeAsync(who, new ImportRequest(this.remapped, false), CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            this.isRunning = false;
        }

        this.ShowOutcome(chosen, imported);
        // Raised after every call that returns, whatever its verdict; an exception from the import
        // skips both the outcome and the event.
        this.Imported?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clearing remapped also marks any check still in flight as stale, so its result is dropped
    /// when it returns.
    /// </summary>
    private void ResetCheck()
    {
        this.checkState = ImportFlowViewModel.CheckState.NotRun;
        this.checkMessage = string.Empty;
        this.readyCount = 0;
        this.skippedCount = 0;
        this.failedCount = 0;
        this.remapped = string.Empty;
        this.ProblemRows.Clear();
        this.SkippedRows.Clear();
        this.SampleTable.Clear();
        this.ProblemsMore = string.Empty;
        this.SkippedMore = string.Empty;
        this.NotifyCheck();
    }

    /// <summary>
    /// Leaves the file, mapping and wizard position alone; callers that want those cleared follow
    /// this with CancelWizard.
    /// </summary>
    private void ResetRun()
    {
        this.ResetCheck();
        this.hasOutcome = false;
        this.isRunning = false;
        this.OutcomeProblems.Clear();
        this.outcomeTiles = System.Array.Empty<ResultTile>();
        this.NotifyOutcome();
    }

    /// <summary>
    /// The single writer of the template notice, so its text, visibility and tone are always raised
    /// together.
    /// </summary>
    private void SetTemplateStatus(string text, InlineNoticeTone tone)
    {
        this.templateStatus = text;
        this.templateTone = tone;
        this.Notify(nameof(this.TemplateStatus));
        this.Notify(nameof(this.HasTemplateStatus));
        this.Notify(nameof(this.TemplateTone));
    }

    /// <summary>
    /// Raises every property derived from the check fields, so ResetCheck and RunCheckAsync never
    /// leave a stale count or reason on screen.
    /// </summary>
    private void NotifyCheck()
    {
        this.Notify(nameof(this.IsChecking));
        this.Notify(nameof(this.HasCheckResult));
        this.Notify(nameof(this.HasCheckMessage));
        this.Notify(nameof(this.CheckMessage));
        this.Notify(nameof(this.CheckPassed));
        this.Notify(nameof(this.HasProblems));
        this.Notify(nameof(this.AllSkipped));
        this.Notify(nameof(this.ReadyText));
        this.Notify(nameof(this.FixText));
        this.Notify(nameof(this.SkipText));
        this.Notify(nameof(this.FixTone));
        this.Notify(nameof(this.ProblemsMore));
        this.Notify(nameof(this.HasProblemsMore));
        this.Notify(nameof(this.HasSkipped));
        this.Notify(nameof(this.SkippedMore));
        this.Notify(nameof(this.HasSkippedMore));
        this.Notify(nameof(this.PreviewHeadline));
        this.Notify(nameof(this.SampleCaption));
    }

    /// <summary>
    /// The done screen for a finished run: a full import reads as success with its counts, one
    /// that left rows out as partial with those rows listed, and a refused run as danger.
    /// </summary>
    private void ShowOutcome(DataClass chosen, GuardedOutcome<InterchangeOutcome> imported)
    {
        this.OutcomeProblems.Clear();
        this.hasOutcome = true;
        if (imported.Verdict != GuardVerdict.Executed || imported.Result.Verdict != InterchangeVerdict.Done)
        {
            this.outcomeTone = ResultTone.Danger;
            this.outcomeHeadline = this.Localiser.Text(SetupImportStringKeys.DonePartialHeadline);
            this.outcomeMessage = imported.Verdict == GuardVerdict.PermissionDenied
                ? this.Localiser.Text(SetupImportStringKeys.FailNotPermitted)
                : this.Localiser.Text(SetupImportStringKeys.CheckRefused);
            this.outcomeTiles = System.Array.Empty<ResultTile>();
            this.NotifyWizard();
            this.NotifyOutcome();
            return;
        }

        var outcome = imported.Result;
        var formatter = this.services.Formatter;
        var partial = outcome.Failed > 0;
        this.outcomeTone = partial ? ResultTone.Warning : ResultTone.Success;
        this.outcomeHeadline = partial
            ? this.Localiser.Text(SetupImportStringKeys.DonePartialHeadline)
            : this.Localiser.Plural(chosen switch
            {
                DataClass.Products => SetupImportStringKeys.DoneHeadlineProducts,
                DataClass.Customers => SetupImportStringKeys.DoneHeadlineCustomers,
                _ => SetupImportStringKeys.DoneHeadlineSuppliers,
            }, outcome.Created, ImportFlowViewModel.Args(("count", formatter.Count(outcome.Created))));
        this.outcomeMessage = this.Localiser.Text(
            partial ? SetupImportStringKeys.DonePartialMessage
                : outcome.Created > 0 ? SetupImportStringKeys.DoneMessage : SetupImportStringKeys.DoneMessageNone,
            ImportFlowViewModel.Args(("list", ImportFlowViewModel.ListNameOf(this.Localiser, chosen))));
        this.outcomeTiles =
        [
            new ResultTile(this.Localiser.Text(SetupImportStringKeys.DoneAdded), formatter.Count(outcome.Created), null, StatTone.Positive),
            new ResultTile(this.Localiser.Text(SetupImportStringKeys.DoneAlreadyHere), formatter.Count(outcome.Skipped)),
            new ResultTile(this.Localiser.Text(SetupImportStringKeys.DoneNotAdded), formatter.Count(outcome.Failed), null,
                partial ? StatTone.Warning : StatTone.Neutral),
        ];
        // Lists up to ListCap of the run's error rows; unlike the check, no "more" count follows
        // the cap here.
        foreach (var row in outcome.Rows.Where(row => row.Verdict == RowVerdict.Error).Take(ImportFlowViewModel.ListCap))
        {
            this.OutcomeProblems.Add(this.ProblemOf(row, formatter.Count(row.LineNumber)));
        }

        this.NotifyWizard();
        this.NotifyOutcome();
    }

    /// <summary>
    /// Raises every property on the done screen after ShowOutcome or ResetRun changes them.
    /// </summary>
    private void NotifyOutcome()
    {
        this.Notify(nameof(this.HasOutcome));
        this.Notify(nameof(this.OutcomeTone));
        this.Notify(nameof(this.OutcomeHeadline));
        this.Notify(nameof(this.OutcomeMessage));
        this.Notify(nameof(this.OutcomeTiles));
        this.Notify(nameof(this.HasOutcomeProblems));
        this.Notify(nameof(this.OutcomeProblemsHeading));
    }

    /// <summary>
    /// Raises every property that depends on the wizard, file and mapping state, then asks the
    /// wizard to re-evaluate each step's gate.
    /// </summary>
    private void NotifyWizard()
    {
        this.Notify(nameof(this.IsWizardActive));
        this.Notify(nameof(this.IsLanding));
        this.Notify(nameof(this.WizardTitle));
        this.Notify(nameof(this.ShowWizardBar));
        this.Notify(nameof(this.ShowChoose));
        this.Notify(nameof(this.ShowMatch));
        this.Notify(nameof(this.ShowCheck));
        this.Notify(nameof(this.ShowImport));
        this.Notify(nameof(this.IsRunning));
        this.Notify(nameof(this.RunningLabel));
        this.Notify(nameof(this.FileName));
        this.Notify(nameof(this.IsFileReady));
        this.Notify(nameof(this.IsFileRefused));
        this.Notify(nameof(this.FileRefusal));
        this.Notify(nameof(this.FileAside));
        this.Notify(nameof(this.FileSummary));
        this.Notify(nameof(this.FileFirstText));
        this.Notify(nameof(this.MatchKeyNote));
        this.Notify(nameof(this.MappingComplete));
        this.Notify(nameof(this.NextDisabledReason));
        this.Wizard.Invalidate();
    }

    /// <summary>
    /// Products and Customers map explicitly; every other value falls to the suppliers key.
    /// ListNameOf follows the same rule with the list-name keys.
    /// </summary>
    internal static string NameOf(ILocaliser localiser, DataClass dataClass) => localiser.Text(dataClass switch
    {
        DataClass.Products => InterchangeStringKeys.ClassProducts,
        DataClass.Customers => InterchangeStringKeys.ClassCustomers,
        _ => InterchangeStringKeys.ClassSuppliers,
    });

    internal static string ListNameOf(ILocaliser localiser, DataClass dataClass) => localiser.Text(dataClass switch
    {
        DataClass.Products => SetupImportStringKeys.ListProducts,
        DataClass.Customers => SetupImportStringKeys.ListCustomers,
        _ => SetupImportStringKeys.ListSuppliers,
    });

    /// <summary>One history line's counts, reading the failed count only where the run had one.</summary>
    internal static string CountsOf(ILocaliser localiser, TalroVia.Core.Formatting.IValueFormatter formatter, InterchangeHistoryEntry entry) => localiser.Text(
        entry.Failed > 0 ? SetupImportStringKeys.HistoryCountsFailed : SetupImportStringKeys.HistoryCounts,
        ImportFlowViewModel.Args(("created", formatter.Count(entry.Created)), ("skipped", formatter.Count(entry.Skipped)), ("failed", formatter.Count(entry.Failed))));

    /// <summary>Who ran it — or said so, where the operator was not remembered.</summary>
    internal static string WhoOf(ILocaliser localiser, string name) => name.Length > 0 ? name : localiser.Text(SetupImportStringKeys.HistoryUnknownUser);

    /// <summary>
    /// Keys compare ordinally; a name given twice keeps its last value.
    /// </summary>
    internal static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in pairs)
        {
            map[name] = value;
        }

        return map;
    }

    /// <summary>
    /// Same three-way mapping as NameOf, with suppliers as the fallback for any other value.
    /// </summary>
    private static ResourceKey PreviewKey(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => SetupImportStringKeys.PreviewHeadlineProducts,
        DataClass.Customers => SetupImportStringKeys.PreviewHeadlineCustomers,
        _ => SetupImportStringKeys.PreviewHeadlineSuppliers,
    };

    private static ResourceKey DoneKey(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => SetupImportStringKeys.DoneHeadlineProducts,
        DataClass.Customers => SetupImportStringKeys.DoneHeadlineCustomers,
        _ => SetupImportStringKeys.DoneHeadlineSuppliers,
    };

    /// <summary>The field's own words, as the mapping step shows them.</summary>
    private string FieldLabel(string field) => field switch
    {
        "name" => this.Localiser.Text(SetupImportStringKeys.FieldName),
        "name_urdu" => this.Localiser.Text(SetupImportStringKeys.FieldNameUrdu),
        "unit" => this.Localiser.Text(SetupImportStringKeys.FieldUnit),
        "price" => this.Localiser.Text(SetupImportStringKeys.FieldPrice),
        "cost" => this.Localiser.Text(SetupImportStringKeys.FieldCost),
        "sku" => this.Localiser.Text(SetupImportStringKeys.FieldSku),
        "barcode" => this.Localiser.Text(SetupImportStringKeys.FieldBarcode),
        "phone" => this.Localiser.Text(SetupImportStringKeys.FieldPhone),
        "email" => this.Localiser.Text(SetupImportStringKeys.FieldEmail),
        "address" => this.Localiser.Text(SetupImportStringKeys.FieldAddress),
        "city" => this.Localiser.Text(SetupImportStringKeys.FieldCity),
        "code" => this.Localiser.Text(SetupImportStringKeys.FieldCode),
        "company" => this.Localiser.Text(SetupImportStringKeys.FieldCompany),
        "contact" => this.Localiser.Text(SetupImportStringKeys.FieldContact),
        "ntn" => this.Localiser.Text(SetupImportStringKeys.FieldNtn),
        _ => this.Localiser.Text(SetupImportStringKeys.FieldStrn),
    };

    /// <summary>
    /// NotRun leads to Running when a check starts; Running leads to Finished, or back to NotRun
    /// through ResetCheck.
    /// </summary>
    private enum CheckState
    {
        NotRun,
        Running,
        Finished,
    }
}
