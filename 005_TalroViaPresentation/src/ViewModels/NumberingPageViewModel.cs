/*
 * Runs the settings page for document numbering series: a list of series rows sorted into groups,
 * an editor panel for one open series, and a tab that checks a series for missing numbers. Opening
 * a row calls numbers.BeginEdit and then AttachEditor, which subscribes to the editor so every
 * edit runs Recompute, Reevaluate and NotifyPanel. SaveCoreAsync saves the definition through the
 * settings view model first, and tries the next number through SaveNextNumberOperation only if the
 * definition was not refused. Restoring shipped values goes through a confirm dialog, then
 * RestoreShippedNumberingOperation. The gap check runs GapReportOperation, one check at a time,
 * and reruns itself if the selection changed while it ran.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalroVia.Application.Numbering;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Numbers page. Two tabs - the numbers themselves, and
/// "which check numbers went missing". Selecting a row lifts it into the
/// editor; saving writes back into the row.
/// </summary>
[EditionFeature(Feature.Numbering)]
public sealed partial class NumberingPageViewModel : SettingsPageViewModel
{
    /// <summary>
    /// Stable setting ids used by the Specs list below. Only Missing belongs to the missing-numbers
    /// tab; the rest sit on the numbers tab.
    /// </summary>
    public static class SettingIds
    {
        public const string StartsWith = "numbering.starts_with";
        public const string EndsWith = "numbering.ends_with";
        public const string Digits = "numbering.digits";
        public const string Next = "numbering.next";
        public const string Again = "numbering.again";
        public const string Restore = "numbering.restore";
        public const string Missing = "numbering.missing";
    }

    /// <summary>
    /// Tab keys. ReassessCheck, OnTabSelected and the tab declarations compare them ordinally, so
    /// their case matters.
    /// </summary>
    public const string TabNumbersKey = "numbers";
    public const string TabMissingKey = "missing";

    /// <summary>
    /// The page's settings, as the settings search sees them.
    /// </summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } = new[]
    {
        Spec(SettingIds.StartsWith, SetupNumberingStringKeys.StartsWithLabel, SetupNumberingStringKeys.StartsWithHint, TabNumbersKey),
        Spec(SettingIds.EndsWith, SetupNumberingStringKeys.EndsWithLabel, SetupNumberingStringKeys.EndsWithHint, TabNumbersKey),
        Spec(SettingIds.Digits, SetupNumberingStringKeys.DigitsLabel, SetupNumberingStringKeys.DigitsHint, TabNumbersKey),
        Spec(SettingIds.Next, SetupNumberingStringKeys.NextLabel, SetupNumberingStringKeys.NextHint, TabNumbersKey),
        Spec(SettingIds.Again, SetupNumberingStringKeys.AgainLabel, SetupNumberingStringKeys.AgainHint, TabNumbersKey),
        Spec(SettingIds.Restore, SetupNumberingStringKeys.RestoreLabel, SetupNumberingStringKeys.RestoreHint, TabNumbersKey),
        Spec(SettingIds.Missing, SetupNumberingStringKeys.MissingLabel, SetupNumberingStringKeys.MissingHint, TabMissingKey),
    };

    /// <summary>
    /// The same two tabs, with the same keys and titles, that the constructor passes to
    /// DeclareTabs. Keep both lists in step.
    /// </summary>
    public static IReadOnlyList<SettingsTabSpec> SearchTabs { get; } = new[]
    {
        new SettingsTabSpec(TabNumbersKey, SetupNumberingStringKeys.TabNumbers),
        new SettingsTabSpec(TabMissingKey, SetupNumberingStringKeys.TabMissing),
    };

    /// <summary>
    /// Every spec on this page gets the same permission and feature. Only the id, the two texts and
    /// the tab differ between them.
    /// </summary>
    private static SettingSpec Spec(string id, ResourceKey label, ResourceKey hint, string tab) =>
        new(id, label, hint, tab, Permission: Permissions.SettingsNumbering, Feature: Feature.Numbering);

    /// <summary>
    /// Name-to-resource pairs that Resolve turns into the Words dictionary. Names must stay unique,
    /// because ToDictionary throws on a duplicate key.
    /// </summary>
    private static readonly (string Name, ResourceKey Key)[] WordKeys =
    {
        ("list_title", SetupNumberingStringKeys.ListTitle),
        ("list_hint", SetupNumberingStringKeys.ListHint),
        ("close", SetupNumberingStringKeys.Close),
        ("pieces_heading", SetupNumberingStringKeys.PiecesHeading),
        ("example_label", NumberingStringKeys.PreviewLabel),
        ("last_given", SetupNumberingStringKeys.ColumnLast),
        ("confirm", NumberingStringKeys.Confirm),
        ("restore", SetupNumberingStringKeys.RestoreLabel),
        ("restore_now", SetupNumberingStringKeys.RestoreNow),
        ("restore_shipped", SetupNumberingStringKeys.RestoreShipped),
        ("shipped_now", SetupNumberingStringKeys.ShippedNow),
        ("idle_title", SetupNumberingStringKeys.IdleTitle),
        ("idle_hint", SetupNumberingStringKeys.IdleHint),
        ("idle_starts", SetupNumberingStringKeys.StartsWithLabel),
        ("idle_starts_note", SetupNumberingStringKeys.AnatomyStartsNote),
        ("idle_count", SetupNumberingStringKeys.AnatomyCount),
        ("idle_count_note", SetupNumberingStringKeys.AnatomyCountNote),
        ("idle_ends", SetupNumberingStringKeys.EndsWithLabel),
        ("idle_ends_note", SetupNumberingStringKeys.AnatomyEndsNote),
        ("idle_none", SetupNumberingStringKeys.AnatomyNone),
        ("rule_given", SetupNumberingStringKeys.RuleGiven),
        ("rule_twice", SetupNumberingStringKeys.RuleTwice),
        ("rule_recorded", SetupNumberingStringKeys.RuleRecorded),
        ("gaps_title", SetupNumberingStringKeys.GapsTitle),
        ("gaps_lead", SetupNumberingStringKeys.GapsLead),
        ("gaps_text", SetupNumberingStringKeys.GapsText),
        ("gaps_button", SetupNumberingStringKeys.TabMissing),
        ("missing_series", SetupNumberingStringKeys.MissingSeries),
        ("missing_period", SetupNumberingStringKeys.MissingPeriod),
        ("gap_numbers", SetupNumberingStringKeys.GapColumnNumbers),
        ("gap_count", SetupNumberingStringKeys.GapColumnCount),
        ("gap_what", SetupNumberingStringKeys.GapColumnWhat),
        ("gap_why", SetupNumberingStringKeys.GapColumnWhy),
        ("no_gaps", SetupNumberingStringKeys.NoGaps),
        ("choose_series", SetupNumberingStringKeys.ChooseSeries),
        ("check_again", SetupNumberingStringKeys.CheckAgain),
        ("note_voided", SetupNumberingStringKeys.NoteVoided),
    };

    /// <summary>
    /// The tokens AddPiece appends to the prefix or suffix. BuildChoices pairs them with its
    /// pieceWords array by position, so the two arrays must keep the same order and length (five
    /// each). An extra token here would index past pieceWords and throw.
    /// </summary>
    private static readonly string[] PieceTexts = { "{BR}", "{RG}", "{YY}", "{MM}", "{DD}" };

    private readonly NumberingSettingsViewModel numbers;
    private readonly SaveNextNumberOperation nextNumberOperation;
    private readonly NextNumberFloorReader floorReader;
    private readonly RestoreShippedNumberingOperation restoreOperation;
    private readonly GapReportOperation gapReport;
    /// <summary>
    /// Read on every operation rather than cached. A null result stops the gap check without a
    /// message, and turns a save or restore into a not-permitted refusal.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// The clock used when reading the next-number floor and when saving a next number. Both are
    /// evaluated against the business-day calendar.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly BusinessDayCalendar calendar;
    private readonly IValueFormatter formatter;
    private readonly SettingRowViewModel startsWithRow;
    private readonly SettingRowViewModel endsWithRow;
    private readonly SettingRowViewModel digitsRow;
    private readonly SettingRowViewModel nextRow;
    private readonly SettingRowViewModel againRow;
    private readonly SettingRowViewModel restoreRow;
    private readonly SettingRowViewModel missingRow;
    private readonly ReadOnlyCollection<NumberingGroupViewModel> groups;
    private readonly SetupNumberingCommand restoreCommand;
    private readonly SetupNumberingCommand closeCommand;
    private readonly SetupNumberingCommand confirmWarningsCommand;
    private readonly SetupNumberingCommand checkCommand;
    /// <summary>
    /// The row list instance that SyncGroups last sorted into groups. It is compared by reference,
    /// not by contents.
    /// </summary>
    private IReadOnlyList<NumberingSeriesRowViewModel>? groupedFrom;

    /// <summary>
    /// The open editor taken from numbers.Editor; it is null while no panel is open. Most panel
    /// properties and every setting-row callback check it first.
    /// </summary>
    private NumberingSeriesEditorViewModel? editor;
    /// <summary>
    /// The editor's Draft as read when the editor was attached. It is the baseline for dirty checks
    /// and for looking up shipped values, and its Uid identifies the open series.
    /// </summary>
    private NumberingSeriesDefinition? saved;
    /// <summary>
    /// Next-number floor for the open series, read once per attach. Known is false when no current
    /// next number could be established.
    /// </summary>
    private NextNumberFloor? floor;
    /// <summary>
    /// The formatted floor at attach time; it is empty when the floor is unknown. The next-number
    /// row is dirty whenever nextText differs from it ordinally.
    /// </summary>
    private string savedNextText = string.Empty;
    private string nextText = string.Empty;
    /// <summary>
    /// Set only by ConfirmWarningsAsync. The next SaveCoreAsync reads it and clears it at once, so
    /// one confirmation covers exactly one save attempt.
    /// </summary>
    private bool acceptWarnings;
    private string panelRefusal = string.Empty;
    private string resultNote = string.Empty;
    /// <summary>
    /// Non-null while the restore dialog is shown. It also drives IsDialogOpen for the base page.
    /// </summary>
    private ConsequenceDialogViewModel? restoreDialog;
    private IReadOnlyList<NumberingRestoreRow> restoreRows = Array.Empty<NumberingRestoreRow>();
    private IReadOnlyList<NumberingResetChoice> resetChoices = Array.Empty<NumberingResetChoice>();
    private IReadOnlyList<NumberingPieceChoice> pieces = Array.Empty<NumberingPieceChoice>();

    private IReadOnlyList<NumberingSeriesChoice> missingChoices = Array.Empty<NumberingSeriesChoice>();
    private NumberingSeriesChoice? selectedMissingSeries;
    private IReadOnlyList<NumberingPeriodChoice> periodChoices = Array.Empty<NumberingPeriodChoice>();
    private NumberingPeriodChoice? selectedPeriod;
    private IReadOnlyList<NumberingGapRow> gapRows = Array.Empty<NumberingGapRow>();
    private string verdictLead = string.Empty;
    private string verdictText = string.Empty;
    private bool hasUnexplained;
    /// <summary>
    /// True once a gap check has produced any outcome, even a failure. ReassessCheck and
    /// OnTabSelected use it to decide whether to rerun a check or clear the results.
    /// </summary>
    private bool hasChecked;
    /// <summary>
    /// Guard that keeps gap checks from overlapping. It also disables the check command while a
    /// check runs.
    /// </summary>
    private bool checking;
    private string checkNotice = string.Empty;
    private List<string> checkLimits = new();
    /// <summary>
    /// True while LoadAsync refreshes the page. During that time the SelectedMissingSeries and
    /// SelectedPeriod setters ignore values pushed back by bindings and start no checks.
    /// </summary>
    private bool rebinding;

    /// <summary>
    /// Localised page words keyed by the names in WordKeys. Resolve replaces the whole dictionary,
    /// so bindings see a new instance each time.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Prefix of the first configured Selling row. SyncGroups sets it for the summary's example.
    /// </summary>
    public string AnatomyStart { get; private set; } = string.Empty;

    /// <summary>
    /// Zero-padded next counter of that same row, for example "00042". It is empty when no counter
    /// is known, which hides the anatomy block.
    /// </summary>
    public string AnatomyCount { get; private set; } = string.Empty;

    public NumberingPageViewModel(
        ILocaliser localiser,
        SetupNavigator navigator,
        NumberingSettingsViewModel numbers,
        SaveNextNumberOperation nextNumber,
        NextNumberFloorReader floorReader,
        RestoreShippedNumberingOperation restore,
        GapReportOperation gapReport,
        Func<UserActor?> actor,
        Func<DateTimeOffset> now,
        BusinessDayCalendar calendar,
        IValueFormatter formatter)
        : base(localiser, NavigationDestination.SetupNumbering, SetupStringKeys.MenuNumbering, navigator)
    {
        // Checked separately because numbers is assigned without a null-coalescing throw.
        ArgumentNullException.ThrowIfNull(numbers);

        this.numbers = numbers;
        this.nextNumberOperation = nextNumber ?? throw new ArgumentNullException(nameof(nextNumber));
        this.floorReader = floorReader ?? throw new ArgumentNullException(nameof(floorReader));
        this.restoreOperation = restore ?? throw new ArgumentNullException(nameof(restore));
        this.gapReport = gapReport ?? throw new ArgumentNullException(nameof(gapReport));
        this.actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        this.calendar = calendar ?? throw new ArgumentNullException(nameof(calendar));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));

        // One group view model per kind, in the order NumberingGroups.InOrder gives. These groups
        // live as long as the page; SyncGroups only refills their rows.
        groups = new(NumberingGroups.InOrder.Select(kind => new NumberingGroupViewModel(localiser, kind)).ToList());

        // Must match SearchTabs, so that search results and the page agree on tab keys and titles.
        DeclareTabs(
            new SettingsTabSpec(TabNumbersKey, SetupNumberingStringKeys.TabNumbers),
            new SettingsTabSpec(TabMissingKey, SetupNumberingStringKeys.TabMissing));

        // Specs is indexed by position here: 0 is StartsWith and so on through 6, Missing.
        // Reordering Specs would attach these callbacks to the wrong settings. The editor! inside
        // the shipped lambdas is reached only after DiffersFromShippedBy or ApplyShipped has
        // confirmed that an editor is open.
        startsWithRow = RegisterSetting(
            Specs[0],
            isDirty: () => editor is not null && saved is not null && editor.Prefix != saved.Prefix,
            differsFromShipped: () => DiffersFromShippedBy(shipped => editor!.Prefix != shipped.Prefix),
            reset: () => ApplyShipped(shipped => editor!.Prefix = shipped.Prefix));

        endsWithRow = RegisterSetting(
            Specs[1],
            isDirty: () => editor is not null && saved is not null && editor.Suffix != saved.Suffix,
            differsFromShipped: () => DiffersFromShippedBy(shipped => editor!.Suffix != shipped.Suffix),
            reset: () => ApplyShipped(shipped => editor!.Suffix = shipped.Suffix));

        // PaddedWidth is the number of digits the counter is padded to, and is compared with the
        // saved and shipped widths.
        digitsRow = RegisterSetting(
            Specs[2],
            isDirty: () => editor is not null && saved is not null && editor.PaddedWidth != saved.PaddedWidth,
            differsFromShipped: () => DiffersFromShippedBy(shipped => editor!.PaddedWidth != shipped.PaddedWidth),
            reset: () => ApplyShipped(shipped => editor!.PaddedWidth = shipped.PaddedWidth));

        //// Next number is dirty-only and carries no shipped value.
        nextRow = RegisterSetting(
            Specs[3],
            isDirty: () => editor is not null && !string.Equals(nextText, savedNextText, StringComparison.Ordinal));

        // The reset period is compared as an enum value against both the saved and the shipped
        // definitions.
        againRow = RegisterSetting(
            Specs[4],
            isDirty: () => editor is not null && saved is not null && editor.ResetPeriod != saved.ResetPeriod,
            differsFromShipped: () => DiffersFromShippedBy(shipped => editor!.ResetPeriod != shipped.ResetPeriod),
            reset: () => ApplyShipped(shipped => editor!.ResetPeriod = shipped.ResetPeriod));

        // Restore and Missing are registered with no dirty or reset callbacks. They exist so
        // search can find them and point at their tab.
        restoreRow = RegisterSetting(Specs[5]);
        missingRow = RegisterSetting(Specs[6]);

        // Close is enabled only while editing with no unsaved change, so closing cannot throw away
        // edits. Confirm and check start async work and discard the task. The check command stays
        // off during a running check and when no series can be chosen.
        restoreCommand = new SetupNumberingCommand(BeginRestore, () => CanRestore);
        closeCommand = new SetupNumberingCommand(ClosePanel, () => IsEditing && !IsDirty);
        confirmWarningsCommand = new SetupNumberingCommand(() => _ = ConfirmWarningsAsync(), () => HasWarnings);
        checkCommand = new SetupNumberingCommand(() => _ = RunCheckAsync(), () => !checking && selectedMissingSeries is not null);

        // Builds the reset, piece and series choices before Initialise, so the missing tab has a
        // selected series from the start when any series is configured.
        BuildChoices();
        RefreshWhenShown(() => LoadAsync());
        Initialise();
    }

    /// <summary>
    /// Reads the series through numbers.ReadSeries and applies them in the callback. A dirty editor
    /// survives the reload, while a clean one is closed first.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        LoadPageAsync(
            numbers.ReadSeries,
            configured =>
            {
                //// A reload behind an open, clean editor drops the panel first.
                if (editor is not null && !IsDirty)
                {
                    // Unsubscribe and clear the panel before CancelEdit, so the editor being
                    // dropped cannot call back into this page.
                    DetachEditor();
                    numbers.CancelEdit();
                    resultNote = string.Empty;
                    panelRefusal = string.Empty;
                }

                // The selected series uid and the period's position are captured before Apply and
                // Refresh. If the same series is still selected afterwards, the period at the same
                // index is picked again. Periods are matched by position, not by value: index 1
                // before means index 1 after.
                var pickedSeries = selectedMissingSeries?.Uid;
                var periodIndex = IndexOfSelectedPeriod();
                numbers.Apply(configured);
                SyncGroups();
                SyncMarks();
                // The finally block clears the flag even if Refresh throws. Otherwise the
                // selection setters would stay muted for good.
                rebinding = true;
                try
                {
                    Refresh();
                    if (pickedSeries == selectedMissingSeries?.Uid && periodIndex >= 0 && periodIndex < periodChoices.Count)
                    {
                        selectedPeriod = periodChoices[periodIndex];
                    }

                    // Raised by hand because the setters were muted while rebinding.
                    Notify(nameof(SelectedMissingSeries));
                    Notify(nameof(SelectedPeriod));
                }
                finally
                {
                    rebinding = false;
                }

                checkCommand.RaiseCanExecuteChanged();

                // A reload can change what a shown result refers to. ReassessCheck either reruns
                // the check or drops the stale result.
                ReassessCheck();
            },
            cancellationToken);

    /// <summary>
    /// Returns the position of selectedPeriod in periodChoices using Equals. It returns -1 when
    /// nothing is selected or the selection is no longer in the list.
    /// </summary>
    private int IndexOfSelectedPeriod()
    {
        for (var i = 0; i < periodChoices.Count; i++)
        {
            if (Equals(periodChoices[i], selectedPeriod))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Does nothing before the first check. On the missing tab with a series chosen it starts a new
    /// check. Anywhere else it clears every result field and resets hasChecked, so OnTabSelected
    /// runs a fresh check the next time the tab opens.
    /// </summary>
    private void ReassessCheck()
    {
        if (!hasChecked)
        {
            return;
        }

        if (string.Equals(SelectedTabKey, TabMissingKey, StringComparison.Ordinal) && selectedMissingSeries is not null)
        {
            _ = RunCheckAsync();
            return;
        }

        hasChecked = false;
        gapRows = Array.Empty<NumberingGapRow>();
        checkLimits = new List<string>();
        checkNotice = string.Empty;
        verdictLead = string.Empty;
        verdictText = string.Empty;
        hasUnexplained = false;
        NotifyMissing();
    }

    public NumberingSettingsViewModel Numbers => numbers;

    public SettingRowViewModel StartsWithRow => startsWithRow;

    public SettingRowViewModel EndsWithRow => endsWithRow;

    public SettingRowViewModel DigitsRow => digitsRow;

    public SettingRowViewModel NextRow => nextRow;

    public SettingRowViewModel AgainRow => againRow;

    public SettingRowViewModel RestoreRow => restoreRow;

    public SettingRowViewModel MissingRow => missingRow;

    /// <summary>
    /// The numbers view model's current row list. SyncGroups regroups it only when that list
    /// instance changes.
    /// </summary>
    public IReadOnlyList<NumberingSeriesRowViewModel> Series => numbers.Rows;

    public IReadOnlyList<NumberingGroupViewModel> Groups => groups;

    /// <summary>
    /// The summary's optional anatomy block: absent entirely when no count is known.
    /// </summary>
    public bool HasAnatomy => AnatomyCount.Length > 0;

    /// <summary>
    /// The open row's own Last-given text.
    /// </summary>
    public string LastGivenText => OpenRow?.LastGiven ?? string.Empty;

    /// <summary>Two screens in one: summary while the open row matches shipped.</summary>
    public bool ShowsShippedNow => editor is not null && !CanRestore;

    public bool IsEditing => editor is not null;

    public NumberingSeriesEditorViewModel? Editor => editor;

    /// <summary>
    /// Select refuses to switch series while the panel holds unsaved changes.
    /// </summary>
    public bool CanOpenSeries => !IsDirty;

    /// <summary>The open row's display name.</summary>
    public string PanelTitle => OpenRow?.Name ?? string.Empty;

    /// <summary>What the name is for, not what it counts.</summary>
    public string PanelCaption => OpenRow?.Scope ?? string.Empty;

    /// <summary>
    /// The raw text in the next-number box. Parsing waits until save time in SaveCoreAsync.
    /// </summary>
    public string NextNumberText
    {
        get => nextText;
        set
        {
            // Null becomes empty and an identical text is ignored, so a binding that echoes the
            // same value does not run OnEdited.
            var text = value ?? string.Empty;
            if (string.Equals(nextText, text, StringComparison.Ordinal))
            {
                return;
            }

            nextText = text;
            OnEdited();
        }
    }

    public string NextProblem { get; private set; } = string.Empty;

    public bool HasNextProblem => NextProblem.Length > 0;

    public string EditorProblem => editor?.Problem ?? string.Empty;

    public bool HasEditorProblem => EditorProblem.Length > 0;

    /// <summary>The example the panel is about to give.</summary>
    public string ExampleText { get; private set; } = string.Empty;

    public string LooksDifferentText { get; private set; } = string.Empty;

    public bool HasLooksDifferent => LooksDifferentText.Length > 0;

    public IReadOnlyList<string> Warnings => numbers.Warnings;

    public bool HasWarnings => numbers.HasWarnings;

    public string PanelRefusal => panelRefusal;

    public bool HasPanelRefusal => panelRefusal.Length > 0;

    public string ResultNote => resultNote;

    public bool HasResultNote => resultNote.Length > 0;

    /// <summary>Reset-period choices - never a bare number.</summary>
    public IReadOnlyList<NumberingResetChoice> ResetChoices => resetChoices;

    /// <summary>
    /// Maps the editor's reset period to its localised choice, and is null with no editor. The
    /// setter ignores null and an unchanged period, so a picker clearing its selection never
    /// changes the draft.
    /// </summary>
    public NumberingResetChoice? SelectedReset
    {
        get => editor is null ? null : resetChoices.FirstOrDefault(choice => choice.Period == editor.ResetPeriod);
        set
        {
            if (value is not null && editor is not null && editor.ResetPeriod != value.Period)
            {
                editor.ResetPeriod = value.Period;
            }
        }
    }

    /// <summary>
    /// Picker items for the editable pieces.
    /// </summary>
    public IReadOnlyList<NumberingPieceChoice> Pieces => pieces;

    public ICommand RestoreCommand => restoreCommand;

    public ICommand CloseCommand => closeCommand;

    public ICommand ConfirmWarningsCommand => confirmWarningsCommand;

    public ICommand CheckCommand => checkCommand;

    /// <summary>
    /// True when the series has shipped values and either the saved definition or the current draft
    /// differs from them. For example, if the saved definition matches shipped but the operator
    /// typed a new prefix, the draft differs and this is true. When neither differs it is false,
    /// and ShowsShippedNow becomes true.
    /// </summary>
    public bool CanRestore
    {
        get
        {
            if (editor is null || saved is null)
            {
                return false;
            }

            var shipped = ShippedOf(saved);
            return shipped is not null &&
                (!MatchesShipped(saved, shipped) || !MatchesShipped(editor.Draft, shipped));
        }
    }

    public bool IsRestoreOpen => restoreDialog is not null;

    public ConsequenceDialogViewModel? RestoreDialog => restoreDialog;

    /// <summary>The values side by side, filled by <see cref="BeginRestore"/>.</summary>
    public IReadOnlyList<NumberingRestoreRow> RestoreRows => restoreRows;

    public IReadOnlyList<NumberingSeriesChoice> MissingChoices => missingChoices;

    public NumberingSeriesChoice? SelectedMissingSeries
    {
        get => selectedMissingSeries;
        set
        {
            if (rebinding || Equals(selectedMissingSeries, value))
            {
                return;
            }

            selectedMissingSeries = value;
            BuildPeriods();
            Notify(nameof(SelectedMissingSeries));
            checkCommand.RaiseCanExecuteChanged();
            Notify(nameof(PeriodChoices));
            Notify(nameof(SelectedPeriod));
            _ = RunCheckAsync();
        }
    }

    public IReadOnlyList<NumberingPeriodChoice> PeriodChoices => periodChoices;

    public NumberingPeriodChoice? SelectedPeriod
    {
        get => selectedPeriod;
        set
        {
            if (rebinding || Equals(selectedPeriod, value))
            {
                return;
            }

            selectedPeriod = value;
            Notify(nameof(SelectedPeriod));
            _ = RunCheckAsync();
        }
    }

    /// <summary>
    /// The period picker is worth showing only when there is more than one period to choose from.
    /// </summary>
    public bool HasPeriodChoice => periodChoices.Count > 1;

    public IReadOnlyList<NumberingGapRow> GapRows => gapRows;

    public bool HasGaps => gapRows.Count > 0;

    /// <summary>
    /// True only after a check ran with no notice and returned no gap rows. A failed check shows
    /// its notice instead.
    /// </summary>
    public bool HasNoGaps => hasChecked && checkNotice.Length == 0 && gapRows.Count == 0;

    /// <summary>The answer surface - visible once a check has actually run, even a bare "Nothing missing".</summary>
    public bool HasResult => hasChecked && checkNotice.Length == 0;

    /// <summary>The one line above the table.</summary>
    public string VerdictLead => verdictLead;

    public string VerdictText => verdictText;

    /// <summary>
    /// Gap rows exist and at least one of them is unexplained.
    /// </summary>
    public bool VerdictNeedsLook => HasGaps && hasUnexplained;

    public bool VerdictAllExplained => HasGaps && !hasUnexplained;

    public string CheckNotice => checkNotice;

    public bool HasCheckNotice => checkNotice.Length > 0;

    public IReadOnlyList<string> CheckLimits => checkLimits;

    public bool HasCheckLimits => checkLimits.Count > 0;

    /// <summary>
    /// True when no configured series could be offered on the missing tab.
    /// </summary>
    public bool HasNoSeriesToCheck => selectedMissingSeries is null;

    /// <inheritdoc />
    protected override bool IsDialogOpen => restoreDialog is not null;

    /// <inheritdoc />
    protected override void OnTabSelected(string tabKey)
    {
        // Checks automatically the first time the missing tab opens. Once a result exists, later
        // visits keep it until ReassessCheck clears it.
        if (string.Equals(tabKey, TabMissingKey, StringComparison.Ordinal) && !hasChecked && selectedMissingSeries is not null)
        {
            _ = RunCheckAsync();
        }
    }

    /// <summary>
    /// Opens a row's editor - only while the panel is clean.
    /// </summary>
    public void Select(Guid seriesUid)
    {
        // Ignored while the panel is dirty, so an open edit cannot be replaced by another series.
        if (!CanOpenSeries)
        {
            return;
        }

        // Old notes and refusals belong to the previously open series, so they are cleared before
        // the new one opens.
        resultNote = string.Empty;
        panelRefusal = string.Empty;
        numbers.BeginEdit(seriesUid);
        AttachEditor(keepNextText: null);
    }

    /// <summary>
    /// Appends an editable piece onto the draft only - never onto the
    /// configured series until the operator confirms.
    /// </summary>
    public void AddPiece(string piece, bool toEnds = false)
    {
        // Nothing happens without an open editor or with an empty piece.
        if (editor is null || string.IsNullOrEmpty(piece))
        {
            return;
        }

        // toEnds appends to the suffix and otherwise to the prefix. Either way only the draft
        // changes, and the series changes only when the operator saves.
        if (toEnds)
        {
            editor.Suffix += piece;
        }
        else
        {
            editor.Prefix += piece;
        }
    }

    /// <summary>
    /// Unsubscribes before CancelEdit, then re-evaluates dirty state and renotifies. The closed
    /// editor can no longer raise edits into the page.
    /// </summary>
    private void ClosePanel()
    {
        DetachEditor();
        numbers.CancelEdit();
        Reevaluate();
        NotifyPanel();
    }

    /// <summary>The saved row the open editor came from.</summary>
    private NumberingSeriesRowViewModel? OpenRow =>
        saved is null ? null : numbers.Rows.FirstOrDefault(row => row.SeriesUid == saved.Uid);

    /// <summary>
    /// Detaching first keeps the page from holding two subscriptions. keepNextText is non-null only
    /// when a refused save reopens the series and the operator's typed next number must survive.
    /// </summary>
    private void AttachEditor(string? keepNextText)
    {
        DetachEditor();
        editor = numbers.Editor;
        // numbers.Editor can be null after BeginEdit; the panel is then only renotified and stays
        // closed.
        if (editor is null)
        {
            NotifyPanel();
            return;
        }

        saved = editor.Draft;
        editor.PropertyChanged += OnEditorChanged;

        // The floor is read at the current time against the business calendar. An unknown floor
        // leaves the saved next text empty, so any typed number counts as a change.
        floor = floorReader.ReadFloor(saved.Uid, now(), calendar);
        savedNextText = floor.Known ? formatter.Count(floor.CurrentNext) : string.Empty;
        nextText = keepNextText ?? savedNextText;

        // Recompute runs before Reevaluate so dirty state and row marks see the fresh example and
        // problems.
        Recompute();
        Reevaluate();
        NotifyPanel();
    }

    /// <summary>
    /// Unsubscribes before dropping the reference, then clears every piece of per-series state,
    /// including acceptWarnings, so nothing carries over to the next series opened.
    /// </summary>
    private void DetachEditor()
    {
        if (editor is not null)
        {
            editor.PropertyChanged -= OnEditorChanged;
        }

        editor = null;
        saved = null;
        floor = null;
        savedNextText = string.Empty;
        nextText = string.Empty;
        acceptWarnings = false;
        NextProblem = string.Empty;
        ExampleText = string.Empty;
        LooksDifferentText = string.Empty;
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e) => OnEdited();

    /// <summary>
    /// Any edit clears the last refusal, because it may no longer apply. Then everything is
    /// recomputed and the panel is renotified.
    /// </summary>
    private void OnEdited()
    {
        panelRefusal = string.Empty;
        Recompute();
        Reevaluate();
        NotifyPanel();
    }

    /// <summary>One localised sentence per reset period - never a CLR enum name on screen.</summary>
    private void BuildChoices()
    {
        // One choice per NumberingResetPeriod value, in the enum's declaration order, each with
        // its localised sentence.
        resetChoices = [.. Enum.GetValues<NumberingResetPeriod>()
            .Select(period => new NumberingResetChoice(period, Localiser.Text(NumberingStringKeys.Reset(period))))];

        ResourceKey[] pieceWords =
        {
            SetupNumberingStringKeys.PieceBranch,
            SetupNumberingStringKeys.PieceRegister,
            SetupNumberingStringKeys.PieceYear,
            SetupNumberingStringKeys.PieceMonth,
            SetupNumberingStringKeys.PieceDay,
        };

        // Each piece gets two texts: the PieceName template filled with the word, and the bare
        // word. pieceWords[index] relies on matching PieceTexts by position.
        pieces = [.. PieceTexts.Select((text, index) => new NumberingPieceChoice(
            text,
            Localiser.Text(SetupNumberingStringKeys.PieceName, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = Localiser.Text(pieceWords[index]) }),
            Localiser.Text(pieceWords[index])))];

        // Only configured rows can be checked for gaps. The label is "Name - Scope", or just Name
        // when the scope is empty.
        missingChoices = [.. numbers.Rows
            .Where(row => row.IsConfigured)
            .Select(row => new NumberingSeriesChoice(row.SeriesUid, row.Scope.Length == 0 ? row.Name : row.Name + " - " + row.Scope))];
        // Keeps the previous choice when its uid is still offered, otherwise takes the first
        // choice. It is null when no configured series exists, which disables the check command.
        selectedMissingSeries = missingChoices.FirstOrDefault(choice => selectedMissingSeries is not null && choice.Uid == selectedMissingSeries.Uid)
                                 ?? (missingChoices.Count > 0 ? missingChoices[0] : null);
        BuildPeriods();
    }

    /// <summary>
    /// "Current year ({from} to {to})" - computed from the chosen series'
    /// own reset rule.
    /// </summary>
    private string PeriodLabel(ResourceKey name, NumberingSeries model, DateTimeOffset instant)
    {
        // The period comes from the series' own reset rule at the given instant. Without a first
        // business day the label is returned without a date range.
        var period = model.ResetRule.PeriodOf(instant, calendar);
        var label = Localiser.Text(name);
        var first = period.FirstBusinessDay;
        if (first is null)
        {
            return label;
        }

        // Day ends on the same day. Month ends a day before the same date next month, so a first
        // business day of 1 March gives 31 March. Any other period is treated as a year, so 1
        // January gives 31 December.
        var last = period.Reset switch
        {
            NumberingResetPeriod.Day => first.Value,
            NumberingResetPeriod.Month => first.Value.AddMonths(1).AddDays(-1),
            _ => first.Value.AddYears(1).AddDays(-1),
        };

        // Two templates nested: the range text built from both dates is placed into the label
        // template next to the period name.
        return Localiser.Text(
            SetupNumberingStringKeys.PeriodLabel,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = label,
                ["range"] = Localiser.Text(
                    SetupNumberingStringKeys.PeriodRange,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["from"] = formatter.BusinessDate(first.Value),
                        ["to"] = formatter.BusinessDate(last),
                    }),
            });
    }

    public async Task RunCheckAsync()
    {
        // One check at a time; a selection change during a running check is picked up once that
        // check finishes.
        if (checking || selectedMissingSeries is null || selectedPeriod is null)
        {
            return;
        }

        // Copies of the selection taken before the await. The finally block compares them with the
        // current selection to detect a change made during the check.
        var choice = selectedMissingSeries;
        var period = selectedPeriod;
        // With no acting user the check stops before checking is set. No result or notice changes.
        var who = actor();
        if (who is null)
        {
            return;
        }

        // Set before any await so an overlapping call returns at the guard above.
        checking = true;
        checkCommand.RaiseCanExecuteChanged();
        // The row is looked up before the await so Present receives the definition as it stood
        // when the check started.
        var row = numbers.Rows.FirstOrDefault(candidate => candidate.SeriesUid == choice.Uid);
        try
        {
            var request = new GapReportRequest(choice.Uid, period.Instant, calendar);
            // Task.Run moves the report off the UI thread. ConfigureAwait(true) returns to the
            // captured context, because the state below feeds bindings.
            var outcome = await Task.Run(() => gapReport.InvokeAsync(who, request)).ConfigureAwait(true);
            // Marked as checked even when the check fails. HasResult still stays false because a
            // notice is set.
            hasChecked = true;
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result?.Report is null)
            {
                gapRows = Array.Empty<NumberingGapRow>();
                checkLimits = new();
                // The notice depends on the outcome: an executed run with a result but no report
                // shows that result's fault; a licence lock shows the locked text; anything else
                // shows the generic failure.
                checkNotice = outcome.Verdict == GuardVerdict.Executed && outcome.Result is not null
                    ? Localiser.Text(NumberingStringKeys.Fault(outcome.Result.Fault))
                    : Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                        ? AccessStringKeys.LockedBackOffice
                        : SetupNumberingStringKeys.CheckFailed);
                return;
            }

            checkNotice = string.Empty;
            Present(outcome.Result.Report, row?.Definition, period.Instant);
        }
        finally
        {
            // Runs on every exit path, including the early return for a failure and an exception
            // from the report.
            checking = false;
            checkCommand.RaiseCanExecuteChanged();
            NotifyMissing();
            // A selection change made while checking was ignored by the guard. A fresh check picks
            // it up here.
            if (!Equals(choice, selectedMissingSeries) || !Equals(period, selectedPeriod))
            {
                _ = RunCheckAsync();
            }
        }
    }

    /// <summary>
    /// Raises every name in PanelProperties, then the row list. It refreshes grouping and row
    /// marks, and re-queries the three panel commands.
    /// </summary>
    private void NotifyPanel()
    {
        foreach (var name in PanelProperties)
        {
            Notify(name);
        }

        Notify(nameof(Series));
        Notify(nameof(CanOpenSeries));
        SyncGroups();
        SyncMarks();
        confirmWarningsCommand.RaiseCanExecuteChanged();
        restoreCommand.RaiseCanExecuteChanged();
        closeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Regroups the rows once per new row list and refreshes the anatomy example.
    /// </summary>
    private void SyncGroups()
    {
        // Reference comparison means only a new list instance causes a regroup. Changes made
        // inside the same list are not regrouped here.
        var rows = numbers.Rows;
        if (ReferenceEquals(rows, groupedFrom))
        {
            return;
        }

        groupedFrom = rows;
        foreach (var group in groups)
        {
            group.Sync([.. rows.Where(row => row.Group == group.Kind)]);
        }

        // The anatomy example comes from the first configured row in the Selling group.
        var open = rows.FirstOrDefault(row => row.Group == NumberingGroup.Selling && row.IsConfigured);
        AnatomyStart = open?.Definition?.Prefix ?? string.Empty;
        // The counter is padded to the definition's width with a "D" format. For example, next 42
        // with width 5 gives "00042". With no definition or no counter the text is empty and
        // HasAnatomy turns false.
        AnatomyCount = open?.Definition is { } d && open.NextCounter is { } next
            ? next.ToString($"D{d.PaddedWidth.ToString(CultureInfo.InvariantCulture)}", CultureInfo.InvariantCulture)
            : string.Empty;
        Notify(nameof(AnatomyStart));
        Notify(nameof(AnatomyCount));
        Notify(nameof(HasAnatomy));
    }

    /// <summary>
    /// Hands the open draft's example down to every visible row -
    /// clears everything when no editor is open.
    /// </summary>
    private void SyncMarks()
    {
        // The open uid is taken only while an editor exists. Without one, every row is marked
        // closed with an empty line.
        var openUid = editor is not null ? saved?.Uid : null;
        var isDirty = editor is not null && IsDirty;
        foreach (var row in numbers.Rows)
        {
            var open = openUid is { } uid && row.SeriesUid == uid;
            // The example line goes only on the open row, only while dirty, and only when the
            // example is non-empty and differs from that row's own NextNumber.
            var line = open && isDirty && ExampleText.Length > 0 && !string.Equals(ExampleText, row.NextNumber, StringComparison.Ordinal)
                ? ExampleText
                : string.Empty;
            // The last argument is true for every other row while the panel is dirty.
            row.Mark(open, line, isDirty && !open);
        }
    }

    /// <summary>
    /// Accepts decimal digits from any Unicode script. It skips whitespace, apostrophes, commas,
    /// the Arabic comma and the Arabic thousands separator, and rejects any other character. "1
    /// 234" gives 1234, "١٢" gives 12, "12a", "1.5" and "-5" fail, and "" or " , " fail because no
    /// digit was seen.
    /// </summary>
    public static bool TryParseCount(string? text, out long value)
    {
        value = 0;
        var any = false;
        foreach (var character in text ?? string.Empty)
        {
            var digit = CharUnicodeInfo.GetDecimalDigitValue(character);
            if (digit >= 0)
            {
                // Rejects a digit when value * 10 + digit would exceed long.MaxValue. With value
                // 922337203685477580, a digit 7 still fits (exactly MaxValue) but a digit 8 fails.
                if (value > (long.MaxValue - digit) / 10)
                {
                    return false;
                }

                value = (value * 10) + digit;
                any = true;
            }
            else if (!char.IsWhiteSpace(character) && character is not '\'' and not ',' and not '،' and not '٬')
            {
                return false;
            }
        }

        return any;
    }

    /// <summary>
    /// Shipped values are looked up by document type and register scoping. Null means the series
    /// has none, which disables restore and every shipped comparison.
    /// </summary>
    private static ShippedNumbering? ShippedOf(NumberingSeriesDefinition definition) =>
        ShippedNumberingCatalogue.For(definition.DocumentType, definition.IsRegisterScoped);

    /// <summary>All four values at once.</summary>
    private static bool MatchesShipped(NumberingSeriesDefinition definition, ShippedNumbering shipped) =>
        definition.Prefix == shipped.Prefix &&
        definition.Suffix == shipped.Suffix &&
        definition.PaddedWidth == shipped.PaddedWidth &&
        definition.ResetPeriod == shipped.ResetPeriod;

    /// <summary>
    /// Returns false while no panel is open or no shipped values exist, so the row never reports a
    /// shipped difference in those cases.
    /// </summary>
    private bool DiffersFromShippedBy(Func<ShippedNumbering, bool> differs)
    {
        if (editor is null || saved is null)
        {
            return false;
        }

        var shipped = ShippedOf(saved);
        return shipped is not null && differs(shipped);
    }

    /// <summary>
    /// Writes the shipped value into the editor draft only, and does nothing without an open panel
    /// or shipped values.
    /// </summary>
    private void ApplyShipped(Action<ShippedNumbering> apply)
    {
        if (editor is null || saved is null)
        {
            return;
        }

        var shipped = ShippedOf(saved);
        if (shipped is not null)
        {
            apply(shipped);
        }
    }

    /// <summary>
    /// Opens a consequence dialog the operator confirms before the saved row
    /// is put back to its shipped values.
    /// </summary>
    private void BeginRestore()
    {
        // Opens nothing without an open series or shipped values. CanRestore already keeps the
        // command off in those cases.
        if (editor is null || saved is null)
        {
            return;
        }

        var shipped = ShippedOf(saved);
        if (shipped is null)
        {
            return;
        }

        // The table compares the current draft, not the saved definition, with the shipped values.
        // The restore itself acts on the saved series uid.
        var draft = editor.Draft;
        // An empty suffix appears as the no-figure text, while the prefix is shown as it stands.
        // Counts and reset periods go through the formatter and localiser.
        var noFigure = Localiser.Text(SetupNumberingStringKeys.NoFigure);
        restoreRows =
        [
            new NumberingRestoreRow(
                Localiser.Text(SetupNumberingStringKeys.StartsWithLabel),
                draft.Prefix,
                shipped.Prefix),
            new NumberingRestoreRow(
                Localiser.Text(SetupNumberingStringKeys.EndsWithLabel),
                draft.Suffix.Length == 0 ? noFigure : draft.Suffix,
                shipped.Suffix.Length == 0 ? noFigure : shipped.Suffix),
            new NumberingRestoreRow(
                Localiser.Text(SetupNumberingStringKeys.DigitsLabel),
                formatter.Count(draft.PaddedWidth),
                formatter.Count(shipped.PaddedWidth)),
            new NumberingRestoreRow(
                Localiser.Text(SetupNumberingStringKeys.AgainLabel),
                Localiser.Text(NumberingStringKeys.Reset(draft.ResetPeriod)),
                Localiser.Text(NumberingStringKeys.Reset(shipped.ResetPeriod))),
        ];

        var name = OpenRow?.Name ?? string.Empty;
        // Confirm runs ConfirmRestoreAsync and cancel runs CloseRestore. The next number is left
        // empty in the note when the floor is unknown.
        restoreDialog = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(SetupNumberingStringKeys.RestoreTitle),
                Localiser.Text(SetupNumberingStringKeys.RestoreNote, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = name,
                    ["next"] = floor is { Known: true } ? formatter.Count(floor.CurrentNext) : string.Empty,
                }),
                Localiser.Text(SetupNumberingStringKeys.RestoreConfirm),
                Localiser.Text(SetupNumberingStringKeys.RestoreCancel)),
            ConfirmRestoreAsync,
            CloseRestore);
        Notify(nameof(IsRestoreOpen));
        Notify(nameof(RestoreDialog));
        Notify(nameof(RestoreRows));
    }

    /// <summary>
    /// Dropping the dialog reference closes it, and also clears IsDialogOpen.
    /// </summary>
    private void CloseRestore()
    {
        restoreDialog = null;
        Notify(nameof(IsRestoreOpen));
        Notify(nameof(RestoreDialog));
    }

    private async Task ConfirmRestoreAsync()
    {
        // With no open series or no acting user, the dialog closes and the panel shows
        // not-permitted.
        if (saved is null || actor() is not { } who)
        {
            CloseRestore();
            panelRefusal = Localiser.Text(SetupNumberingStringKeys.NotPermitted);
            NotifyPanel();
            return;
        }

        // Uid and name are captured before the await, because the panel state can change while the
        // operation runs.
        var uid = saved.Uid;
        var name = OpenRow?.Name ?? string.Empty;
        var outcome = await restoreOperation.InvokeAsync(who, new RestoreShippedNumbering(uid)).ConfigureAwait(true);
        // The dialog closes whatever the outcome.
        CloseRestore();
        // A guard refusal shows the locked or not-permitted text and keeps the panel open.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            panelRefusal = Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice
                : SetupNumberingStringKeys.NotPermitted);
            NotifyPanel();
            return;
        }

        // Applied and NoChange leave the switch and fall through to the reload below. Every other
        // verdict sets a refusal and keeps the panel. Invalid with a None fault falls to the
        // default message.
        switch (outcome.Result.Verdict)
        {
            case RestoreShippedVerdict.Applied:
                resultNote = Localiser.Text(SetupNumberingStringKeys.RestoreDone, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name });
                break;
            case RestoreShippedVerdict.NoChange:
                resultNote = Localiser.Text(SetupNumberingStringKeys.RestoreSame);
                break;
            case RestoreShippedVerdict.NoShippedNumbering:
                panelRefusal = Localiser.Text(SetupNumberingStringKeys.RestoreNone);
                NotifyPanel();
                return;
            case RestoreShippedVerdict.Invalid when outcome.Result.Fault != NumberingSeriesFault.None:
                panelRefusal = Localiser.Text(NumberingStringKeys.Fault(outcome.Result.Fault));
                NotifyPanel();
                return;
            default:
                panelRefusal = Localiser.Text(SetupNumberingStringKeys.RestoreFailed);
                NotifyPanel();
                return;
        }

        // After a successful restore the panel closes and the rows are reloaded, so they show the
        // restored values.
        DetachEditor();
        numbers.Reload();
        Reevaluate();
        NotifyAll();
    }

    /// <summary>
    /// Sets the flag and saves directly. SaveCoreAsync consumes the flag on its first line that
    /// reads it.
    /// </summary>
    private async Task ConfirmWarningsAsync()
    {
        acceptWarnings = true;
        await SaveAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves the definition first and, only if that went through, the next
    /// number.
    /// </summary>
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // With nothing open there is nothing to save, which counts as zero applied.
        if (editor is null || saved is null)
        {
            return SettingsSaveResult.AllApplied(0);
        }

        var who = actor();
        if (who is null)
        {
            // One refusal marked not-permitted, with nothing attempted.
            return new SettingsSaveResult(0, 1, NotPermitted: true);
        }

        // The uid and the typed text are captured before any await, so a refused save can reopen
        // the same series with the same text.
        var uid = saved.Uid;
        var keepNext = nextText;
        // The definition counts as dirty when the draft differs from the saved baseline by
        // inequality. The next number is dirty when its text differs ordinally.
        var definitionDirty = editor.Draft != saved;
        var nextChanged = !string.Equals(nextText, savedNextText, StringComparison.Ordinal);
        var accepting = acceptWarnings;
        acceptWarnings = false;

        var applied = 0;
        var refused = 0;
        // Any refusal not caused by permission clears this flag. NotPermitted is reported only
        // when every refusal was about permission and nothing was applied.
        var onlyPermission = true;
        var licenceLocked = false;
        panelRefusal = string.Empty;
        resultNote = string.Empty;

        if (definitionDirty)
        {
            switch (await numbers.SaveAsync(accepting, cancellationToken).ConfigureAwait(true))
            {
                // The definition needs its warnings accepted. The next number is not tried, and
                // the operator confirms through ConfirmWarningsAsync.
                case NumberingChangeVerdict.ConfirmationRequired:
                    NotifyPanel();
                    // The save waits for its warnings to be accepted; nothing is counted as applied
                    // and the panel is only renotified, not reattached.
                    return new SettingsSaveResult(0, 1, NotPermitted: false, LicenceLocked: false);

                case NumberingChangeVerdict.Applied:
                case NumberingChangeVerdict.NoChange:
                    applied++;
                    break;

                // A null verdict covers three cases: a licence lock, a refusal with no status
                // (treated as permission), or a refusal with its own status text.
                case null:
                    if (numbers.SaveRefusedByLicenceLock)
                    {
                        panelRefusal = numbers.Status;
                        refused++;
                        licenceLocked = true;
                        onlyPermission = false;
                        break;
                    }

                    if (!numbers.HasStatus)
                    {
                        panelRefusal = Localiser.Text(SetupNumberingStringKeys.NotPermitted);
                        refused++;
                        break;
                    }

                    panelRefusal = numbers.Status;
                    refused++;
                    onlyPermission = false;
                    break;

                default:
                    panelRefusal = numbers.Status;
                    refused++;
                    onlyPermission = false;
                    break;
            }

            // A refused definition stops the save here, so the next number is never written
            // against a definition that did not go through.
            if (refused > 0)
            {
                NotifyPanel();
                return new SettingsSaveResult(applied, refused, NotPermitted: onlyPermission && applied == 0, LicenceLocked: licenceLocked);
            }
        }

        if (nextChanged)
        {
            // Unparsable text is refused locally without calling the operation, and is not counted
            // as a permission refusal.
            if (!TryParseCount(keepNext, out var typed))
            {
                panelRefusal = Localiser.Text(SetupNumberingStringKeys.NextNotANumber);
                refused++;
                onlyPermission = false;
            }
            else
            {
                var outcome = await nextNumberOperation
                    .InvokeAsync(who, new SaveNextNumber(uid, typed, now(), calendar), cancellationToken)
                    .ConfigureAwait(true);
                if (outcome.Verdict == GuardVerdict.LicenceLocked)
                {
                    panelRefusal = Localiser.Text(AccessStringKeys.LockedBackOffice);
                    refused++;
                    licenceLocked = true;
                    onlyPermission = false;
                }
                else if (outcome.Verdict != GuardVerdict.Executed)
                {
                    panelRefusal = Localiser.Text(SetupNumberingStringKeys.NotPermitted);
                    refused++;
                }
                else
                {
                    // An Executed verdict is taken to carry a result.
                    var result = outcome.Result!;
                    switch (result.Verdict)
                    {
                        case NextNumberVerdict.Applied:
                            applied++;
                            // The printed document number is passed through
                            // DocumentNumberText.Isolate before it goes into the note.
                            resultNote = Localiser.Text(
                                SetupNumberingStringKeys.NextSaved,
                                new Dictionary<string, string>(StringComparer.Ordinal)
                                {
                                    ["number"] = TalroVia.Presentation.Localisation.DocumentNumberText.Isolate(result.RequestedDocumentNumber),
                                });
                            break;
                        case NextNumberVerdict.NoChange:
                            applied++;
                            break;
                        case NextNumberVerdict.Invalid when result.Fault != NumberingSeriesFault.None:
                            panelRefusal = Localiser.Text(NumberingStringKeys.Fault(result.Fault));
                            refused++;
                            onlyPermission = false;
                            break;
                        default:
                            panelRefusal = NextRefusal(result, typed);
                            refused++;
                            onlyPermission = false;
                            break;
                    }
                }
            }
        }

        // Nothing refused: the panel closes and the rows reload to show what was saved.
        if (refused == 0)
        {
            DetachEditor();
            numbers.Reload();
            NotifyAll();
            return SettingsSaveResult.AllApplied(applied);
        }

        // If the settings view model no longer holds an editor, the page reloads, reopens the same
        // series and reattaches with the operator's typed next number so it is not lost. Otherwise
        // the open editor only recomputes.
        if (numbers.Editor is null)
        {
            numbers.Reload();
            numbers.BeginEdit(uid);
            AttachEditor(keepNext);
        }
        else
        {
            Recompute();
        }

        NotifyPanel();
        return new SettingsSaveResult(applied, refused, NotPermitted: onlyPermission && applied == 0, LicenceLocked: licenceLocked);
    }

    private string NextRefusal(NextNumberOutcome result, long typed)
    {
        // The refusal text is chosen by verdict, and falls back to the generic next-number failure
        // when no key matches.
        var key = SetupNumberingStringKeys.Refusal(result.Verdict) ?? SetupNumberingStringKeys.NextFailed;
        return Localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            //// Isolated because it is a printed document number.
            ["number"] = result.RequestedDocumentNumber.Length > 0
                ? TalroVia.Presentation.Localisation.DocumentNumberText.Isolate(result.RequestedDocumentNumber)
                : formatter.Count(typed),
            ["lowest"] = formatter.Count(result.LowestAllowed),
        });
    }

    protected override void DiscardCore()
    {
        // Nothing is open, so there is nothing to discard.
        if (saved is null)
        {
            return;
        }

        // The series is reopened fresh: detach, cancel, begin again, then attach with the floor's
        // own next number.
        var uid = saved.Uid;
        DetachEditor();
        numbers.CancelEdit();
        numbers.BeginEdit(uid);
        AttachEditor(keepNextText: null);
    }

    private void NotifyMissing()
    {
        foreach (var name in MissingProperties)
        {
            Notify(name);
        }
    }

    /// <summary>
    /// Renotifies the panel, the missing-tab results and the series choices together.
    /// </summary>
    private void NotifyAll()
    {
        NotifyPanel();
        NotifyMissing();
        Notify(nameof(MissingChoices));
    }

    /// <summary>
    /// NotifyPanel raises every name listed here. A new panel-facing property needs adding here, or
    /// the view will not refresh it.
    /// </summary>
    private static readonly string[] PanelProperties =
    {
        nameof(IsEditing), nameof(Editor), nameof(PanelTitle), nameof(PanelCaption), nameof(NextNumberText),
        nameof(NextProblem), nameof(HasNextProblem), nameof(ExampleText), nameof(EditorProblem),
        nameof(HasEditorProblem), nameof(LooksDifferentText), nameof(HasLooksDifferent), nameof(Warnings), nameof(HasWarnings),
        nameof(PanelRefusal), nameof(HasPanelRefusal), nameof(ResultNote), nameof(HasResultNote),
        nameof(SelectedReset), nameof(CanRestore), nameof(ShowsShippedNow), nameof(LastGivenText),
    };

    /// <summary>
    /// NotifyMissing raises every name listed here, after each gap check and whenever results are
    /// cleared.
    /// </summary>
    private static readonly string[] MissingProperties =
    {
        nameof(GapRows), nameof(HasGaps), nameof(HasNoGaps), nameof(HasResult), nameof(HasNoSeriesToCheck),
        nameof(VerdictLead), nameof(VerdictText), nameof(VerdictNeedsLook), nameof(VerdictAllExplained),
        nameof(CheckNotice), nameof(HasCheckNotice), nameof(CheckLimits), nameof(HasCheckLimits),
        nameof(PeriodChoices), nameof(SelectedPeriod), nameof(HasPeriodChoice),
    };

    /// <summary>
    /// Rebuilds everything localised after the base class: the word dictionary, the reset and piece
    /// choices, the series choices, and the rows and groups. An open editor is recomputed so its
    /// example and problems use the new texts.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        Words = WordKeys.ToDictionary(pair => pair.Name, pair => Localiser.Text(pair.Key), StringComparer.Ordinal);
        BuildChoices();
        numbers.Refresh();
        foreach (var group in groups)
        {
            group.Refresh();
        }

        if (editor is not null)
        {
            Recompute();
        }
    }
}
