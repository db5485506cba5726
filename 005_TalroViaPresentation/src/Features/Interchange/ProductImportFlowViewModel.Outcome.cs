/*
 * Turns a finished product check into the three import mode choices and the confirm text for the
 * chosen one, runs the import on a background task with live progress and cancellation, and turns
 * what comes back into the finished screen: tone, headline, message, figure tiles, detail lines
 * and failure lines. BuildModes always ends by calling RenderConfirm, and RunImportAsync always
 * ends by calling ShowOutcome, so the confirm panel and the finished screen follow the latest
 * state. Shared fields carry state between these steps: selectedChoice and checkData feed both the
 * mode list and the confirm text, isRunning, isCancelling and cancelRun tie the run to its cancel
 * button, and the last* fields keep what the download actions need after the run. The match-row
 * members at the end page already-read rows onto the screen, thirty at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    /// <summary>
    /// Rebuilds the mode list from the current check data, keeps the earlier choice when that mode
    /// can still write, and otherwise selects AllOrNothing only when it can write.
    /// </summary>
    private void BuildModes()
    {
        // The earlier mode is read before the list and the selection are cleared, so that a
        // rebuild can restore it.
        ProductImportMode? previous = selectedChoice?.Mode;
        ModeChoices.Clear();
        selectedChoice = null;
        CheckData?  data = checkData;
        // With no check data the list stays empty and nothing is selected; RenderConfirm then
        // blanks the confirm panel.
        if (data is null) { RenderConfirm(); return; }

        ImportPlan plan = data.Plan;
        ImportSelection selectionTwo = data.Selections[ProductImportMode.AllOrNothing];
        ImportSelection selectionThree = data.Selections[ProductImportMode.ValidRowsOnly];
        ImportSelection selectionFour = data.Selections[ProductImportMode.FixWithDefaults];
        // A mode whose pictures do not fit is still listed, but it cannot be chosen, and its line
        // gives the number of pictures it would store.
        bool modeTwoFits = PicturesFit(ProductImportMode.AllOrNothing);
        bool modeThreeFits = PicturesFit(ProductImportMode.ValidRowsOnly);
        bool modeFourFits = PicturesFit(ProductImportMode.FixWithDefaults);

        // The Library can carry an import whose mode is otherwise empty, so the two counts join rather than
        // either one standing alone.
        bool library;
        CatalogueRoutingSummary? routedLibrary = routing;
        library = routedLibrary is not null && routedLibrary.ToLibrary > 0;
        // modeOneWrites belongs to AllOrNothing, modeTwoWrites to ValidRowsOnly and
        // modeThreeWrites to FixWithDefaults. For example, a selection that is not refused, with 0
        // products, 5 library rows and pictures that fit, still writes. FixWithDefaults ignores
        // library rows and needs fixable rows and products of its own.
        bool modeOneWrites = !selectionTwo.IsRefused && (selectionTwo.ProductCount > 0 || library) && modeTwoFits;
        bool modeTwoWrites = (selectionThree.ProductCount > 0 || library) && modeThreeFits;
        bool modeThreeWrites = plan.Fixable > 0 && selectionFour.ProductCount > 0 && modeFourFits;
        // The line is chosen in order: the normal line if the mode writes, then the no-room line,
        // then the left-out count. Math.Max keeps that count at 1 or more, so a refused selection
        // with 0 left-out rows still reads as 1.
        ModeChoices.Add(new ModeChoice(ProductImportMode.AllOrNothing,
            Text(ProductsImportV2StringKeys.ModeAllTitle),
            modeOneWrites ? Text(ProductsImportV2StringKeys.ModeAllLine)
            : !modeTwoFits ? NoRoomLine(ProductImportMode.AllOrNothing)
            : Counted(ProductsImportV2StringKeys.ModeAllOff,
                Math.Max(selectionTwo.LeftOutRowCount, 1)),
            modeOneWrites));
        ModeChoices.Add(new ModeChoice(ProductImportMode.ValidRowsOnly,
            Text(ProductsImportV2StringKeys.ModeValidTitle),
            !modeThreeFits ? NoRoomLine(ProductImportMode.ValidRowsOnly)
            : Text(modeTwoWrites ? ProductsImportV2StringKeys.ModeValidLine
                                 : ProductsImportV2StringKeys.ModeValidOff),
            modeTwoWrites));
        ModeChoices.Add(new ModeChoice(ProductImportMode.FixWithDefaults,
            Text(ProductsImportV2StringKeys.ModeFixTitle),
            !modeFourFits ? NoRoomLine(ProductImportMode.FixWithDefaults)
            : Text(modeThreeWrites ? ProductsImportV2StringKeys.ModeFixLine : ProductsImportV2StringKeys.ModeFixOff),
            modeThreeWrites));

        // When there was no earlier mode, no entry matches, so the fallback decides. If
        // AllOrNothing cannot write, nothing is selected even when another mode could write. The
        // field is set directly, so the change is announced by hand below.
        selectedChoice = ModeChoices.FirstOrDefault(each => each.IsAvailable && each.Mode == previous)
            ?? (modeOneWrites ? ModeChoices[0] : null);
        // The confirm panel is redrawn before the selection is announced, so the view reads a
        // heading that matches the new choice.
        RenderConfirm();
        Notify(nameof(SelectedModeChoice));
    }

    /// <summary>The line for a mode whose pictures do not fit, with the number of pictures it would store.</summary>
    private string NoRoomLine(ProductImportMode mode)
    {
        // Pictures that are missing, or that have no entry for this mode, give a count of 0.
        int notStored = checkData?.Pictures is { } pictures && pictures.TryGetValue(mode, out ImportPictureAssessment assessment)
            ? assessment.ToStore
            : 0;
        // The raw count picks the plural form, and the formatted count fills the "count" argument.
        return Localiser.Plural(ProductPicturesImportStringKeys.ModeNoRoom, notStored,
            Args(("count", services.Formatter.Count(notStored))));
    }

    /// <summary>The confirm heading and lines for the chosen mode: what it will import, what goes to the route
    /// library, and what it leaves out, fills in with defaults, converts, creates, skips and stores.</summary>
    private void RenderConfirm()
    {
        // Clearing first means a missing choice or missing data leaves an empty heading and no
        // lines.
        ConfirmLines.Clear();
        ConfirmHeading = string.Empty;

        ModeChoice? choice = selectedChoice;
        CheckData?  data = checkData;
        if (choice is not null && data is not null)
        {
            ImportSelection selection = data.Selections[choice.Mode];

            // When the route library would hold rows and the mode would write nothing at all, the heading
            // speaks of the library alone.
            CatalogueRoutingSummary? routed = routing;
            // Example: 4 library rows and 0 products in the selection give a library-only heading
            // for 4 and no separate library line.
            bool allLibrary = routed is not null && routed.ToLibrary > 0 && selection.ProductCount == 0;

            if (allLibrary)
            {
                ConfirmHeading = Localiser.Plural(CatalogueLibraryStringKeys.ImportConfirmLibrary,
                    routed!.ToLibrary,
                    Args(("count", services.Formatter.Count(routed.ToLibrary))));
            }
            else
            {
                // Otherwise the heading counts the selection's products, and any library rows are
                // added as the first line below it.
                ConfirmHeading = Counted(ProductsImportV2StringKeys.ConfirmHeading, selection.ProductCount);
                if (routed is not null && routed.ToLibrary > 0)
                {
                    ConfirmLines.Add(Localiser.Plural(CatalogueLibraryStringKeys.ImportConfirmAlsoLibrary,
                        routed.ToLibrary,
                        Args(("count", services.Formatter.Count(routed.ToLibrary)))));
                }
            }

            // The lines follow a fixed order: left out, defaulted, unit substitutions, taxonomy
            // creations, duplicates, then pictures. Each line appears only when its figure is
            // above zero.
            if (selection.LeftOutRowCount > 0)
            {
                ConfirmLines.Add(Counted(ProductsImportV2StringKeys.ConfirmLeftOut, selection.LeftOutRowCount));
            }
            // The defaulted line appears only for FixWithDefaults, even if another mode's
            // selection reports defaulted products.
            if (choice.Mode == ProductImportMode.FixWithDefaults && selection.DefaultedProductCount > 0)
            {
                ConfirmLines.Add(Counted(ProductsImportV2StringKeys.ConfirmDefaulted,
                    selection.DefaultedProductCount));
            }
            if (selection.UnitSubstitutionCount > 0)
            {
                ConfirmLines.Add(Counted(ProductsImportV2StringKeys.ConfirmUnits,
                    selection.UnitSubstitutionCount));
            }
            if (!selection.Taxonomy.IsEmpty)
            {
                // The line counts Taxonomy.Total, and it is shown whenever the taxonomy is not
                // empty.
                ConfirmLines.Add(Counted(ProductsImportV2StringKeys.ConfirmCreates, selection.Taxonomy.Total));
            }
            if (selection.DuplicateCount > 0)
            {
                ConfirmLines.Add(Counted(ProductsImportV2StringKeys.ConfirmDuplicates, selection.DuplicateCount));
            }
            if (data.Pictures is not null && data.Pictures.TryGetValue(choice.Mode, out ImportPictureAssessment storing)
                && storing.ToStore > 0)
            {
                ConfirmLines.Add(Localiser.Plural(ProductPicturesImportStringKeys.ConfirmPictures, storing.ToStore,
                    Args(("count", services.Formatter.Count(storing.ToStore)))));
            }
        }

        // These are raised on every call, including the blank case, so the view re-reads all
        // three.
        Notify(nameof(ConfirmHeading));
        Notify(nameof(ConfirmSentence));
        Notify(nameof(HasConfirm));
    }

    // ------------------------------------------------------------------

    /// <summary>Where the run is, said on the running screen, by phase.</summary>
    public string RunningLabel => phase switch
    {
        ProductImportPhase.LoadingShop => Text(ProductsImportV2StringKeys.RunningLoading),
        ProductImportPhase.Planning => Text(ProductsImportV2StringKeys.RunningPlanning),
        ProductImportPhase.CreatingTaxonomy => Text(ProductsImportV2StringKeys.RunningTaxonomy),
        _ => Text(ProductsImportV2StringKeys.RunningWriting)
    };

    /// <summary>
    /// Cancel is offered only while a run is going and before a stop has been asked for, so a
    /// second press is not possible.
    /// </summary>
    public bool CanCancel => isRunning && !isCancelling;
    public string CancelText => isCancelling
        ? Text(ProductsImportV2StringKeys.RunningStopping)
        : Text(ProductsImportV2StringKeys.RunningCancel);

    /// <summary>Asks the running import to stop.</summary>
    public void CancelImport()
    {
        // Repeated calls do nothing. cancelRun exists only while a run holds its cancellation
        // source.
        if (!isRunning || isCancelling)
        {
            return;
        }
        isCancelling = true;
        // cancelRun is the source's Cancel method. Its token was handed to both Task.Run and the
        // import service.
        cancelRun?.Invoke();
        Notify(nameof(CanCancel));
        Notify(nameof(CancelText));
    }

    /// <summary>
    /// One import, reported live.
    /// </summary>
    private async Task RunImportAsync()
    {
        // The re-entry guard works because isRunning is set before the first await.
        if (isRunning || selectedChoice is null || sheet is null)
        {
            return;
        }

        ProductImportMode mode = selectedChoice.Mode;
        UserActor? who = services.Actor();
        // With no actor the run never starts. A default outcome carries no result, so ShowOutcome
        // takes its failure branch.
        if (who is null)
        {
            ShowOutcome(default, false, mode);
            return;
        }
        // When the pictures do not fit, the run returns without showing any outcome.
        if (PictureRoomShort)
        {
            return;
        }

        isRunning = true;
        isCancelling = false;
        // The phase and the progress bar are reset before the run, so the running screen does not
        // show the figures of an earlier run.
        phase = ProductImportPhase.LoadingShop;
        Progress.Report(0, 0);

        PictureRunViewModel? pictures = PictureRun;
        // A picture run is begun only if one exists and is not already active.
        if (pictures is not null && !pictures.IsActive)
        {
            pictures.BeginImport(fileName);
        }
        NotePictureLaunch(null);

        long began = Stopwatch.GetTimestamp();
        var cancellation = new CancellationTokenSource();
        try
        {
            // cancelRun is set inside the outer try, so the source is disposed in its finally
            // after cancelRun has been cleared.
            cancelRun = cancellation.Cancel;
            CancellationToken token = cancellation.Token;
            NotifyWizard();
            // The request and the taxonomy flag are captured on the calling thread before the work
            // moves to the background.
            RequestInput input = CaptureRequest();
            bool create = createNewTaxonomy;
            // Progress<T> posts OnProgress back to the context it was created on, so progress
            // reports reach the view model from there.
            var progress = new Progress<ProductImportProgress>(OnProgress);
            GuardedOutcome<ProductImportOutcome> outcome = default;
            bool stopped = false;
            try
            {
                // ConfigureAwait(true) resumes on the original context, where the outcome fields
                // below are set and announced.
                outcome = await Task.Run(() => services.Import(who, BuildRequest(input, mode, create, preview: false,
                    progress), token)).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // The operator cancelled the run.
                stopped = true;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Unforeseen; shown as a general failure.
                outcome = default;
            }
            finally
            {
                // Runs on every path, success, cancel or failure, so the cancel button and the
                // re-entry guard are released. An OutOfMemoryException still leaves by this path
                // and by the outer finally.
                isRunning = false;
                isCancelling = false;
                cancelRun = null;
            }

            TimeSpan elapsed = Stopwatch.GetElapsedTime(began);
            // The picture launch is told the result only when the guard executed the import;
            // otherwise it gets null.
            NotePictureLaunch(outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null);

            // A started picture run learns how many products the import created.
            ProductImportOutcome? places = outcome.Result;
            // The elapsed time is measured from before the import call, so it includes loading and
            // planning. Only a picture run that has started, and only a created count above 0, is
            // passed on.
            if (pictureLaunch is { Started: true })
            {
                ProductImportResult? made = places?.Result;
                if (made is not null && made.Created > 0)
                {
                    PictureRun?.NoteProducts(made.Created, elapsed);
                }
            }

            // Imported is raised after every run that reached the service, whether it was done,
            // stopped or failed.
            ShowOutcome(outcome, stopped, mode);
            Imported?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Disposal comes after cancelRun is cleared, so CancelImport cannot reach a disposed
            // source.
            cancellation.Dispose();
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Whether the finished screen is on show.</summary>
    public bool HasOutcome => hasOutcome;

    public ResultTone OutcomeTone => outcomeTone;
    public string OutcomeHeadline => outcomeHeadline;
    public string OutcomeMessage => outcomeMessage;
    public IReadOnlyList<ResultTile> OutcomeTiles { get; private set; } = Array.Empty<ResultTile>();

    public ObservableCollection<ResultDetailLine> OutcomeDetails { get; } = [];
    public bool HasOutcomeDetails => OutcomeDetails.Count > 0;

    public ObservableCollection<FailureLine> OutcomeFailures { get; } = [];
    public bool HasOutcomeFailures => OutcomeFailures.Count > 0;
    /// <summary>
    /// The heading is empty when there are no failure lines, so nothing heads an empty list.
    /// </summary>
    public string OutcomeProblemsHeading => OutcomeFailures.Count <= 0
        ? string.Empty : Text(ProductsImportV2StringKeys.DoneFailuresHeading);

    /// <summary>
    /// The primary button reads as check again when the outcome sends the user back to the check
    /// step.
    /// </summary>
    public string OutcomePrimary => Text(outcomeNeedsCheck
        ? ProductsImportV2StringKeys.DoneCheckAgain : SetupImportStringKeys.DonePrimary);
    public string OutcomeSecondary => Text(SetupImportStringKeys.DoneSecondary);

    /// <summary>
    /// Substitutions can be downloaded only while the outcome is shown and the last selection holds
    /// at least one substitution.
    /// </summary>
    public bool CanDownloadSubstitutions => hasOutcome && lastSelection?.Substitutions is { Count: > 0 };
    /// <summary>
    /// Problem rows are offered when there is a plan and the selection has left-out rows or
    /// defaulted products.
    /// </summary>
    public bool CanDownloadOutcomeRows => hasOutcome && lastPlan is not null
        && lastSelection is { } kept
        && (kept.LeftOut.Count > 0 || kept.DefaultedProductCount > 0);
    /// <summary>
    /// Opening incomplete products also needs the OpenProducts hook; without it the action stays
    /// hidden.
    /// </summary>
    public bool CanOpenIncomplete => hasOutcome && outcomeDefaulted > 0 && services.OpenProducts is not null;

    /// <summary>
    /// Follows one of three paths: a picture result goes on to the products; an outcome with no
    /// check needed finishes; otherwise the outcome is cleared, the check is reset, and the wizard
    /// goes back to the check step.
    /// </summary>
    public void AcceptOutcome()
    {
        if (HasPictureResult)
        {
            PictureRun?.SeeProducts();
            return;
        }

        if (!outcomeNeedsCheck)
        {
            FinishOutcome();
            return;
        }
        hasOutcome = false;
        outcomeNeedsCheck = false;
        OutcomeFailures.Clear();
        OutcomeDetails.Clear();
        OutcomeTiles = Array.Empty<ResultTile>();
        // The check is cleared so that it must be run again before the next import.
        ClearCheck();
        NotifyOutcome();
        Wizard.GoTo(CheckStep);
        NotifyWizard();
    }

    /// <summary>Opens the products list on its Incomplete worklist.</summary>
    public bool OpenIncomplete() => services.OpenProducts?.Invoke(
        ProductsIntent.Worklist(ProductListChip.Incomplete)) == true;

    /// <summary>Downloads the unit substitutions of the last selection. The file is built whole before it is
    /// offered for saving.</summary>
    public async Task DownloadSubstitutionsAsync(CancellationToken cancellationToken = default)
    {
        ImportSelection? selection = lastSelection;
        if (selection is null)
        {
            return;
        }

        // calls is raised for the whole download and lowered in finally, even when the build or
        // the save fails or is cancelled.
        calls++;
        try
        {
            // The token passed to Task.Run only stops the build from starting; after it has
            // started, the build runs to the end.
            byte[] file = await Task.Run(() => services.BuildSubstitutions(selection), cancellationToken)
                .ConfigureAwait(true);
            await SaveAndSayAsync(TableExportFormat.Xlsx, Text(ProductsImportV2StringKeys.FileNameSubstitutions),
                file, ProductsImportV2StringKeys.FileSaved, ProductsImportV2StringKeys.FileSaveFailed, cancellationToken)
                .ConfigureAwait(true);
        }
        finally
        {
            calls--;
        }
    }

    /// <summary>Downloads the rows held back and the products filled in with defaults.</summary>
    public Task DownloadOutcomeRowsAsync(CancellationToken cancellationToken = default)
        => lastPlan is null || lastSelection is null
            ? Task.CompletedTask
            : SaveProblemRowsAsync(lastPlan, lastMode, lastSelection, cancellationToken);

    /// <summary>
    /// Turns a guarded import outcome into the finished screen, taking one of three branches:
    /// stopped, done, or failed.
    /// </summary>
    private void ShowOutcome(GuardedOutcome<ProductImportOutcome> outcome, bool stopped,
        ProductImportMode mode)
    {
        OutcomeFailures.Clear();
        OutcomeDetails.Clear();
        outcomeNeedsCheck = false;
        outcomeDefaulted = 0;
        outcomeParts = [];
        outcomeResult = null;
        // A result is used only when the guard executed the import; otherwise places is null.
        ProductImportOutcome? places = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        lastPlan = places?.Plan ?? checkData?.Plan;
        // When no result came back, the plan and the selection fall back to the check data for
        // this mode. The downloads can then still offer rows after a stop or a failure.
        lastSelection = places?.Selection ?? checkData?.Selections[mode];
        lastMode = mode;

        // A stop counts whether it came as a cancellation exception or as a Cancelled verdict. Any
        // products created before the stop are still counted.
        if (stopped || places?.Verdict == ProductImportVerdict.Cancelled)
        {
            ProductImportResult? done = places?.Result;
            outcomeTone = ResultTone.Warning;
            outcomeHeadline = Text(ProductsImportV2StringKeys.StoppedHeadline);
            outcomeMessage = done is not null && done.Created > 0
                ? Counted(ProductsImportV2StringKeys.StoppedMessage, done.Created)
                : Text(ProductsImportV2StringKeys.StoppedNone);
            FillFigures(done);
        }
        else if (places is { Verdict: ProductImportVerdict.Done, Result: { } done })
        {
            // Example: 10 created, 2 duplicates and nothing else give Success, because duplicates
            // alone do not warn. One left-out row gives Warning.
            outcomeTone = done.LeftOut > 0 || done.Defaulted > 0 || done.Failures.Count > 0
                ? ResultTone.Warning : ResultTone.Success;
            outcomeHeadline = done.Created > 0
                ? Counted(SetupImportStringKeys.DoneHeadlineProducts, done.Created)
                : Text(ProductsImportV2StringKeys.DoneHeadlineNone);
            outcomeParts = DonePartsOf(done);
            // The message is the clean sentence when there are no parts; otherwise the parts are
            // joined with single spaces.
            outcomeMessage = outcomeParts.Count == 0 ? Text(ProductsImportV2StringKeys.DoneMessageClean)
                : string.Join(" ", outcomeParts);
            outcomeResult = done;
            outcomeDefaulted = done.Defaulted;
            FillFigures(done);
            ShowCatalogueOutcome(places);
        }
        else
        {
            // Nothing was written; the message follows the reason.
            outcomeTone = ResultTone.Danger;
            outcomeHeadline = Text(SetupImportStringKeys.FailHeadline);
            OutcomeTiles = Array.Empty<ResultTile>();
            // The import's own verdicts decide the message first, and the guard verdict decides
            // only when none of them matched. In the RefusedFile arm places is not null, because
            // its verdict matched.
            outcomeMessage = places?.Verdict switch
            {
                ProductImportVerdict.RefusedRowsNotReady => Text(ProductsImportV2StringKeys.DoneChanged),
                ProductImportVerdict.NothingToImport => Text(ProductsImportV2StringKeys.DoneNothing),
                ProductImportVerdict.OpeningStockNeedsApproval => Text(CatalogueLibraryStringKeys.ImportNeedsApproval),
                ProductImportVerdict.RefusedFile => RefusalMessage(places.Plan),
                _ => outcome.Verdict switch
                {
                    GuardVerdict.PermissionDenied => Text(SetupImportStringKeys.FailNotPermitted),
                    GuardVerdict.LicenceLocked => Text(SetupImportStringKeys.FailLocked),
                    _ => Text(SetupImportStringKeys.FailGeneric)
                }
            };
            // Check again is offered unless the route awaits approval, the operator lacks permission, or the
            // work is locked.
            outcomeNeedsCheck = places?.Verdict != ProductImportVerdict.OpeningStockNeedsApproval
                && outcome.Verdict is not GuardVerdict.PermissionDenied and not GuardVerdict.LicenceLocked;
        }

        // All three branches end here, so the finished screen is shown even after a stop or a
        // failure.
        hasOutcome = true;
        NotifyOutcome();
        NotifyWizard();
    }

    /// <summary>One sentence per kind of row a written run set aside, then what was not chosen.</summary>
    private List<string> DonePartsOf(ProductImportResult done)
    {
        var parts = new List<string>();
        if (done.LeftOut > 0)
        {
            parts.Add(Counted(ProductsImportV2StringKeys.DoneLeftOut, done.LeftOut));
        }
        if (done.Defaulted > 0)
        {
            parts.Add(Counted(ProductsImportV2StringKeys.DoneDefaulted, done.Defaulted));
        }
        if (done.Duplicates > 0)
        {
            parts.Add(Counted(ProductsImportV2StringKeys.DoneDuplicates, done.Duplicates));
        }
        if (done.Failures.Count > 0)
        {
            parts.Add(Counted(ProductsImportV2StringKeys.DoneFailures, done.Failures.Count));
        }
        // Reads lastPlan, which ShowOutcome set earlier in the same call, so the text about what
        // was not chosen uses this run's plan.
        ImportPlan? plan = lastPlan;
        if (plan is not null)
        {
            string notChosen = NotChosenText(plan);
            if (!string.IsNullOrEmpty(notChosen))
            {
                parts.Add(notChosen);
            }
        }
        return parts;
    }

    /// <summary>
    /// Sets the four figure tiles and appends detail and failure lines. ShowOutcome has already
    /// cleared both lists, so with no result only the tiles are reset.
    /// </summary>
    private void FillFigures(ProductImportResult? written)
    {
        if (written is null)
        {
            OutcomeTiles = Array.Empty<ResultTile>();
            return;
        }

        IValueFormatter formatter = services.Formatter;
        // Left out and defaulted turn to warning when above zero; added and skipped always stay
        // neutral.
        OutcomeTiles =
        [
            new ResultTile(Text(SetupImportStringKeys.DoneAdded), formatter.Count(written.Created),
                null, StatTone.Neutral),
            new ResultTile(Text(ProductsImportV2StringKeys.TileLeftOut), formatter.Count(written.LeftOut),
                null, written.LeftOut > 0 ? StatTone.Warning : StatTone.Neutral),
            new ResultTile(Text(ProductsImportV2StringKeys.TileDefaulted), formatter.Count(written.Defaulted),
                Text(ProductsImportV2StringKeys.TileDefaultedDesc),
                written.Defaulted > 0 ? StatTone.Warning : StatTone.Neutral),
            new ResultTile(Text(SetupImportStringKeys.DoneSkipped), formatter.Count(written.Duplicates),
                Text(SetupImportStringKeys.DoneAlreadyHere), StatTone.Neutral)
        ];

        // Each detail appears only when its figure is above zero, so an empty detail list hides
        // its section.
        AddDetail(ProductsImportV2StringKeys.DetailCategories, written.NewCategories);
        AddDetail(ProductsImportV2StringKeys.DetailBrands, written.NewBrands);
        AddDetail(ProductsImportV2StringKeys.DetailAttributes, written.NewAttributes);
        AddDetail(ProductsImportV2StringKeys.DetailValues, written.NewAttributeValues);
        AddDetail(ProductsImportV2StringKeys.DetailPacks, written.PackLevelsCreated);
        AddDetail(ProductsImportV2StringKeys.DetailStock, written.OpeningStockRows);
        AddDetail(ProductsImportV2StringKeys.DetailCompleted, written.Completed);
        // Only FailureCap failures get lines, while the message in DonePartsOf counts all of them.
        foreach (ImportWriteFailure failure in written.Failures.Take(FailureCap))
        {
            // A product created only in part carries a pill, unless its problem already says so.
            bool partly = failure.PartlyCreated
                && !string.Equals(failure.ProblemKey, ProductsImportProblemStringKeys.WritePartlyCreated.Value,
                    StringComparison.Ordinal);
            OutcomeFailures.Add(new FailureLine(LineText(failure.Line),
                Text(ProductsImportProblemStringKeys.MessageOf(failure.ProblemKey)),
                Text(ProductsImportProblemStringKeys.FixOf(failure.ProblemKey)),
                partly ? Text(ProductsImportV2StringKeys.DonePartlyPill) : string.Empty));
        }
    }

    private void AddDetail(ResourceKey label, int figure)
    {
        if (figure > 0)
        {
            OutcomeDetails.Add(new ResultDetailLine(Text(label), services.Formatter.Count(figure)));
        }
    }

    /// <summary>
    /// Raises every property the finished screen binds to, including the record actions, after any
    /// outcome change.
    /// </summary>
    private void NotifyOutcome()
    {
        Notify(nameof(HasOutcome));
        NotifyPictureOutcome();
        Notify(nameof(OutcomeTone));
        Notify(nameof(OutcomeHeadline));
        Notify(nameof(OutcomeMessage));
        Notify(nameof(OutcomeTiles));
        Notify(nameof(HasOutcomeDetails));
        Notify(nameof(HasOutcomeFailures));
        Notify(nameof(OutcomeProblemsHeading));
        Notify(nameof(OutcomePrimary));
        Notify(nameof(OutcomeSecondary));
        Notify(nameof(CanDownloadSubstitutions));
        Notify(nameof(CanDownloadOutcomeRows));
        Notify(nameof(CanOpenIncomplete));
        Notify(nameof(HasRecordActions));
        Notify(nameof(CanEditRecordInBulk));
        Notify(nameof(CanPrintRecordLabels));
    }

    public IReadOnlyList<ColumnMatchRow> MatchRows => matchRows;

    /// <summary>Whether to offer the "Show more" button: there are rows the screen is not yet showing.</summary>
    public bool HasMoreMatchRows => ShownMatchRows.Count < matchRows.Count;

    /// <summary>Thirty more rows onto the screen, from rows already read.</summary>
    public void ShowMoreMatchRows()
    {
        // Example: with 75 rows and 60 shown, end is min(75, 90) = 75, so 15 rows are added and
        // the "Show more" button goes away.
        int end = Math.Min(matchRows.Count, ShownMatchRows.Count + 30);
        for (int index = ShownMatchRows.Count; index < end; index++)
        {
            ShownMatchRows.Add(matchRows[index]);
        }
        Notify(nameof(HasMoreMatchRows));
    }

    public bool HasMatchRows => matchRows.Count > 0;
    public bool HasNotInEdition => NotInEditionNote.Length > 0;
    public bool HasDuplicates => DuplicatesNote.Length > 0;
    /// <summary>
    /// This is false when no effective map exists yet, as well as when the map is not usable.
    /// </summary>
    public bool MappingComplete => effectiveMap?.IsUsable == true;
}
