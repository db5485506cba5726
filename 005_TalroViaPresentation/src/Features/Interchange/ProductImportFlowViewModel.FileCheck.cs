using System.Collections.ObjectModel;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
///     Bringing a whole catalogue in from another system: finding the columns, checking what would happen, and bringing it in.
/// </summary>
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    // ---------------------------------------------------------------- writing the catalogue
    private async Task RunCheckAsync()
    {
        UserActor? who = services.Actor();
        if (who is null || sheet is null)
        {
            return;
        }

        // Each run takes a new number; ResetCheck raises the same counter, so a check that
        // finishes after a reset or a newer run sees a different number and its results are
        // dropped.
        int generation = ++checkGeneration;
        checkState = CheckState.Running;
        checkMessage = string.Empty;
        phase = ProductImportPhase.Planning;
        Progress.Report(0, 0);
        NotifyCheck();
        NotifyWizard();

        // The choice, the rows and the picture assessment are taken now, on the page's thread, so
        // edits made while the check runs off-thread do not change what this run reads.
        bool create = createNewTaxonomy;
        RequestInput input = CaptureRequest();
        Func<ImportSelection, bool, ImportPictureAssessment>? assess = PictureAssessment();
        Func<long?>? roomOf = services.PictureRoomBytes;
        // These start empty and are filled only from what the check returns; they are written to
        // the fields only if this run is still the latest.
        long? freeBytes = null;
        TimeSpan? pictureTimeFound = null;
        bool othersFound = false;
        bool clientFound = false;
        ImportPictureTimer? pictureTimer = services.PictureTimer;
        Func<bool>? othersOf = services.PictureOtherComputers;
        Func<CancellationToken, Task<bool>>? attachOf = services.PicturesAttachHere;
        IProgress<ProductImportProgress> progress = new Progress<ProductImportProgress>(OnProgress);

        CheckData? data = null;
        string message = string.Empty;
        CatalogueRoutingSummary? routingFound = null;
        try
        {
            // ConfigureAwait(true) brings the rest back to the page's thread, which the fields and
            // the bound collections below need.
            GuardedOutcome<ProductImportOutcome> outcome = await Task.Run(() => services.Import(who, BuildRequest(input, ProductImportMode.AllOrNothing, create, preview: true, progress), CancellationToken.None)).ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                message = VerdictMessage(outcome.Verdict);
            }
            else if (outcome.Result is { Verdict: ProductImportVerdict.PreviewReady, Plan: { Refusal: ImportRefusal.None } planned })
            {
                routingFound = outcome.Result.Routing;
                (CheckData Data, long? Free, TimeSpan? Timed, bool Others, bool Client) result =
                    await Task.Run(() => new amc { oin = new CheckInputs(assess, attachOf, roomOf, pictureTimer, othersOf), planned = planned }.CheckAsync()).ConfigureAwait(true);
                data = result.Data;
                freeBytes = result.Free;
                pictureTimeFound = result.Timed;
                othersFound = result.Others;
                clientFound = result.Client;
            }
            else
            {
                message = RefusalMessage(outcome.Result?.Plan);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            message = Text(SetupImportStringKeys.CheckRefused);
        }

        if (generation != checkGeneration)
        {
            return; // something changed while it ran; what it found is set aside
        }

        checkMessage = message;
        checkData = data;
        routing = routingFound;
        pictureFreeBytes = freeBytes;
        pictureTime = pictureTimeFound;
        pictureOthers = othersFound;
        pictureClient = clientFound;
        checkState = CheckState.Finished;
        // The proposed taxonomy is replaced only when the plan creates what is new; otherwise the
        // one already held is kept as it was.
        if (data is { Plan.CreateNewTaxonomy: true })
        {
            proposedTaxonomy = data.Plan.NewTaxonomy;
        }

        // The lines are rendered before the modes are built and before the bindings are told, so
        // both read the new results.
        RenderCheck();
        BuildModes();
        NotifyCheck();
        NotifyWizard();
    }

    // The rows, the names bound to them, and the rows held back, exactly as the mapping step has them now.
    private RequestInput CaptureRequest() => new(EffectiveRows(), BuildNameMap(), ExcludedLines);

    /// <summary>
    /// The rows are passed through the name map here, with the edition in view, so every request
    /// sees the names bound at the time of capture.
    /// </summary>
    private ProductImportRequest BuildRequest(RequestInput input, ProductImportMode mode, bool create, bool preview, IProgress<ProductImportProgress> progress)
        => new(ImportNameMap.Apply(input.Rows, input.Names, services.EditionView), mode, create, preview, progress, input.Excluded)
        {
            PictureFolder = pictureFolder,
            Catalogue = catalogue,
            FileName = fileName.Length == 0 ? null : fileName,
        };

    /// <summary>
    /// A missing plan, or a refusal not listed, falls back to the general refusal text.
    /// </summary>
    private string RefusalMessage(ImportPlan? refused) => refused?.Refusal switch
    {
        ImportRefusal.NothingChosen => Text(ProductsImportV2StringKeys.RefusedNothingChosen),
        ImportRefusal.MissingRequiredColumn => Localiser.Text(ProductsImportV2StringKeys.RefusedColumns, Args(("columns", string.Join(", ", refused!.RefusalColumns)))),
        ImportRefusal.CannotCreateProducts => Text(ProductsImportV2StringKeys.RefusedCreate),
        ImportRefusal.NoRows => Text(ProductsImportV2StringKeys.RefusedNoRows),
        _ => Text(SetupImportStringKeys.CheckRefused),
    };

    // Takes the import's own counts.
    private void OnProgress(ProductImportProgress step)
    {
        // Reports that arrive after both the check and the import have stopped are ignored, so a
        // late count cannot move the bar again.
        if (!isRunning && checkState != CheckState.Running)
        {
            return;
        }

        phase = step.Phase;
        Progress.Report(step.Done, step.Total);
        Notify(nameof(RunningLabel));
    }

    // ---------------------------------------------------------------- what the check found
    // A fresh start: nothing found, no choice remembered.
    private void ResetCheck()
    {
        // Raising the counter makes any check still running drop its results when it ends.
        checkGeneration++;
        checkState = CheckState.NotRun;
        checkMessage = string.Empty;
        checkData = null;
        pictureFreeBytes = null;
        pictureTime = null;
        pictureOthers = false;
        pictureClient = false;
        proposedTaxonomy = null;
        // A fresh start always turns creating new categories, brands and attributes back on;
        // ClearCheck restores the earlier choice afterwards.
        createNewTaxonomy = true;
        showWarnings = false;
        selectedChoice = null;
        TaxonomyLines.Clear();
        UnitLines.Clear();
        WarningLines.Clear();
        ModeChoices.Clear();
        ConfirmLines.Clear();
        Problems.Clear();
        PictureProblems.Clear();
        Progress.Report(0, 0);
        NotifyCheck();
    }

    // As a fresh start, but the choice to create what is new is kept.
    private void ClearCheck()
    {
        // The choice is saved before ResetCheck turns it back on, then put back and announced
        // again.
        bool choice = createNewTaxonomy;
        ResetCheck();
        createNewTaxonomy = choice;
        NotifyCheck();
    }

    private void RenderCheck()
    {
        // The problem lists are emptied only when there is no result; otherwise Problems is
        // replaced as a whole further down.
        TaxonomyLines.Clear();
        UnitLines.Clear();
        WarningLines.Clear();
        CheckData? data = checkData;
        if (data is null)
        {
            Problems.Clear();
            PictureProblems.Clear();
            return;
        }

        RenderPictureCheck();

        NewTaxonomy? proposed = proposedTaxonomy;
        // An empty proposal adds no headings at all.
        if (proposed is not null && !proposed.IsEmpty)
        {
            FillTaxonomy(proposed);
        }

        foreach (ImportUnknownUnit unknown in data.Plan.UnknownUnits)
        {
            UnitLines.Add(new UnknownUnitLine(unknown.Typed, Counted(ProductsImportV2StringKeys.RowsUsing, unknown.RowCount)));
        }

        Problems.Replace([.. data.Problems.Select(ProblemOf)], false);

        foreach (WarningCount grouped in data.Warnings)
        {
            WarningLines.Add(new WarningLine(Text(ProductsImportProblemStringKeys.MessageOf(grouped.Key)), Counted(ProductsImportV2StringKeys.RowsUsing, grouped.Rows)));
        }
    }

    private void FillTaxonomy(NewTaxonomy taxonomy)
    {
        if (taxonomy.NewCategories.Count > 0)
        {
            TaxonomyLines.Add(Heading(ProductsImportV2StringKeys.CreatedCategories));
            // A category whose parent is not created by the import starts a group of its own.
            HashSet<string> created = taxonomy.NewCategories.Select(each => each.Name).ToHashSet();
            // A category counts as a root when it has no parent or its parent is not new, so a new
            // category under an existing one still shows, named by its full path. Only one level
            // of children is listed under each root.
            foreach (NewCategory root in taxonomy.NewCategories.Where(each => each.ParentPath is null || !created.Contains(each.ParentPath)))
            {
                TaxonomyLines.Add(Item(root.ParentPath is null ? root.Name : root.Path, root.RowCount, false));
                foreach (NewCategory child in taxonomy.NewCategories.Where(each => each.ParentPath == root.Path))
                {
                    TaxonomyLines.Add(Item(child.Name, child.RowCount, true));
                }
            }
        }

        if (taxonomy.NewBrands.Count > 0)
        {
            TaxonomyLines.Add(Heading(ProductsImportV2StringKeys.CreatedBrands));
            foreach (NewBrand brand in taxonomy.NewBrands)
            {
                TaxonomyLines.Add(Item(brand.Name, brand.RowCount, false));
            }
        }

        if (taxonomy.NewAttributes.Count > 0 || taxonomy.NewAttributeValues.Count > 0)
        {
            TaxonomyLines.Add(Heading(ProductsImportV2StringKeys.CreatedAttributes));
            // Attribute names come from both new attributes and attributes that only gain new
            // values, matched without regard to case, so each shows once; one that is not new is
            // shown bare, with no row count.
            foreach (string attribute in taxonomy.NewAttributes.Select(each => each.Name).Concat(taxonomy.NewAttributeValues.Select(each => each.Attribute)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                NewAttribute? made = taxonomy.NewAttributes.FirstOrDefault(each => each.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase));
                TaxonomyLines.Add(made is null
                    ? new TaxonomyLine(attribute, string.Empty, false, false)
                    : Item(Localiser.Text(ProductsImportV2StringKeys.CreatedNewAttribute, Args(("attribute", attribute))), made.RowCount, false));
                foreach (NewAttributeValue value in taxonomy.NewAttributeValues.Where(each => each.Attribute.Equals(attribute, StringComparison.OrdinalIgnoreCase)))
                {
                    TaxonomyLines.Add(Item(value.Value, value.RowCount, true));
                }
            }
        }
    }

    private TaxonomyLine Heading(ResourceKey key) => new(Text(key), string.Empty, false, true);

    private TaxonomyLine Item(string text, int rows, bool indented) => new(text, Counted(ProductsImportV2StringKeys.RowsUsing, rows), indented, false);

    private ProblemLine ProblemOf(ProblemEntry entry)
    {
        CellIssue issue = entry.Issue;
        string reason = Text(ProductsImportProblemStringKeys.MessageOf(issue.ProblemKey));
        // Any detail is added after the message, joined with semicolons.
        if (issue.Detail.Count > 0)
        {
            reason = $"{reason} {string.Join("; ", issue.Detail)}";
        }

        return new ProblemLine(
            LineText(entry.Line),
            ColumnLabel(issue.Column),
            issue.Typed.Length > 0 ? issue.Typed : Text(ProductsImportV2StringKeys.TypedEmpty),
            reason,
            Text(ProductsImportProblemStringKeys.FixOf(issue.ProblemKey)),
            BecomesOf(issue));
    }

    private string BecomesOf(CellIssue issue)
    {
        if (!issue.Fixable)
        {
            return Text(ProductsImportV2StringKeys.BecomesLeftOut);
        }

        // The empty string and the two bracketed markers are the import's own signs for a cleared
        // cell, a skipped pack and a plain product; any other text is the value the cell takes.
        return issue.SubstituteText switch
        {
            "" => Text(ProductsImportV2StringKeys.BecomesEmpty),
            "(pack skipped)" => Text(ProductsImportV2StringKeys.BecomesPackSkipped),
            "(plain product)" => Text(ProductsImportV2StringKeys.BecomesPlain),
            // The import's own concrete value.
            { } concrete => concrete,
        };
    }

    /// <summary>
    /// Every property that depends on the check is raised here, so a new property that reads check
    /// results must be added to this list.
    /// </summary>
    private void NotifyCheck()
    {
        Notify(nameof(IsChecking));
        Notify(nameof(HasCheckResult));
        Notify(nameof(HasCheckMessage));
        Notify(nameof(CheckMessage));
        Notify(nameof(CheckPassed));
        Notify(nameof(ReadyText));
        Notify(nameof(FixedText));
        Notify(nameof(InvalidText));
        Notify(nameof(DuplicateText));
        Notify(nameof(ReadySplit));
        Notify(nameof(FixedSplit));
        Notify(nameof(InvalidSplit));
        Notify(nameof(DuplicateSplit));
        Notify(nameof(NotChosenNote));
        Notify(nameof(HasNotChosenNote));
        NotifyCatalogue();
        Notify(nameof(DuplicateBreakdown));
        Notify(nameof(HasDuplicateBreakdown));
        Notify(nameof(FixedTone));
        Notify(nameof(InvalidTone));
        Notify(nameof(PackRowsNote));
        Notify(nameof(HasPackRowsNote));
        Notify(nameof(HasNothingImportable));
        Notify(nameof(AllSkipped));
        Notify(nameof(HasNewTaxonomy));
        Notify(nameof(CreateNewTaxonomy));
        Notify(nameof(CanFlipCreate));
        Notify(nameof(ShowsCreatedOffNote));
        Notify(nameof(HasUnknownUnits));
        Notify(nameof(ProblemsHeading));
        Notify(nameof(HasProblems));
        Notify(nameof(ProblemsMore));
        Notify(nameof(HasProblemsMore));
        Notify(nameof(HasWarnings));
        Notify(nameof(ShowWarnings));
        Notify(nameof(WarningsToggleText));
        Notify(nameof(CanDownloadProblemRows));
        Notify(nameof(NextDisabledReason));
        NotifyPictureCheck();
    }

    // ---------------------------------------------------------------- the file and its sheets

    /// <summary>The name of the file being imported.</summary>
    public string FileName => fileName;

    /// <summary>Whether the file is being read at the moment.</summary>
    public bool IsReading => isReading;

    /// <summary>Whether a file was read, not refused, and has rows under its header.</summary>
    public bool IsFileReady
    {
        get
        {
            // The sheet's first row is its header, so more than one row is needed before there is
            // anything to import.
            if (fileName.Length > 0 && fileRefusal.Length == 0 && sheet is { Rows.Count: > 1 })
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>Whether the file could not be read at all.</summary>
    public bool IsFileRefused => fileRefusal.Length > 0;

    /// <summary>Why the file could not be read; empty when it was.</summary>
    public string FileRefusal => fileRefusal;

    /// <summary>The file's name, with the summary of its rows once it is ready.</summary>
    public string FileAside
    {
        get
        {
            if (fileName.Length == 0)
            {
                return string.Empty;
            }

            return IsFileReady ? Localiser.Text(SetupImportStringKeys.FileAside, Args(("name", fileName), ("summary", FileSummary))) : fileName;
        }
    }

    /// <summary>How many rows the file holds, and how many sheets when more than one is joined.</summary>
    public string FileSummary
    {
        get
        {
            // The header row is not counted; the floor at zero covers a missing or empty sheet.
            string rows = Counted(SetupImportStringKeys.FileSummary, Math.Max((sheet?.Rows.Count ?? 0) - 1, 0));
            return sheetCount > 1 ? Localiser.Text(ProductsImportV2StringKeys.ChooseSummarySheets, Args(("rows", rows), ("sheets", Counted(ProductsImportV2StringKeys.ChooseSheetsCount, sheetCount)))) : rows;
        }
    }

    /// <summary>The caption under the sample of the file's first rows.</summary>
    public string FileFirstText => Localiser.Text(SetupImportStringKeys.FileFirst, Args(("shown", services.Formatter.Count(Math.Max(FileRows.Count - 1, 0)))));

    /// <summary>The first rows of the file as it was read.</summary>
    public ObservableCollection<ImportPreviewRow> FileRows { get; }

    /// <summary>Whether the file has more than one sheet to choose from.</summary>
    public bool HasSheetChoice => SheetChoices.Count > 1;

    /// <summary>The sheets of the file that can be joined, each with its tick.</summary>
    public ObservableCollection<SheetChoice> SheetChoices { get; }

    /// <summary>Whether there are sheets to choose from and none of them is ticked.</summary>
    public bool NoSheetTicked => HasSheetChoice && !SheetChoices.Any(each => each.IsTicked);

    /// <summary>Whether there is a note about the sheets to show while the file itself was not refused.</summary>
    public bool HasSheetProblem => sheetProblem.Length > 0 && fileRefusal.Length == 0;

    /// <summary>The note about the sheets; empty when there is none.</summary>
    public string SheetProblem => sheetProblem;

    /// <summary>
    ///     Reads the chosen file in full, off the page's thread, and takes over what it holds.
    /// </summary>
    public async Task ChooseFileAsync(string name, Func<Task<byte[]>> readBytes, string? folder = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(readBytes);
        // The earlier run and file are cleared before the new name is set, so nothing from the old
        // file carries into the new reading.
        ResetRun();
        ClearFile();
        fileName = name;
        pictureFolder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        IsWizardActive = true;
        Wizard.Restart();
        isReading = true;
        // The counter is raised before the first await and lowered in finally, so it falls back
        // even when reading fails.
        calls++;
        NotifyWizard();
        try
        {
            byte[] bytes = await readBytes();
            // Parsing runs on the thread pool; the await comes back to the page's thread before
            // Adopt changes the bound collections.
            TabularFileResult read = await Task.Run(() => TabularFile.Read(name, bytes));
            Adopt(read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            fileRefusal = Text(SetupImportStringKeys.RefuseUnreadable);
        }
        finally
        {
            calls--;
            isReading = false;
        }

        NotifyWizard();
    }

    /// <summary>
    ///     Takes over a reading: refused as it was read, the usable sheets to choose from where there is more than one,
    ///     or the one sheet there is.
    /// </summary>
    private void Adopt(TabularFileResult result)
    {
        if (result.Refusal != TabularRefusal.None)
        {
            fileRefusal = RefusalText(result);
            return;
        }

        ReadCatalogue(result);
        // Hidden sheets and sheets with no rows are never offered.
        List<TabularSheet> visible = result.Sheets.Where(each => !each.Hidden && each.Rows.Count > 0).ToList();
        if (visible.Count == 0)
        {
            // With at most one sheet, the file is reported empty; with more, it is reported as
            // having no sheet to use.
            fileRefusal = result.Sheets.Count <= 1 ? Text(SetupImportStringKeys.RefuseEmpty) : Text(ProductsImportV2StringKeys.ChooseNoSheet);
            return;
        }

        // A sheet is usable when its header maps to a usable set of columns.
        List<TabularSheet> usable = visible.Where(each => ProductImportMapping.Map(each.Rows[0], services.EditionView).IsUsable).ToList();
        if (usable.Count > 1)
        {
            readable = usable;
            firstSheetName = usable[0].Name;
            // Every sheet of a spreadsheet compared with the first: one whose columns are not the catalogue's at all
            // is named "apart", and left out from the start, so the join never reads a note's words as products.
            CombinedSheets all = ImportSheets.Combine(usable);
            HashSet<string> apart = all.Incompatible.ToHashSet();
            for (int index = 0; index < usable.Count; index++)
            {
                bool canTick = !apart.Contains(usable[index].Name);
                SheetChoices.Add(new SheetChoice(index, usable[index].Name, RowsLine(usable[index]), SheetTickName(usable[index].Name), canTick ? string.Empty : SheetApartHint(), canTick, OnSheetTicked));
            }

            // With no sheet set apart, all sheets start ticked, so they are joined at once with no
            // further step.
            if (apart.Count == 0)
            {
                UseJoined(all, usable[0].Name, usable.Count);
                return;
            }

            JoinTickedSheets();
            return;
        }

        // With no usable sheet, the first visible sheet is still taken, so the check can name the
        // columns that are wrong.
        TabularSheet chosen = usable.Count == 1 ? usable[0] : visible[0];
        UseJoined(new CombinedSheets(chosen.Rows, [], []), chosen.Name, 1);
    }

    /// <summary>A tick changed: the ticked sheets are joined again.</summary>
    private void OnSheetTicked(SheetChoice changed)
    {
        JoinTickedSheets();
        NotifyWizard();
        Notify(nameof(NoSheetTicked));
    }

    /// <summary>
    ///     Joins the ticked sheets into the rows the preview, the check and the import read; with none ticked, nothing is left to read.
    /// </summary>
    private void JoinTickedSheets()
    {
        // Index points into readable, which holds the same sheets in the same order as
        // SheetChoices.
        List<TabularSheet> ticked = SheetChoices.Where(each => each.IsTicked).Select(each => readable[each.Index]).ToList();
        if (ticked.Count == 0)
        {
            // Nothing ticked leaves no rows at all, so the match and the check are cleared as well
            // and the page shows nothing to import.
            sheet = null;
            origins = null;
            sheetCount = 0;
            sheetProblem = string.Empty;
            ForgetMatch();
            ResetCheck();
            FileRows.Clear();
            return;
        }

        UseJoined(ImportSheets.Combine(ticked), ticked[0].Name, ticked.Count);
    }

    /// <summary>Pure: the name a sheet's tick is shown with.</summary>
    private string SheetTickName(string name) => Localiser.Text(ProductsImportV2StringKeys.ChooseSheetTickName, Args(("sheet", name)));

    /// <summary>Pure: why a sheet whose columns do not match the first sheet's cannot be ticked.</summary>
    private string SheetApartHint() => Localiser.Text(ProductsImportV2StringKeys.ChooseSheetIncompatible, Args(("sheet", firstSheetName)));

    /// <summary>Writes each sheet's labels again, its tick kept as it was.</summary>
    private void RelabelSheets()
    {
        foreach (SheetChoice each in SheetChoices)
        {
            // The hint is rebuilt from firstSheetName, so a relabel keeps naming the first usable
            // sheet.
            each.Relabel(RowsLine(readable[each.Index]), SheetTickName(each.Title), each.CanTick ? string.Empty : SheetApartHint());
        }
    }
}
