using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Avalonia.Input;
using FluentIcons.Common;
using TalroVia.Application.Sales;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>The frame every setup page shares.</summary>
/// <remarks>
/// A page declares its tabs, registers its rows, and says what saving and
/// discarding mean. The frame decides when Save is live, drives the keyboard,
/// and keeps a read from arriving after the page has moved on. ViewModels,
/// not Views, own screens here; the view is a thin presenter.
/// </remarks>
public abstract partial class SettingsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageKeepGate, IPageLifecycle
{
    private readonly PageKeys keysWithSave;
    private readonly PageKeys keysWithoutSave;

    /// <summary>How long a page waits on a read before it shows the loader.</summary>
    public static readonly TimeSpan LoaderDelay = TimeSpan.FromMilliseconds(400);

    private readonly ResourceKey titleKey;
    private readonly SetupNavigator? navigator;
    private string selectedTabKey;
    private bool busy;
    private bool loading;
    private bool loadFailed;
    private bool showsLoader;
    private bool showingLoadFailure;
    private int loadGeneration;
    private Func<bool>? originatesHere;
    private SetupClientNotice? pendingNotice;
    private SetupClientNotice? clientNotice;
    private NavigationDestination? heldLeave;
    private Func<Task>? refreshWhenShown;
    private bool revisiting;
    private int editEpoch;
    private readonly List<SettingRowViewModel> rows = [];
    private readonly List<SettingsTabSpec> tabSpecs = [];
    private IReadOnlyList<ChipOption> tabs = [];
    private readonly StepEndingOnLeave stepEnding = new();
    private string status = string.Empty;
    private InlineNoticeTone statusTone = InlineNoticeTone.Positive;

    /// <summary>Saves what the page holds. Called only when there is something to save.</summary>
    protected abstract Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken);

    /// <summary>Throws away what the page holds, back to what it last read.</summary>
    protected abstract void DiscardCore();

    /// <param name="title">The page's own name.</param>
    protected SettingsPageViewModel(
        ILocaliser localiser,
        NavigationDestination destination,
        ResourceKey title,
        SetupNavigator? navigator = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        Localiser = localiser;
        // Both key sets are built once here; Resolve only reads labels back from them and never
        // registers again.
        keysWithSave = new PageKeys(
            localiser,
            "setup",
            SalesCommand.SetupSearch,
            SalesCommand.PageSave);
        keysWithoutSave = new PageKeys(
            localiser,
            "setup",
            SalesCommand.SetupSearch);
        Destination = destination;
        titleKey = title;
        this.navigator = navigator;

        Title = string.Empty;
        LastChangedLine = string.Empty;
        CancelText = string.Empty;
        SaveText = string.Empty;
        EscapeKey = string.Empty;
        UnsavedText = string.Empty;
        UnsavedCountText = string.Empty;
        UnsavedNote = string.Empty;
        LeaveBlockedText = string.Empty;
        DiscardText = string.Empty;
        SaveAndLeaveText = string.Empty;
        TabsName = string.Empty;
    }

    public ILocaliser Localiser { get; }

    /// <summary>
    /// Which keys this page answers to, with the Save key only where
    /// <see cref="AnswersSaveKey"/> holds.
    /// </summary>
    /// <remarks>
    /// Two sets rather than one that blanks a slot: a page with nothing to save gets a
    /// set without the Save key, and one with Save carries it.
    /// </remarks>
    public PageKeys PageKeys => AnswersSaveKey ? keysWithSave : keysWithoutSave;

    /// <summary>Does this page answer to Save and New line at all? <see cref="HasSave"/> normally.</summary>
    /// <remarks>
    /// Save still does nothing while <see cref="CanSave"/> is false; only the key's
    /// availability and label change.
    /// </remarks>
    public virtual bool AnswersSaveKey => HasSave;

    /// <summary>Which destination this page is — its tabs and its settings are keyed by this.</summary>
    public NavigationDestination Destination { get; }

    // ---- Resolved at Resolve() ----

    /// <summary>The page's own name.</summary>
    public string Title { get; private set; }

    /// <summary>"Last changed: …" — a resolved line, never built in a view.</summary>
    public string LastChangedLine { get; private set; }

    /// <summary>False for a display-only page — no Save button, no last-changed footer.</summary>
    public virtual bool HasSave => true;

    /// <summary>A display-only page's own footnote, shown in place of the last-changed line.</summary>
    protected virtual string DisplayOnlySubtitle => string.Empty;

    /// <summary>"Cancel" — the label beside the button, not instead of it.</summary>
    public string CancelText { get; private set; }

    /// <summary>"Save" — the label beside the button, not instead of it.</summary>
    public string SaveText { get; private set; }

    /// <summary>"Esc" — shown on the Cancel side.</summary>
    public string EscapeKey { get; private set; }

    /// <summary>"Enter" — shown on the Save side.</summary>
    public string SaveKey => AnswersSaveKey ? saveKeyLabel : string.Empty;

    private string saveKeyLabel = string.Empty;

    /// <summary>"unsaved" — what the hollow dot means, in words.</summary>
    public string UnsavedText { get; private set; }

    /// <summary>"Unsaved: 3" — the dot, counted.</summary>
    public string UnsavedCountText { get; private set; }

    /// <summary>"Unsaved" word by itself, for the strip's second half.</summary>
    public string UnsavedNote { get; private set; }

    /// <summary>"Save or cancel before leaving".</summary>
    public string LeaveBlockedText { get; private set; }

    /// <summary>A leave is held back because the page has unsaved rows.</summary>
    public bool IsLeaveBlocked => heldLeave is not null;

    /// <summary>The leave dialog's title.</summary>
    public string LeaveTitle { get; private set; } = string.Empty;

    /// <summary>The leave dialog's prompt, naming the page's own changes.</summary>
    public string LeaveConsequence { get; private set; } = string.Empty;

    /// <summary>"Keep editing" on the leave dialog.</summary>
    public string LeaveKeepText { get; private set; } = string.Empty;

    /// <summary>"Discard" on the leave dialog.</summary>
    public string DiscardText { get; private set; }

    /// <summary>"Save and leave" — never letter-shortened: it says which thing saves.</summary>
    public string SaveAndLeaveText { get; private set; }

    /// <summary>"Setup pages" — the strip's accessible name.</summary>
    public string TabsName { get; private set; }

    /// <summary>
    /// The last-changed line's reference, resolved outside the view layer.
    /// </summary>
    /// <remarks>
    /// Given the ids of the page's settings, return who changed the one most recently,
    /// or null when there is nothing to say. Null or empty falls the page back to its
    /// own count of changed settings.
    /// </remarks>
    public Func<IReadOnlyCollection<string>, string?>? LastChangedReader { get; set; }

    // ==========================================================
    //  Tabs
    // ==========================================================

    /// <summary>This page's tabs, in order. Empty on a page with none.</summary>
    /// <remarks>
    /// Built from the registered tabs in <c>Resolve</c>, so the list localises live.
    /// Never built in the page's view.
    /// </remarks>
    public IReadOnlyList<ChipOption> Tabs => tabs;

    /// <summary>True on a page with tabs — the strip hides itself otherwise.</summary>
    public bool HasTabs => tabs.Count > 0;

    /// <summary>The tab on screen.</summary>
    public ChipOption? SelectedTab
    {
        get => tabs.FirstOrDefault(tab => string.Equals(tab.Key, selectedTabKey, StringComparison.Ordinal));
        set
        {
            if (value is not null)
            {
                SelectTab(value.Key);
            }
        }
    }

    /// <summary>
    /// The selected tab's key — what a page asks which tab is showing without
    /// reading a tab's display text.
    /// </summary>
    /// <remarks>
    /// The display text may be reworded or translated, so the key is the identity.
    /// </remarks>
    public string SelectedTabKey => selectedTabKey;

    /// <summary>Whether <paramref name="tabKey"/> is the tab on screen; always true on a page with no tabs.</summary>
    public bool this[string tabKey] => !HasTabs || string.Equals(tabKey, selectedTabKey, StringComparison.Ordinal);

    /// <summary>Puts the tab with that key on screen. Unknown keys are ignored.</summary>
    public void SelectTab(string tabKey)
    {
        // Reselecting the current tab or naming an undeclared key returns without raising change
        // notifications or calling OnTabSelected.
        if (string.Equals(tabKey, selectedTabKey, StringComparison.Ordinal)
            || !tabSpecs.Any(tab => string.Equals(tab.Key, tabKey, StringComparison.Ordinal)))
        {
            return;
        }

        selectedTabKey = tabKey;
        Notify(nameof(SelectedTab));
        Notify(nameof(SelectedTabKey));
        OnTabSelected(tabKey);
    }

    /// <summary>Called after another tab has been put on screen.</summary>
    protected virtual void OnTabSelected(string tabKey)
    {
    }

    /// <summary>
    /// Declares this page's tabs, once, before it registers a setting. A page with no
    /// tabs declares none and its strip stays hidden.
    /// </summary>
    /// <remarks>
    /// Declared rather than taken from the registered rows because a tab with no rows
    /// can still exist. The first tab is the one the page opens to.
    /// </remarks>
    protected void DeclareTabs(params SettingsTabSpec[] specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // A second call throws even if the first declared nothing, because the check is on
        // tabSpecs being empty; ReplaceTabs is the way to change tabs later.
        if (tabSpecs.Count > 0)
        {
            throw new InvalidOperationException("A page declares its tabs once.");
        }

        tabSpecs.AddRange(specs);
        // With no specs the selection becomes null, so the indexer treats every tab key as showing
        // because HasTabs is false.
        selectedTabKey = specs.Length > 0 ? specs[0].Key : null;
        RebuildTabs();
    }

    /// <summary>
    /// Replaces the registered tabs without forgetting the rows registered under them.
    /// The selected tab stays selected when it is still among them; otherwise the first
    /// tab is.
    /// </summary>
    protected void ReplaceTabs(params SettingsTabSpec[] specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // The selection is kept by key, so a page that re-declares the same tab with a new title
        // keeps its place; if the key is gone the first tab is chosen, or null when none remain.
        var keep = selectedTabKey;
        tabSpecs.Clear();
        tabSpecs.AddRange(specs);
        selectedTabKey = specs.Any(spec => string.Equals(spec.Key, keep, StringComparison.Ordinal))
            ? keep
            : (specs.Length > 0 ? specs[0].Key : null);
        // Rows are not checked against the new tabs; a row whose tab key has disappeared stays
        // registered but matches no visible tab.
        RebuildTabs();
        Notify(nameof(Tabs));
        Notify(nameof(HasTabs));
        Notify(nameof(SelectedTab));
        Notify(nameof(SelectedTabKey));
    }

    private void RebuildTabs() =>
        tabs = [.. tabSpecs.Select(spec =>
            new ChipOption(spec.Key, Localiser.Text(spec.Title), string.Empty, StatTone.Neutral))];

    /// <summary>Every setting this page carries, in the order the page lists them.</summary>
    public IReadOnlyList<SettingRowViewModel> Rows => rows;

    /// <summary>
    /// Registers one setting row. The caller keeps the returned row so a page that reads
    /// one value back at save time still has the handle; the list is the same rows, in
    /// the order they were added.
    /// </summary>
    /// <param name="spec">The row's identity, style and persistence contract.</param>
    /// <param name="isDirty">Whether the row's current value differs from the last saved
    /// one. Null means the row has no edit mechanism.</param>
    /// <param name="differsFromShipped">
    /// Whether the current value differs from what the setting shipped with — not from
    /// what this terminal last saved. The caller compares in the domain type and passes
    /// the answer; the row only asks. Null gives no Reset affordance at all.
    /// </param>
    /// <param name="reset">What the Reset affordance puts back — the shipped value,
    /// not the last saved one.</param>
    protected SettingRowViewModel RegisterSetting(
        SettingSpec spec,
        Func<bool>? isDirty = null,
        Func<bool>? differsFromShipped = null,
        Action? reset = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Ids are compared ordinally and must be unique per page, because RowOf and the
        // last-changed reader identify rows by id alone.
        if (rows.Any(row => string.Equals(row.Id, spec.Id, StringComparison.Ordinal)))
        {
            throw new ArgumentException($"'{spec.Id}' is registered twice on {Destination}.", nameof(spec));
        }

        // A row names its tab; an unknown key is a wiring error, not a silent row
        // that matches no tab and so can never be changed.
        var tab = spec.TabKey;
        // A null TabKey is allowed and places the row outside any tab.
        if (tab is not null
            && !tabSpecs.Any(candidate => string.Equals(candidate.Key, tab, StringComparison.Ordinal)))
        {
            throw new ArgumentException($"'{spec.Id}' names tab '{tab}', which {Destination} did not declare.", nameof(spec));
        }

        // The row gets Reevaluate as its callback, so each value change recomputes page-wide dirty
        // state and Save's availability.
        var row = new SettingRowViewModel(Localiser, spec, isDirty, differsFromShipped, reset, Reevaluate);
        rows.Add(row);
        return row;
    }

    /// <summary>The row with that id, or null — how a page reads one registered value.</summary>
    public SettingRowViewModel? RowOf(string id) =>
        rows.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Whether a setting's current value differs from the default its definition ships with.
    /// </summary>
    /// <remarks>
    /// A page does not carry its own copy of the default: it reads the definition's
    /// shipped default and compares here, where both sides are already typed.
    /// </remarks>
    public static bool DiffersFromShipped(
        TalroVia.Application.Settings.SettingDefinition definition,
        TalroVia.Application.Settings.SettingValue current)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // This compares with the value-equality operator, so it relies on SettingValue defining
        // equality for the typed value.
        return current != definition.ShippedDefault;
    }

    /// <summary>Editable state a page keeps that is not a registered row.</summary>
    protected virtual int OtherEditCount => 0;

    /// <summary>
    /// Whether a dialog is currently open over this page.
    /// </summary>
    /// <remarks>
    /// While one is up, Escape is left to the dialog and a revisit does not reload the page.
    /// </remarks>
    protected virtual bool IsDialogOpen => false;

    /// <summary>How many settings this page would change if saved now.</summary>
    /// <remarks>Page-level edits the rows do not carry count here.</remarks>
    public int DirtyCount => rows.Count(row => row.IsDirty) + OtherEditCount;

    /// <summary>True when <see cref="DirtyCount"/> is positive.</summary>
    public bool IsDirty => DirtyCount > 0;

    /// <summary>True while a save is running.</summary>
    public bool IsBusy => busy;

    /// <summary>Save is live when there is something to save and nothing running.</summary>
    public bool CanSave => HasSave && IsDirty && !busy;

    /// <summary>Cancel discards what was edited. There is nothing to discard of a read.</summary>
    public bool CanCancel => HasSave && IsDirty && !busy;

    /// <summary>True on a page with something to save.</summary>
    public bool ShowUnsaved => HasSave && IsDirty;

    /// <summary>What the last save said, in the page's own words.</summary>
    public string Status => status;

    /// <summary>True when there is something to show.</summary>
    public bool HasStatus => status.Length > 0;

    /// <summary>The shared tone the host restyles the status with.</summary>
    public InlineNoticeTone StatusTone => statusTone;

    /// <summary>
    /// Recomputes dirty state, Save's liveness, and the page's resolved text.
    /// </summary>
    /// <remarks>
    /// Called by every row when its value changes, and by the page after it
    /// saves or cancels. This is what keeps Save's empty-versus-filled choice
    /// made here and never in the host under it.
    /// </remarks>
    public void Reevaluate()
    {
        // Every row change and every save, cancel or load passes through here, so a quiet load
        // compares this counter before and after its read to detect an intervening edit.
        editEpoch++;
        foreach (var row in rows)
        {
            row.Reevaluate();
        }

        Notify(nameof(DirtyCount));
        Notify(nameof(IsDirty));
        Notify(nameof(CanSave));
        Notify(nameof(CanCancel));
        Notify(nameof(ShowUnsaved));
        // LeaveBarCount depends on DirtyCount, so it is re-raised with it even when the held leave
        // itself has not changed.
        Notify(nameof(LeaveBarCount));
        // Recomputed on every evaluation because the unsaved count and the changed-settings count
        // both follow the rows' current state.
        ResolveLastChanged();
        Notify(nameof(LastChangedLine));
        Notify(nameof(UnsavedCountText));

        // A held leave releases itself the moment the last edit is undone.
        if (heldLeave is not null && !IsDirty)
        {
            ReleaseHeldLeave();
        }
    }

    /// <summary>
    /// How many unsaved changes are parked behind the leave bar right now — the
    /// same count <see cref="DirtyCount"/> holds, but only while a leave is held.
    /// </summary>
    public int LeaveBarCount => heldLeave is null ? 0 : DirtyCount;

    // ==========================================================
    //  Save / Cancel
    // ==========================================================

    /// <summary>
    /// Saves what the rows hold. The page's own <see cref="SaveCoreAsync"/> does the
    /// save; the answer is kept as the page's status. Returns true when nothing was
    /// refused and nothing is left unsaved.
    /// </summary>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Also returns false on a display-only page, a clean page, or while a save is already
        // running, so a second press cannot start an overlapping save.
        if (!CanSave)
        {
            return false;
        }

        // busy is set before awaiting so CanSave and CanCancel go false for the save's whole
        // duration; the finally clears it even when SaveCoreAsync throws, and the exception still
        // propagates.
        busy = true;
        NotifyBusy();

        SettingsSaveResult result;
        try
        {
            result = await SaveCoreAsync(cancellationToken);
        }
        finally
        {
            busy = false;
            NotifyBusy();
        }

        // A licence lock takes precedence; a permission refusal with nothing applied reads as a
        // full refusal; otherwise the Refused count is shown in plural form, for example 2 refused
        // of 5.
        if (result.AnyRefused)
        {
            // The text says why: a licence lock, a refusal of everything, or how
            // many were refused.
            SetStatus(
                result.LicenceLocked
                    ? Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : result.NotPermitted && result.Applied == 0
                        ? Localiser.Text(SetupStringKeys.FrameSaveRefused)
                        : Localiser.Plural(SetupStringKeys.FrameSavePartial, result.Refused, null),
                InlineNoticeTone.Warning);
        }
        else if (!Announce(Localiser.Text(SetupStringKeys.FrameSaved)))
        {
            SetStatus(Localiser.Text(SetupStringKeys.FrameSaved), InlineNoticeTone.Positive);
        }
        else
        {
            // The notification is the page's single acknowledgement, so the
            // inline line is cleared rather than repeating it.
            SetStatus(string.Empty, InlineNoticeTone.Positive);
        }

        Reevaluate();
        // True only when nothing was refused and every row now reads clean, which
        // SaveAndLeaveAsync relies on to continue the leave it held.
        return !result.AnyRefused && !IsDirty;
    }

    /// <summary>Throws away everything a row holds, back to what the last read gave it.</summary>
    public void Cancel()
    {
        if (!CanCancel)
        {
            return;
        }

        DiscardCore();
        SetStatus(string.Empty, InlineNoticeTone.Positive);
        Reevaluate();
    }

    /// <summary>
    /// Escape: the obstacle to leaving if there is one, otherwise the page's
    /// own Cancel. Returns whether it did anything.
    /// </summary>
    /// <remarks>
    /// A dialog open over the page answers Escape itself, so the page does nothing then.
    /// </remarks>
    public bool Escape()
    {
        if (IsDialogOpen)
        {
            return false;
        }

        // A held leave takes Escape before Cancel, so the first press dismisses the leave bar and
        // keeps the edits; only a later press discards them.
        if (IsLeaveBlocked)
        {
            StayHere();
            return true;
        }

        if (CanCancel)
        {
            Cancel();
            return true;
        }

        return false;
    }

    /// <summary>Tells the operator what the save said, through the navigator's notifier.</summary>
    /// <returns>True when there was a notifier to tell.</returns>
    /// <remarks>
    /// A page without a navigator shows the line in its own strip instead.
    /// </remarks>
    protected bool Announce(string text)
    {
        var notifier = navigator?.Notifier;
        if (notifier is null)
        {
            return false;
        }

        notifier.Info(text);
        return true;
    }

    private void SetStatus(string text, InlineNoticeTone tone)
    {
        status = text;
        statusTone = tone;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
        Notify(nameof(StatusTone));
    }

    private void NotifyBusy()
    {
        Notify(nameof(IsBusy));
        Notify(nameof(CanSave));
        Notify(nameof(CanCancel));
    }

    // ==========================================================
    //  Load
    // ==========================================================

    /// <summary>
    /// True while the page is being read and nothing can be shown yet. The host reads this
    /// instead of keeping its own flag.
    /// </summary>
    public bool IsLoading => loading;

    /// <summary>
    /// True when the page has something to show. False while it loads, when the load
    /// failed, and while an obstacle stands in its place.
    /// </summary>
    public bool ShowsBody => !loading && !loadFailed && clientNotice is null;

    /// <summary>
    /// True once a load has run longer than <see cref="LoaderDelay"/> and is still running.
    /// </summary>
    public bool ShowsLoader => showsLoader;

    /// <summary>Whether the page is showing its content rather than one of its own obstacles.</summary>
    public bool ShowsPage => clientNotice is null;

    /// <summary>Whether an obstacle is showing in place of the page.</summary>
    public bool HasClientNotice => clientNotice is not null;

    /// <summary>The obstacle's mark.</summary>
    public Symbol ClientGlyph => clientNotice?.Glyph ?? Symbol.Globe;

    /// <summary>The obstacle's name.</summary>
    public string ClientHeading => clientNotice?.Heading ?? string.Empty;

    /// <summary>What the operator is waiting on, in the page's own words.</summary>
    public string ClientText => clientNotice?.Text ?? string.Empty;

    /// <summary>
    /// Declares when this page may be read here, and what to show in its place when not.
    /// </summary>
    /// <remarks>
    /// Checked at the moment a load begins, so every visit reads it afresh.
    /// </remarks>
    public void RequireMasterPc(Func<bool> originates, SetupClientNotice notice)
    {
        ArgumentNullException.ThrowIfNull(originates);
        ArgumentNullException.ThrowIfNull(notice);
        originatesHere = originates;
        pendingNotice = notice;
    }

    /// <summary>
    /// Loads a page from a synchronous read: reads it, fills the rows, and settles dirty state.
    /// </summary>
    /// <remarks>
    /// Runs through <see cref="LoadPageAwaitingAsync{TValue}"/>, so it shares the
    /// generation, loader and obstacle handling.
    /// </remarks>
    protected Task LoadPageAsync<TValue>(
        Func<TValue> read,
        Action<TValue> apply,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        return this.LoadPageAwaitingAsync(() => Task.FromResult(read()), apply, cancellationToken);
    }

    /// <summary>
    /// Loads a page that has no reader to offer.
    /// </summary>
    /// <remarks>The void sibling of <see cref="LoadPageAwaitingAsync{TValue}"/>, so the page still
    /// gets its obstacle decided and its dirty state settled.</remarks>
    protected Task LoadPageAsync(CancellationToken cancellationToken = default) =>
        LoadPageAsync(() => 0, _ => { }, cancellationToken);

    /// <summary>
    /// Loads a page from an asynchronous read.
    /// </summary>
    protected async Task LoadPageAwaitingAsync<TValue>(
        Func<Task<TValue>> read,
        Action<TValue> apply,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(apply);

        // Each load takes a new generation number; any await that finds a higher one belongs to a
        // superseded load and drops its result, so a slow earlier read never overwrites a later
        // one.
        var mine = ++loadGeneration;
        // Captured now so a RequireMasterPc call made while this read runs does not change the
        // decision for it.
        var originates = originatesHere;

        // A revisit of a page whose values are already on screen reloads them quietly,
        // without the loader.
        var quiet = revisiting && !loading && !loadFailed;

        // Taken before the read awaits: an edit made while the read runs must not be
        // overwritten by a quiet load.
        var epoch = editEpoch;

        // Cleared before the read so ShowsBody can come back once this load succeeds; a failure
        // below sets it again.
        loadFailed = false;

        // A failure shown by an earlier load clears as this one begins.
        if (showingLoadFailure)
        {
            showingLoadFailure = false;
            SetStatus(string.Empty, InlineNoticeTone.Positive);
        }

        if (!quiet)
        {
            SetLoading(true);
            // Not awaited: the loader appears only if this same generation is still loading after
            // LoaderDelay, so a read that finishes in, say, 150 ms never flashes the loader.
            _ = IndicateAsync(mine);
        }

        try
        {
            // Off the UI thread. Whether the page may be read here is decided before
            // the read runs, so a terminal that has no business on the page never reads it.
            var (owned, state) = await Task.Run(async () =>
                originates is null || originates()
                    ? (true, await read())
                    : (false, default(TValue)), cancellationToken).ConfigureAwait(true);

            // A newer load has started; its own finally owns the loading flags, so this one leaves
            // everything untouched.
            if (mine != loadGeneration)
            {
                return;
            }

            // A quiet reload applies only if nothing changed since it began: editEpoch moves on
            // every Reevaluate, so an edit made during the read, even one already undone, discards
            // the reloaded values.
            if (quiet && (epoch != editEpoch || IsDirty || busy || IsDialogOpen))
            {
                // An edit, an open dialog or a save outranks a quiet reload.
                return;
            }

            // The notice comes from pendingNotice, which is null unless RequireMasterPc set it;
            // owned is only false when an origin check was given and returned false.
            if (!owned)
            {
                SetClientNotice(pendingNotice);
                return;
            }

            // Cleared before apply so a terminal that now owns the page loses an obstacle shown by
            // an earlier load.
            SetClientNotice(null);
            apply(state);
            // Reevaluate recomputes dirty state against the values just applied, and bumps
            // editEpoch, so a quiet load still in flight will see the change and skip itself.
            Reevaluate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the newest load reports its failure.
            if (mine == loadGeneration)
            {
                loadFailed = true;
                showingLoadFailure = true;
                SetStatus(Localiser.Text(SetupStringKeys.FrameLoadFailed), InlineNoticeTone.Warning);
            }
        }
        finally
        {
            // A newer load clears the loader state itself.
            if (mine == loadGeneration)
            {
                // A quiet load never set loading, so it only re-raises ShowsBody, which loadFailed
                // may have changed.
                if (quiet)
                {
                    Notify(nameof(ShowsBody));
                }
                else
                {
                    SetLoading(false);
                }
            }
        }
    }

    private void SetLoading(bool value)
    {
        loading = value;
        if (!value && showsLoader)
        {
            showsLoader = false;
            Notify(nameof(ShowsLoader));
        }

        Notify(nameof(IsLoading));
        Notify(nameof(ShowsBody));
    }

    /// <summary>
    /// Shows the page's own wait, but only once the read has proved that it is one.
    /// </summary>
    private async Task IndicateAsync(int mine)
    {
        await Task.Delay(LoaderDelay).ConfigureAwait(true);
        if (mine == loadGeneration && loading && !showsLoader)
        {
            showsLoader = true;
            Notify(nameof(ShowsLoader));
        }
    }

    private void SetClientNotice(SetupClientNotice? notice)
    {
        clientNotice = notice;
        Notify(nameof(HasClientNotice));
        Notify(nameof(ShowsPage));
        Notify(nameof(ShowsBody));
        Notify(nameof(ClientGlyph));
        Notify(nameof(ClientHeading));
        Notify(nameof(ClientText));
    }

    // ==========================================================
    //  The leave gate
    // ==========================================================

    /// <summary>
    /// Holds a refused leave, for the dialog to be put in front of it.
    /// </summary>
    internal void HoldLeave(NavigationDestination destination)
    {
        heldLeave = destination;
        NotifyLeave();
    }

    /// <summary>
    /// Drops the held leave — the user chose to keep editing.
    /// </summary>
    public void StayHere()
    {
        heldLeave = null;
        NotifyLeave();
    }

    /// <summary>
    /// Discards the edits, frees the leave, and lets it continue.
    /// </summary>
    public void DiscardAndLeave()
    {
        // This does not check CanCancel: the discard and the leave's release run even while a save
        // is busy. The release happens through Reevaluate once the page is no longer dirty.
        DiscardCore();
        SetStatus(string.Empty, InlineNoticeTone.Positive);
        Reevaluate();
    }

    /// <summary>
    /// Saves first and then completes the held leave only when the save succeeds.
    /// </summary>
    public async Task SaveAndLeaveAsync(CancellationToken cancellationToken = default)
    {
        // The hold is dropped before the save, so a question the page's own save asks is the one
        // on top and can be answered; the leave continues only when the save left the page clean,
        // and a declined question or a refusal stays on the page with what was typed.
        var held = heldLeave;
        StayHere();

        if (await SaveAsync(cancellationToken) && held is not null)
        {
            navigator?.Continue(held.Value);
        }
    }

    private void ReleaseHeldLeave()
    {
        var held = heldLeave;
        heldLeave = null;
        NotifyLeave();
        // The hold is cleared and notified before Continue, so the page already reads as unblocked
        // when navigation proceeds.
        if (held is not null)
        {
            navigator?.Continue(held.Value);
        }
    }

    private void NotifyLeave()
    {
        Notify(nameof(IsLeaveBlocked));
        Notify(nameof(LeaveBarCount));
        Notify(nameof(UnsavedCountText));
    }

    // ==========================================================
    //  Lifecycle
    // ==========================================================

    /// <summary>True when the page exposes a host-known refresh operation.</summary>
    public bool RefreshesWhenShown => refreshWhenShown is not null;

    /// <summary>Registers a refresh the host may run when the operator returns to the page.</summary>
    protected void RefreshWhenShown(Func<Task> refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        if (refreshWhenShown is not null)
        {
            throw new InvalidOperationException($"{Destination} registered its refresh twice.");
        }

        refreshWhenShown = refresh;
    }

    /// <summary>
    /// Follows the page being shown: on a revisit refreshes a page that holds nothing
    /// unsaved, then takes the arrival a link left waiting, then calls <see cref="OnShown"/>.
    /// </summary>
    public void OnShownByHost(bool firstTime)
    {
        // The first showing is left to the page's own initial load; only later showings refresh.
        if (!firstTime)
        {
            RefreshIfClean();
        }

        ApplyPendingArrival();
        OnShown(firstTime);
    }

    void IPageLifecycle.OnShown(bool firstTime) => OnShownByHost(firstTime);

    void IPageLifecycle.OnHidden() => OnHiddenByHost();

    /// <summary>
    /// Called after the page has been shown and its arrival taken. Override this rather
    /// than <see cref="OnShownByHost"/>.
    /// </summary>
    protected virtual void OnShown(bool firstTime)
    {
    }

    // ==========================================================
    //  The revisit refresh
    // ==========================================================

    /// <summary>Reloads a page already shown, when there is nothing to put at risk.</summary>
    /// <remarks>
    /// Nothing unsaved, no save running, no dialog open and no leave held.
    /// </remarks>
    private void RefreshIfClean()
    {
        // The refresh runs only when nothing could be overwritten and no leave is pending;
        // otherwise the page keeps what it shows until the next revisit.
        if (refreshWhenShown is { } refresh && !IsDirty && !busy && !IsDialogOpen && heldLeave is null)
        {
            // revisiting is true only while refresh runs synchronously up to its first await,
            // which is when LoadPageAwaitingAsync reads it to choose a quiet load; it is reset
            // straight after.
            revisiting = true;
            try
            {
                // Not awaited: the host's show call returns at once, and any load failure is
                // reported through the page's status, not through this task.
                _ = refresh();
            }
            finally
            {
                revisiting = false;
            }
        }
    }

    /// <summary>
    /// Takes a pending arrival waiting for this page, even without a host switch.
    /// </summary>
    public void ApplyPendingArrival()
    {
        // Attach runs on every show, so a page that was detached when it was hidden rejoins the
        // navigator before it takes a waiting arrival.
        navigator?.Attach(this);
        if (navigator?.TakeArrival(Destination) is { } arrival)
        {
            Arrive(arrival);
        }
    }

    /// <summary>Detaches the page from the navigator when the operator leaves it.</summary>
    public void Leave()
    {
        navigator?.Detach(this);
    }

    /// <summary>Ends in-page step modes when the hosted page leaves the visible tree.</summary>
    /// <remarks>
    /// Calls <see cref="Leave"/>, then ends the step through <see cref="EndInPageStep"/>.
    /// </remarks>
    public void OnHiddenByHost()
    {
        // The page detaches first, so a leave released after this point no longer reaches a
        // navigator tied to this page.
        Leave();
        stepEnding.Hidden(IsOperationRunning, EndInPageStep);
    }

    /// <summary>
    /// Whether the page may be shown again after it was hidden.
    /// </summary>
    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    /// <summary>True while the page has an in-page step running.</summary>
    protected virtual bool IsOperationRunning => false;

    /// <summary>
    /// Ends the page's in-place step when the page is hidden.
    /// </summary>
    protected virtual void EndInPageStep()
    {
    }

    /// <summary>
    /// Acts on one arrival: the tab first, so that a row behind it is already on screen,
    /// then the highlight.
    /// </summary>
    public void Arrive(SettingsArrival arrival)
    {
        ArgumentNullException.ThrowIfNull(arrival);

        // The tab is selected before the row is highlighted so the row is on screen when the
        // highlight lands; an unknown tab key is ignored by SelectTab, though OnArrivedAtTab is
        // still called with it.
        if (arrival.TabKey is { } tabKey)
        {
            SelectTab(tabKey);
            OnArrivedAtTab(tabKey);
        }

        // A row id that matches no registered row is ignored.
        if (arrival.RowId is { } rowId && RowOf(rowId) is { } row)
        {
            row.Highlight();
        }
    }

    /// <summary>Hook for a page that must load its own tab's rows on arrival.</summary>
    protected virtual void OnArrivedAtTab(string tabKey)
    {
    }

    /// <summary>
    /// Resolves the page's own text and every row's.
    /// </summary>
    /// <remarks>
    /// Runs once when the page initialises, and again whenever the culture changes. It
    /// never registers key definitions — the constructor does that, once, and
    /// <see cref="PageKeys"/> holds what it gave back.
    /// </remarks>
    protected override void Resolve()
    {
        Title = Localiser.Text(titleKey);
        CancelText = Localiser.Text(SetupStringKeys.FrameCancel);
        SaveText = Localiser.Text(SetupStringKeys.FrameSave);
        EscapeKey = Localiser.Text(SetupStringKeys.FrameKeyEscape);
        // Read from the keys set with Save even on a page without Save; SaveKey hides the label
        // there.
        saveKeyLabel = keysWithSave.Label(SalesCommand.PageSave);
        UnsavedText = Localiser.Text(SetupStringKeys.FrameUnsaved);
        UnsavedNote = Localiser.Text(SetupStringKeys.FrameUnsavedNote);
        LeaveBlockedText = Localiser.Text(SetupStringKeys.FrameLeaveBlocked);
        DiscardText = Localiser.Text(SetupStringKeys.FrameDiscard);
        SaveAndLeaveText = Localiser.Text(SetupStringKeys.FrameSaveAndLeave);
        LeaveTitle = Localiser.Text(CommonStringKeys.UnsavedChangesTitle);
        LeaveConsequence = Localiser.Text(CommonStringKeys.UnsavedChangesConsequence);
        LeaveKeepText = Localiser.Text(CommonStringKeys.UnsavedChangesKeep);
        TabsName = Localiser.Text(SetupStringKeys.FrameTabsName);
        // Tabs are rebuilt here so their titles follow a culture change.
        RebuildTabs();

        foreach (var row in rows)
        {
            row.Refresh();
        }

        ResolveLastChanged();
    }

    /// <summary>
    /// The unsaved count's words and the last-changed line: a display-only page's
    /// footnote, else the reader's reference, else a count of changed settings, else
    /// the shipped wording.
    /// </summary>
    private void ResolveLastChanged()
    {
        // For example 3 dirty rows plus 1 page-level edit give a count of 4.
        UnsavedCountText = Localiser.Plural(SetupStringKeys.FrameUnsavedCount, DirtyCount, null);

        if (!HasSave)
        {
            // A display-only page's footnote rides the same line.
            LastChangedLine = DisplayOnlySubtitle;
            return;
        }

        var ids = rows.Select(row => row.Id).ToArray();
        var reference = LastChangedReader?.Invoke(ids);
        // Only a non-empty reference wins; null or an empty string falls through to the row
        // counts.
        if (reference is { Length: > 0 } )
        {
            LastChangedLine = reference;
            return;
        }

        var changed = rows.Count(row => row.IsChanged);
        // A page with no rows shows no line; one with rows that all match their shipped value
        // shows the shipped wording.
        LastChangedLine = rows.Count == 0
            ? string.Empty
            : changed == 0
                ? Localiser.Text(SetupStringKeys.FrameProvenanceShipped)
                : Localiser.Plural(SetupStringKeys.FrameProvenanceChanged, changed, null);
    }

    /// <summary>
    /// Resolves everything once; a page calls this last in its constructor.
    /// </summary>
    protected void Initialise()
    {
        Resolve();
        // Resolve already ends with ResolveLastChanged, so this second call recomputes the same
        // values.
        ResolveLastChanged();
    }
}
