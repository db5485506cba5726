using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Add Items — the bulk creation sheet.
///
/// A blank COMPANY-built workbook: the countable catalogue columns followed by
/// the trackable-stock columns the shop turns on screen by screen.
/// The most
/// designed sheet in the product — a shop manager fills a hundred or two
/// hundred rows and saves them as items.
///
/// This view model OWNS the BulkEdit GRID and the CORE and holds the per-row
/// PLAIN data the CORE validates — a stateless model:
/// the grid is re-shown from this
/// model on every event, it owns no data. Everything span-about is the CORE's
/// kernel — the two-space cell keys, the selection shape, the spanning
/// fill/clear/paste batches, the undo ring and the column set.
///
/// THE CELLS ARE DRAFTS — the people's words as wrote (the
/// typed cell). The grid's cells and the adapter's are the same words, so a
/// typed cell is never rebuilt here. The workbook is typed text end to end,
/// so a
/// cell is its TEXT and a number is text too — the token's "percent" or
/// "44,95" is a cell's text, and the savers resolve and refuse. Everything
/// before it is DERIVED — the verdict, the lamps and the reason wording.
///
/// THE CHECK IS DONE IN MEMORY, AS YOU TYPE. The three catalogues' live
/// readings — the category tree, the kinds, the units — are small enough to
/// sit whole in memory, so the editor reads them through its source as the
/// manager types and decides a price against the shop's REAL guards in the
/// same keystroke the user sees the price, with no save, no restart and no
/// disk guard.
///
/// THE SOURCE'S CONTRACT: the grid sees EVERY column, because colouring it as
/// text is the grid's job and walking the cursor round a hidden cell is not
/// its. A blank document raises nothing, so the save-time check
/// (EditBulkCreateAsync) decides a grid's legality exactly as before.
///
/// THE CHECK IS TWO SPEEDS. Typing runs the IN-MEMORY check
/// (<see cref="CheckIndex"/> over the three live readings, off the UI thread),
/// so it is instant and works with no connection; SAVE runs the FULL
/// <see cref="CheckAsync"/> against the database, which re-reads the catalogue
/// currently saved and catches a category, kind or unit added since this sheet
/// last read the catalogue. The editor's verdict is the save's answer, at
/// least as informed — never contradicted.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>The two catalogue columns added only on a bought-item shop —
    /// the same words the editor, the CORE and the wizard's enabled-field list
    /// use.</summary>
    private const string MinPriceId = "min_selling_price";
    private const string MrpId = "mrp";

    /// <summary>How many generated-barcode probes one fill pass spends before
    /// it declares a space exhausted — clearly above the widest space a shop
    /// could meet, small
    /// enough that an all-conflicting probe reads the shop one bounded answer.
    /// Generation touches no database, so
    /// the guard's answer is the only thing deciding a candidate.</summary>
    private const int BarcodeAttempts = 200;

    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChangeModel? changeDialog;
    /// <summary>The pause between the last keystroke and the check.</summary>
    private const int PauseMilliseconds = 400;
    private TalroVia.Application.Interchange.BulkCreate.BulkCreateCheck? latest;
    private int filledCount;
    private int refusalCount;
    private System.Threading.CancellationTokenSource? pending;
    private int generation;
    private bool isChecking;
    private GuardVerdict? refusal;
    private bool draftKept;
    private BulkEditChoiceModel? choicePopover;
    private int typedNewVersion;
    public const int BlockSize = 25;
    private const string StorageConditionsId = "storage_conditions";
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    private readonly BulkEditColumnSetStore columnSets;
    private readonly BulkCreateDraftStore drafts;
    private readonly Func<BulkCreateCheckRequest, System.Threading.CancellationToken,
        System.Threading.Tasks.Task<BulkCreateCheckCall>> check;
    private readonly INotifier? notifier;
    private readonly BulkCreateSheetSource sheet;
    private BulkCreateAccess access;
    private int frozenColumns;
    private int requestedFrozen;
    private bool columnsCustomised;
    private bool prepared;
    private int activeRow;
    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditColumnsPanelModel? columnsPanel;
    private bool allTicked;
    private int[]? visibleRows;
    private const string DefaultTick = "yes";
    private const string DefaultNo = "no";

    /// <summary>How many batches the two rings hold ("at least twenty batches").</summary>
    private const int UndoLimit = 200;

    private EditStep? openStep;
    private const string OptionSeparator = " / ";
    private FormulaHelpAnswers? formulaHelp;
    private BulkCreateSuggestionModel? suggestions;
    private Func<BulkCreateSuggestRequest, System.Threading.CancellationToken,
        System.Threading.Tasks.Task<BulkCreateSuggestCall>>? suggestFromLibrary;
    private System.Threading.CancellationTokenSource? suggestPending;
    private int suggestGeneration;
    private bool familyNoticeShown;

    /// <summary>
    /// Created lazily on first use and then reused for the life of this view model.
    /// </summary>
    public BulkEditChangeModel ChangeDialog => changeDialog ??= new BulkEditChangeModel(new ChangeHost(this));

    public void OpenChangeSelected()
    {
        // The columns panel is closed first, so it cannot stay open over the change dialog.
        ColumnsPanel.Close();
        // Open returns false when nothing is selected. The manager then gets a notice instead of
        // an empty dialog.
        if (!ChangeDialog.Open())
        {
            notifier?.Info(localiser.Text(BulkEditGridStringKeys.ChangeNoneSelected));
        }
    }

    /// <summary>The spec a sheet COLUMN holds, whether or not a family block
    /// before it has grown it past its founding shape — the difference the two
    /// columns after a grown block close is the difference between the 1-based
    /// DATA column a family block carries and the 0-based grid column the sheet
    /// is read at. -1 when
    /// the column is past a rebuilt sheet's end.</summary>
    private int SpecOfSheetColumn(int column) => column < 0 ? 0 : column >= slots.Length ? -1 : slots[column];

    /// <summary>Lands a finished dialog's cell texts as one spanning,
    /// undoable send — the paste's own step shape, but where the paste
    /// refuses a write that goes off the end, this walk lands as much as
    /// fits, because a label sheet is usually longer than the trackable
    /// screens below the last shown row.</summary>
    private void ApplyCellTexts(IReadOnlyList<(int Row, int Place, string Text)> edits)
    {
        // The step is opened before any write and closed after settling. Every cell in the batch
        // then undoes as a single step.
        BeginStep();
        var edited = new Dictionary<int, HashSet<int>>();
        foreach (var (index, place, text) in edits)
        {
            // Edits whose row index falls outside the sheet are skipped rather than refused, so
            // the rest of the batch still lands.
            if (index < 0 || index >= rows.Count)
            {
                continue;
            }

            // Edited positions are collected per row so that SettleEdited can process each touched
            // row once.
            WriteCell(edited, rows[index], place, text);
        }

        SettleEdited(edited);
        EndStep();
    }

    /// <summary>The latest whole-sheet check, or null before the first one
    /// returns. Stale while <see cref="IsChecking"/> is true — a grid row's
    /// overlay shows the first check's "Checking..." text, so every reader
    /// must treat null and a checking live check as the same as "no verdict
    /// yet", never as "every row is fine".</summary>
    public TalroVia.Application.Interchange.BulkCreate.BulkCreateCheck? Latest => latest;

    /// <summary>Whether a check is in flight, so a view can show a small
    /// working indicator — no spinner.</summary>
    public bool IsChecking => isChecking;

    /// <summary>The last check's grain refusal, or null when the grain holds:
    /// a manager past the
    /// sheet's navigation reads it beside the take's summary counts without
    /// trusting the sheet's overlay alone.</summary>
    public GuardVerdict? Refusal => refusal;

    /// <summary>Recounts the filled rows — after a paste, a fill, a clear or a
    /// trim, because the count is recomputed here rather than tracked. Every
    /// caller has just changed the rows, so
    /// it always means the grid was just told — the typed-new version rides
    /// along to keep the IDirtyTracker seam paying off on a sheet whose
    /// value changes without a typed event.</summary>
    private void RecountFilled()
    {
        // The count is recomputed from every row each time. With no running tally, a paste or
        // clear cannot leave it drifting.
        filledCount = rows.Count(row => !row.IsBlank);
        // The version bump tells dirty tracking that the sheet changed even when no typed-cell
        // event fired.
        typedNewVersion++;
    }

    /// <summary>The check the CORE runs for the workbook as it stands — the
    /// shown groups' column names as the header, every non-blank row's
    /// populated cells by column id, with per-row family facts riding
    /// alongside, and the
    /// drafts' OWN keys, so the verdicts the check answers with line up with
    /// the rows they came off. Namespace-qualified because
    /// <see cref="DeviceType.Phone"/> and the CORE's
    /// family roles share one name.</summary>
    /// <remarks>The family's GUARD VALUE is its FamilyKey, once whatever spread
    /// it is in matches it — a BRAND NEW family's is 0 until it has been
    /// saved, and the usual mistake is for a shop's second save to repeat the
    /// SAME word the first used, which names a family that exists; "a new family needs a new
    /// name" is the decision-screen's own soft advisory for a word that does
    /// NOT match what is built, not a refusal, and never runs a second time
    /// once the row carries its key. ROLE is the slot's ON OFFICE BEHAVIOUR,
    /// which a renamed attribute never changes.</remarks>
    public TalroVia.Application.Interchange.BulkCreate.BulkCreateCheckRequest BuildCheckRequest(bool refreshShop = false)
    {
        // Sized by the current filled count, because only non-blank rows become entries.
        var entries = new List<BulkCreateEntry>(filledCount);
        var wordsSeen = new HashSet<string>();
        foreach (var row in rows)
        {
            if (row.IsBlank)
            {
                continue;
            }

            var cells = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var place = 0; place < row.Cells.Length; place++)
            {
                // Empty cells and cells not handed over for a family row's role are left out. The
                // CORE therefore sees only populated cells it is meant to build from.
                if (row.Cells[place].Length == 0 || !IsHandedOver(row, place))
                {
                    continue;
                }

                var id = BulkCreateColumns.All[place].Id;
                cells[id] = row.Cells[place];
                // Office words name the attributes being BUILT for this
                // sheet; the shop's own "unit" word is the trackable
                // unit_of_measure axis, checked on its own terms.
                if (id != "unit")
                {
                    wordsSeen.Add(id);
                }
            }

            // The row's own key travels with the entry, so the returned verdicts can be matched
            // back to rows by RowKey in Apply.
            entries.Add(new BulkCreateEntry(row.Key, cells, EntryFamilyOf(row))
            {
                NearChoice = EffectiveNearChoice(row),
            });
        }
        // The header always starts with name, then the shown columns in order, then any filled
        // column ids not already listed. Duplicates are skipped, so each id appears once.
        var columns = new List<string> { "name" };
        columns.AddRange(shown.Select(spec => specs[spec].Id));
        foreach (var word in wordsSeen)
        {
            if (!columns.Contains(word))
            {
                columns.Add(word);
            }
        }
        return new BulkCreateCheckRequest(entries, columns) { RefreshShop = refreshShop };
    }

    /// <summary>Whether a row's family list at this place is those attributes'
    /// OWN column to hand to the CORE, against the family's roleat THIS place:
    /// an attribute's
    /// relation role is the slot's on-office behaviour — a
    /// <see cref="BulkCreateFamilyRole.Locked"/> slot's words are provenance,
    /// not building instructions, and ride the shop pass instead.</summary>
    private static bool IsHandedOver(BulkCreateRow row, int place)
    {
        // A row outside any family, with FamilyKey 0, hands over every place.
        if (row.FamilyKey == 0)
        {
            return true;
        }

        var role = RoleAt(place, row.IsHead);
        // A head row hands over its family-own, starting-value and item-key roles. An option row hands over
        // only its starting-value and option-own roles. Any other role, such as Locked, is withheld from the entry's
        // cells.
        return row.IsHead
            ? role is BulkCreateFamilyRole.FamilyOwn or BulkCreateFamilyRole.StartingValue or BulkCreateFamilyRole.ItemKey
            : role is BulkCreateFamilyRole.StartingValue or BulkCreateFamilyRole.OptionOwn;
    }

    /// <summary>A filled row's family facts for the CORE, or null for a plain
    /// row.</summary>
    private BulkCreateEntryFamily? EntryFamilyOf(BulkCreateRow row) => row.FamilyKey == 0
        ? null
        : new BulkCreateEntryFamily(
            row.FamilyKey,
            row.IsHead,
            row.IsOption ? row.Coordinates : Array.Empty<BulkCreateCoordinate>(),
            // A brand-new family the shop has not yet said were barcoded:
            // the sheet's later fill
            // decides afterwards and the screen follows it like any other
            // shown fact; once it has been chosen the choice stands.
            !familySpecs.TryGetValue(row.FamilyKey, out var chosen) || chosen.GiveBarcodes);

    /// <summary>Runs the whole-sheet check right now, as one awaited pass, for a
    /// check STEP's own advance — the save path does not consult this, it
    /// checks after the step already returned.
    /// </summary>
    /// <param name="refreshShop">Whether the shop-side half re-reads the
    /// database right now — the
    /// editor's own paste, undo and redo ride the SYNC path underneath this
    /// one instead, so a sheet whose plain columns all have saved words says
    /// so before anything reaches the check step.</param>
    public Task<BulkCreateCheckCall> CheckNowAsync(System.Threading.CancellationToken cancellationToken) =>
        CheckNowAsync(false, cancellationToken);

    /// <inheritdoc cref="CheckNowAsync(bool, System.Threading.CancellationToken)"/>
    public async Task<BulkCreateCheckCall> CheckNowAsync(
        bool refreshShop,
        System.Threading.CancellationToken cancellationToken)
    {
        // Cancels any debounced keystroke check and bumps generation, so that check cannot apply a
        // result after this awaited pass.
        pending?.Cancel();
        generation++;
        // SetChecking raises IsChecking only on a real change, so repeated calls with the same
        // value do not notify.
        SetChecking(true);
        try
        {
            var request = BuildCheckRequest(refreshShop);
            var call = await System.Threading.Tasks.Task.Run(() => check(request, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // The grain names a refusal — the SURFACE is the overlay below
            // (the save's own names are
            // the safety, the grid's overlay is the surface, not row
            // refusals), so a tripping grain — the category lock works
            // whole-tree — lands as the sheet's own
            // one overlay on every non-blank row, the Composer's rule.
            refusal = call.Verdict is GuardVerdict.Executed ? null : call.Verdict;
            // Refusal is raised before the rows are applied, so a listener can read the grain's
            // answer before the per-row verdicts change.
            Notify(nameof(Refusal));
            // The rows refresh for the honest shop-side peek too, right here,
            // where the sheet KNOWS the request fetched the shop's facts —
            // the editor's sync path never runs its own fetch, so the same
            // facts must read through the editor's ObservedSync slots to be
            // shown at all.
            if (call.Check is { } answer) Apply(answer);
            // The call is returned even when its verdict is a refusal. The caller decides what to
            // do with it.
            return call;
        }
        finally
        {
            SetChecking(false);
        }
    }

    /// <summary>Runs the SAME shop-side fetch the editor's
    /// <see cref="CheckNowAsync(bool, System.Threading.CancellationToken)"/>
    /// step's own refresh does, and returns the gate's ANSWER without
    /// running the WHOLE-row check: the
    /// dialog's prime needs only ORDINARY, NO ROW'S OWN observation, and
    /// running the full check there wrote every STILL-BLANK row's fill
    /// forecast's one cached random token into the open grid underneath
    /// the dialog that had not yet read it — the rows' own next live check re-draws
    /// every forecast from this SAME snapshot's aggregate, so the skipped
    /// pass costs nothing once the dialog closes.</summary>
    /// <remarks>Returns <see cref="GuardVerdict.Executed"/> when no refusal
    /// is recorded (the call itself throws on a cancelled fetch,
    /// propagating to the caller) — the editor's prime turns any refusal
    /// into showing its own notice instead of the dialog.
    /// </remarks>
    public async Task<GuardVerdict> PrimeShopAsync(System.Threading.CancellationToken cancellationToken)
    {
        var request = BuildCheckRequest(refreshShop: true);
        // Taken before the await. If a keystroke schedules a newer check while this fetch runs,
        // generation moves on and the fetched rows are not applied. The refusal is still recorded
        // and returned.
        var generationAtCall = generation;
        var call = await System.Threading.Tasks.Task
            .Run(() => check(request, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        refusal = call.Verdict is GuardVerdict.Executed ? null : call.Verdict;
        Notify(nameof(Refusal));
        // Only the row verdicts are guarded by the generation. The refusal above reflects this
        // fresh shop read and is set regardless.
        if (call.Check is { } answer && generationAtCall == generation) Apply(answer);
        return call.Verdict;
    }

    /// <summary>The standard keystroke path — debounced so a burst of dial
    /// steps or a fast typist runs one check, not one per keystroke.</summary>
    private void ScheduleCheck()
    {
        // Cancels the previous debounce wait, so a burst of keystrokes inside the pause ends in
        // one check rather than one per keystroke.
        pending?.Cancel();
        // With no filled rows there is nothing to check. The old verdicts, counts and latest
        // answer are wiped at once, and generation is bumped so any check already in flight cannot
        // land afterwards.
        if (filledCount == 0)
        {
            generation++;
            latest = null;
            verdicts = new Dictionary<int, BulkCreateRowVerdict>();
            refusalCount = 0;
            SetChecking(false);
            sheet.RaiseInvalidated();
            NotifyCounts();
            return;
        }

        var source = new System.Threading.CancellationTokenSource();
        pending = source;
        // Each scheduled check takes its own generation number. RunCheckAsync compares against
        // this number, so only the most recent schedule may apply its answer, clear the checking
        // flag or raise a failure warning.
        var mine = ++generation;
        RunCheckAsync(mine, source.Token);
    }

    private async System.Threading.Tasks.Task RunCheckAsync(int mine, System.Threading.CancellationToken token)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(PauseMilliseconds, token).ConfigureAwait(true);
            var request = BuildCheckRequest();
            SetChecking(true);
            var call = await System.Threading.Tasks.Task.Run(() => check(request, token), token).ConfigureAwait(true);
            // Task.Delay and Task.Run take the token, but a check that has already started can
            // still finish after a newer keystroke. The generation compare drops that late answer,
            // so a stale verdict never overwrites a newer check's rows.
            if (mine != generation || token.IsCancellationRequested)
            {
                return;
            }

            // The grain names a refusal — the SURFACE is the overlay below
            // (the save's own names are
            // the safety, the grid's overlay is the surface, not row
            // refusals), so a tripping grain lands as the sheet's own one
            // overlay on every non-blank row, the Composer's rule.
            refusal = call.Verdict is GuardVerdict.Executed ? null : call.Verdict;
            Notify(nameof(Refusal));
            if (call.Check is { } answer)
            {
                Apply(answer);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure from a run that has already been superseded is silent. Only the current
            // check warns the manager.
            if (mine == generation)
            {
                notifier?.Warning(localiser.Text(BulkCreateStringKeys.CheckFailed));
            }
        }
        finally
        {
            // Only the newest run clears the flag. Otherwise an older, cancelled run finishing
            // late would switch the indicator off while a newer check is still working.
            if (mine == generation)
            {
                SetChecking(false);
            }
        }
    }

    private void SetChecking(bool value)
    {
        if (isChecking != value)
        {
            isChecking = value;
            Notify(nameof(IsChecking));
        }
    }

    private void Apply(TalroVia.Application.Interchange.BulkCreate.BulkCreateCheck answer)
    {
        latest = answer;
        // Row keys are read at apply time, not request time, because rows may have changed during
        // the pause and the check.
        var live = LiveKeys();
        // Verdicts are kept only for rows that are still non-blank. A row cleared while the check
        // ran therefore does not keep an overlay for data it no longer holds.
        verdicts = answer.Rows.Where(row => live.Contains(row.RowKey)).ToDictionary(row => row.RowKey);
        refusalCount = CountRefusals();
        sheet.RaiseInvalidated();
        NotifyCounts();
        NotifyCellBar();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private HashSet<int> LiveKeys()
    {
        var live = new HashSet<int>();
        foreach (var key in from row in rows where !row.IsBlank select row.Key)
        {
            live.Add(key);
        }

        return live;
    }

    /// <summary>
    /// A row counts once however many of its cells carry a refusal. For example, three refused
    /// cells on one row give a count of one.
    /// </summary>
    private int CountRefusals() => verdicts.Values.Count(row => row.Cells.Any(
        cell => cell.Severity is BulkCreateCellSeverity.Error));

    /// <summary>Drops a verdict whose row has turned blank since the last check
    /// — a row keeps its overlay until the check catches up (the
    /// stale/current rule), so a row a paste just filled cannot wear the last
    /// version's blank, and a fill held above the blank rows cannot leave the
    /// rows it overlapped showing verdicts for rows that are no longer there.
    /// Returns whether anything was dropped, so a caller knows the grid's cell
    /// bar went stale.</summary>
    private bool PruneBlankVerdicts()
    {
        if (verdicts.Count == 0)
        {
            return false;
        }

        var live = LiveKeys();
        var before = verdicts.Count;
        // The dictionary is rebuilt rather than edited in place, and the refusal count is
        // recomputed against what remains.
        verdicts = verdicts.Where(pair => live.Contains(pair.Key)).ToDictionary(pair => pair.Key,
            pair => pair.Value);
        refusalCount = CountRefusals();
        return verdicts.Count != before;
    }

    private void NotifyCounts()
    {
        Notify(nameof(FilledCount));
        Notify(nameof(HasRows));
        Notify(nameof(RefusalCount));
        Notify(nameof(HasRefusals));
        Notify(nameof(FooterRows));
        Notify(nameof(FooterFamilies));
    }

    /// <summary>The active cell's column — the spot the cursor rests on once a
    /// dial finishes, and the cell bar's cell.</summary>
    public string ActiveColumnTitle => activeColumn >= 0 && activeColumn < slots.Length
        ? ColumnTitle(specs[slots[activeColumn]].Id) : localiser.Text(BulkEditGridStringKeys.GridTitleHeader);

    /// <summary>What the row or selection is (the grid's NameBox): one cell
    /// names its row and a family row's block and quality ("What the row
    /// is", kept by the rebuild-note rule next to the numeric
    /// label); a range says how large it is.</summary>
    public string ActiveRowTitle
    {
        get
        {
            // A single cell, or no range at all, counts as at most one cell and shows the row
            // title. For example, a 3 by 4 selection holds 12 cells and shows the range wording
            // instead.
            var cells = selection.RowCount * selection.ColumnCount;
            if (cells <= 1)
            {
                var row = RowAt(activeRow);
                return row is null || row.FamilyKey == 0 ? localiser.Text(BulkCreateStringKeys.RowNumber,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["number"] = formatter.Count((DataIndex(activeRow) is var at && at >= 0 ? at : activeRow) + 1)
                    }) : FamilyRowTitle(row!, (DataIndex(activeRow) is var num && num >= 0 ? num : activeRow) + 1);
            }

            return localiser.Plural(BulkEditGridStringKeys.GridBarSelection, cells,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["rows"] = formatter.Count(selection.RowCount),
                    ["cells"] = formatter.Count(cells),
                });
        }
    }

    /// <summary>What the SENSE/reason line holds for the ACTIVE cell — a gate
    /// reason wins (the grid's red overlay), then a modifier, then the
    /// role's plain wording for a cell with no word.</summary>
    public string ActiveRuleText => ActiveRule().Text;

    public BulkCreateRuleTone ActiveRuleTone => ActiveRule().Tone;

    public bool IsRuleRefused => ActiveRuleTone == BulkCreateRuleTone.Refused;

    public bool IsRuleAdvisory => ActiveRuleTone == BulkCreateRuleTone.Advisory;

    public bool IsRuleNeutral => ActiveRuleTone == BulkCreateRuleTone.Info;

    private (string Text, BulkCreateRuleTone Tone) ActiveRule()
    {
        var row = RowAt(activeRow);
        if (row is null)
        {
            return (string.Empty, BulkCreateRuleTone.None);
        }

        // An out-of-range active column falls back to spec 0, so the lookup below never indexes
        // past specs.
        var spec = activeColumn < 0 || activeColumn >= slots.Length ? 0 : slots[activeColumn];
        var problem = FindVerdictFor(row, specs[spec].Id);
        // A verdict from the check takes priority over every local hint below, so a refusal is
        // never hidden by an info line.
        if (problem is not null)
        {
            var tone = problem.Severity switch
            {
                BulkCreateCellSeverity.Error => BulkCreateRuleTone.Refused,
                BulkCreateCellSeverity.Warning => BulkCreateRuleTone.Advisory,
                _ => BulkCreateRuleTone.Info,
            };
            return (ProblemText(problem), tone);
        }

        // The order sets priority: the fill selection, then the family rule, then filled, not
        // stocked, pack ladder, stock choice, serial, and the per-column checks. The first match
        // wins.
        if (FillSelectionRule() is { } fill)
        {
            return fill;
        }

        if (FamilyRule(row, spec) is { } family)
        {
            return family;
        }

        if (row.IsFilled(placeOfSpec[spec]))
        {
            return (localiser.Text(BulkCreateStringKeys.RuleFilled), BulkCreateRuleTone.Info);
        }

        if (BulkCreateColumns.NeedsStock(specs[spec]) && BulkCreateColumns.IsNotStocked(Eff(row, "type")))
        {
            return (localiser.Text(BulkCreateStringKeys.RuleNotStocked), BulkCreateRuleTone.Info);
        }
        // Greyed by the pack ladder, so the cell explains itself rather than looking merely empty.
        if (LockedByLadder(row, specs[spec], placeOfSpec[spec])) return (localiser.Text(BulkCreateStringKeys.RulePackLadderGreyed), BulkCreateRuleTone.Info);
        // Stock rows' own locks: a field the
        // manager's own "yes" found written on the shop shows WHY the cell
        // stands off instead of blank — "Has opening stock" for the bought
        // quantity, "Has bought stock" for the opening one, "Has serials"
        // for the defaulted bought quantity (the screen's own greying under
        // a serial shop, seen from the cell).
        if (LockedByStockChoice(row, specs[spec], placeOfSpec[spec]))
        {
            return (localiser.Text(specs[spec].Id == "bought_qty"
                ? BulkCreateBoughtStringKeys.RuleHasOpening
                : BulkCreateBoughtStringKeys.RuleHasBought), BulkCreateRuleTone.Info);
        }
        // Only bought_qty gets the serial wording, and only when serial capture is on for the row.
        if (specs[spec].Id == "bought_qty" && BulkCreateColumns.IsSerialOn(row.Cells[PlaceOf["serial_capture"]]))
        {
            return (localiser.Text(BulkCreateBoughtStringKeys.RuleSerial), BulkCreateRuleTone.Info);
        }
        if (specs[spec].Id == "type")
        {
            // A KIND listed nowhere is named at save, pointing the shop at the
            // screen's own remedy — the unit rule's wording exactly, and the
            // same "tries again on save" honesty the category's OFFICE names
            // carry when the option's tree has not landed at check time.
            var kindCell = row.Cells[PlaceOf["type"]];
            // Only a typed kind with no listed meaning is refused. An empty cell falls through to
            // the neutral answer.
            if (kindCell is { Length: > 0 } && KindMeaning(kindCell) is null)
                return (localiser.Text(BulkCreateStringKeys.RuleKindNotListed), BulkCreateRuleTone.Refused);
        }
        // NumberStyles.None with the invariant culture accepts only plain digits. A sign,
        // separator or decimal point fails to parse and skips the box hint.
        if (specs[spec].Id == "box_size" && StripColumnShown()
            && long.TryParse(row.Cells[PlaceOf["strip_size"]], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var each)
            && long.TryParse(row.Cells[PlaceOf["box_size"]], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var strips))
        {
            // The unambiguous remainder of the screen's box arithmetic
            // ("Strip packs": "x 10 strips of 5 = 50
            // tablets"): read only as one — a typed multiply, or a DIVISION
            // leaving pieces this shop has no word for — so guessing cannot
            // be the lesson.
            var total = SizeInPieces(row, "box_size");
            // The hint appears only when SizeInPieces gives a non-empty total. For example, 10
            // strips of 5 gives 50 pieces.
            if (total is { Length: > 0 })
                return (localiser.Text(BulkCreateStringKeys.RuleBoxInStrips, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["strips"] = formatter.Count(strips), ["each"] = formatter.Count(each),
                    ["pieces"] = formatter.Count(long.Parse(total, System.Globalization.CultureInfo.InvariantCulture)),
                }), BulkCreateRuleTone.Info);
        }
        if (specs[spec].Id == "device_type")
        {
            // The row SAYS the nature agnostic: a shop that has not turned serial
            // capture off gets a ruled path ("with a
            // ruled path, never silent"), a serialised row gets the same
            // screen-true named refusal the shop's own mobile choice is.
            if (!BulkCreateColumns.IsSerialOn(row.Cells[PlaceOf["serial_capture"]]))
                return (localiser.Text(BulkCreateStringKeys.RuleDeviceTypeNeedsSerial), BulkCreateRuleTone.Info);
            // A word matching no screenful is no saver's inference — the
            // editor adapter's own naming three-step's fourth case,
            // before any bulk row could SAVE past it.
            var deviceWord = row.Cells[PlaceOf["device_type"]];
            if (deviceWord is { Length: > 0 } && DeviceTypeMeaning(deviceWord) is null)
                return (localiser.Text(BulkCreateStringKeys.RuleDeviceTypeNotListed), BulkCreateRuleTone.Refused);
        }
        // None of the rules applied, so the reason line stays blank.
        return (string.Empty, BulkCreateRuleTone.None);
    }
}
