using System.Runtime.CompilerServices;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The shortcut-key guide: every key the operator can press, grouped, with a search box.
///
/// This is not documentation. It is the current bindings, so it reads the map rather than owning
/// it, and a binding someone's role cannot use never appears — there is no point listing a key
/// that will refuse.
/// </summary>
public sealed class ShortcutGuideViewModel : LocalisedViewModel
{
    private readonly ShortcutMap map;
    private readonly ShortcutGuideContext context;
    private IPermissionSet permissions;
    private SalesCommandGroup? selected;

    /// <summary>Back-compatible constructor for the counter: defaults the context to <see cref="ShortcutGuideContext.Counter"/>.</summary>
    public ShortcutGuideViewModel(ILocaliser localiser, ShortcutRouter router, IPermissionSet permissions)
        : this(localiser, MapOf(router), permissions, ShortcutGuideContext.Counter) { }

    public ShortcutGuideViewModel(ILocaliser localiser, ShortcutMap map, IPermissionSet permissions, ShortcutGuideContext context)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(context);
        Localiser = localiser;
        this.map = map;
        this.permissions = permissions;
        this.context = context;
        // The table is built before Resolve, because Resolve assigns Groups from it and lays it
        // out.
        all = Generate();
        Resolve();
    }

    private static ShortcutMap MapOf(ShortcutRouter router)
    {
        ArgumentNullException.ThrowIfNull(router);
        return router.Map;
    }

    public ILocaliser Localiser { get; }

    private string GuideTitle { get; set; } = string.Empty;
    private string EditTitle { get; set; } = string.Empty;
    public string ChangeKeysLabel { get; private set; } = string.Empty;
    public string DoneLabel { get; private set; } = string.Empty;
    public string EditHint { get; private set; } = string.Empty;
    private string ChangedRailName { get; set; } = string.Empty;

    public string Title => isEditing ? EditTitle : GuideTitle;

    private bool CanEdit => map.Editing is not null && ShortcutEditing.MayEdit(permissions);

    public Func<bool>? IsOnScreen { get; set; }

    public bool IsEditing => isEditing;
    public bool ShowsChangeKeys => !isEditing && CanEdit;
    public bool ShowsPlainFooter => !isEditing;
    public bool ShowsGuideHints => !isEditing && !IsSearching;
    public bool ShowsSearchHints => !isEditing && IsSearching;

    private bool EditorBusy => editor is { IsCapturing: true } or { HasClash: true };
    public bool ShowsFooterCancel => isEditing && EditorBusy;
    public bool ShowsFooterRestore => isEditing && !EditorBusy && editor is { HasUnsavedEdits: true };
    public bool ShowsFooterHint => isEditing && !EditorBusy && editor is not { HasUnsavedEdits: true };
    public bool ShowsDone => isEditing && editor is not { HasUnsavedEdits: true };
    public bool ShowsSave => isEditing && editor is { HasUnsavedEdits: true };
    public bool IsCapturing => editor is { IsCapturing: true };
    public ShortcutEditorViewModel? Editor => editor;

    public event EventHandler<StatusAlert>? Saved;

    public string ScopeText { get; private set; } = string.Empty;

    public string EmptyMessage { get; private set; } = string.Empty;

    private string AllText { get; set; } = string.Empty;

    public string RailName { get; private set; } = string.Empty;

    public string SearchPlaceholder { get; private set; } = string.Empty;

    public string CountText { get; private set; } = string.Empty;

    public string ClearLabel { get; private set; } = string.Empty;

    public string CloseLabel { get; private set; } = string.Empty;

    public string HintChooseGroup { get; private set; } = string.Empty;

    public string HintScroll { get; private set; } = string.Empty;

    public string HintType { get; private set; } = string.Empty;

    public string HintClear { get; private set; } = string.Empty;

    public string HintGroups { get; private set; } = string.Empty;

    /// <summary>The escape key, which is the thing the clear-it hint is about.</summary>
    public string EscKey { get; private set; } = string.Empty;

    /// <summary>Page the other way.</summary>
    public string PageUpKey { get; private set; } = string.Empty;

    public string PageDownKey { get; private set; } = string.Empty;

    /// <inheritdoc cref="SalesViewModel.UpArrowGlyph"/>
    public static string UpGlyph => SalesViewModel.UpArrowGlyph;

    /// <inheritdoc cref="SalesViewModel.DownArrowGlyph"/>
    public static string DownGlyph => SalesViewModel.DownArrowGlyph;

    public string TabKey { get; private set; } = string.Empty;

    public string NoResultTitle { get; private set; } = string.Empty;

    public string NoResultHint { get; private set; } = string.Empty;

    public IReadOnlyList<ShortcutGuideGroupViewModel> Groups { get; private set; } = [];

    public IReadOnlyList<ShortcutGuideRailItem> Rail { get; private set; } = [];

    public IReadOnlyList<ShortcutGuideBlock> LeftColumn { get; private set; } = [];

    public IReadOnlyList<ShortcutGuideBlock> RightColumn { get; private set; } = [];

    private IReadOnlyList<ShortcutGuideGroupViewModel> all = [];

    private string query = string.Empty;

    public bool IsEmpty => all.Count == 0;

    public bool IsSearching => query.Length > 0;

    public bool ShowsNoResult => IsSearching && LeftColumn.Count == 0 && RightColumn.Count == 0;

    public bool ShowsList => !IsEmpty && !ShowsNoResult;

    /// <summary>The keys themselves, which is all a reader comes for.</summary>
    public bool ShowsPlainList => ShowsList && !isEditing;

    public bool ShowsEditList => ShowsList && isEditing;

    public bool ShowsCount => !IsSearching;

    public string Query
    {
        get => query;
        set
        {
            // A null query counts as cleared. Equal text returns early so typing the same value
            // does no relayout.
            string next = value ?? string.Empty;
            if (string.Equals(query, next, StringComparison.Ordinal))
                return;
            query = next;
            Layout();
            NarrowEditor();
        }
    }

    /// <summary>The group the page has moved to, or null to show them in order.</summary>
    public SalesCommandGroup? SelectedGroup
    {
        get => selected;
        set
        {
            if (selected == value)
                return;
            selected = value;
            // Choosing a group leaves the changed-only view.
            changedOnly = false;
            Layout();
            NarrowEditor();
        }
    }

    private ShortcutEditorViewModel? editor;
    private bool isEditing;
    private bool changedOnly;

    /// <summary>
    /// Narrow to what changed. A laundry manager has fourteen actions and changes two of them, and
    /// confirming the second half of that sentence used to mean trusting the toast.
    /// </summary>
    public void SelectChanged()
    {
        if (!isEditing)
            return;
        // These fields are set directly, not through SelectedGroup, so changed-only is not reset
        // straight away and the layout runs only once.
        selected = null;
        changedOnly = true;
        Layout();
        NarrowEditor();
    }

    /// <summary>
    /// Push this page's term, group and filter into the editor.
    /// </summary>
    private void NarrowEditor()
    {
        if (editor is null || !isEditing)
            return;
        editor.Query = query;
        // The editor gets the same id the rail and sections use, so both filter on one value.
        editor.GroupId = selected is SalesCommandGroup group ? GroupId(group) : null;
        editor.Filter = changedOnly ? ShortcutEditFilter.Changed : ShortcutEditFilter.All;
    }

    /// <summary>
    /// A stable id per group, so the editor can filter by it and the rail can name it.
    ///
    /// The enum's number, prefixed — the enum may grow, and an id that changed with it would
    /// strand a filter someone had set a moment before.
    /// </summary>
    private static string GroupId(SalesCommandGroup group) => "g" + (int)group;

    public void RebuildFor(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        this.permissions = permissions;
        // The fields are reset directly to skip two separate layouts; Refresh then rebuilds once
        // for the new permissions.
        query = string.Empty;
        selected = null;
        changedOnly = false;

        // A new sign-in may be a different person.
        Abandon();
        all = Generate();
        Refresh();
    }

    /// <summary>
    /// The keys changed somewhere else since we built. Rebuild the table and, if we were editing,
    /// rebuild the editor's list too.
    ///
    /// Abandoning an edit because someone else saved one would be worse: two people at the same
    /// till should not be able to eat each other's work by saving at the same moment.
    /// </summary>
    public void RebuildFromMap()
    {
        all = Generate();
        Refresh();
        if (isEditing)
            editor?.Rebuild();
    }

    /// <summary>Drop an edit in progress without saying it failed. For logout, which is not the operator's word to spend.</summary>
    public void Abandon()
    {
        editor?.Abandon();
        isEditing = false;
        Notify(string.Empty);
    }

    public void BeginEditing()
    {
        // Both checks are needed. Beginning twice would restart the editor's session, and a role
        // without permission, or a map with no editing, never gets an editor.
        if (!CanEdit || isEditing)
            return;
        // The editor is created once and reused, so these handlers are attached only once however
        // often editing begins.
        if (editor is null)
        {
            editor = new ShortcutEditorViewModel(
                Localiser,
                map.Editing!,
                EditorSections)
            {
                IsOnScreen = () => IsOnScreen?.Invoke() ?? true,
            };
            editor.Saved += OnEditorSaved;
            editor.Left += (_, _) => EndEditing();
            editor.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ShortcutEditorViewModel.IsCapturing) or nameof(ShortcutEditorViewModel.ChangedCount))
                    NotifyEditorState();
                else if (e.PropertyName is nameof(ShortcutEditorViewModel.HasClash)
                    or nameof(ShortcutEditorViewModel.HasUnsavedEdits)
                    or nameof(ShortcutEditorViewModel.CanSaveNow)
                    or nameof(ShortcutEditorViewModel.UnsavedText))
                {
                    // Every footer mode, not only IsCapturing: the three modes are the escape
                    // contract, and each flag must move the moment the user can act on it.
                    Notify(nameof(ShowsFooterCancel));
                    Notify(nameof(ShowsFooterRestore));
                    Notify(nameof(ShowsFooterHint));
                    Notify(nameof(ShowsDone));
                    Notify(nameof(ShowsSave));
                }
            };
        }

        isEditing = true;
        // The editor starts from where the current bindings differ from the defaults.
        editor.Begin(ShortcutOverlay.DeparturesOf(map.Bindings));
        NarrowEditor();
        Layout();
    }

    public void EndEditing()
    {
        if (!isEditing)
            return;
        editor?.Abandon();
        isEditing = false;
        changedOnly = false;
        Layout();
    }

    /// <summary>
    /// Escape in edit mode: whatever the editor's contract says, then the search (a half-typed
    /// key must not retarget this page's own filter), then the edit itself.
    /// </summary>
    public bool HandleEscape()
    {
        // Outside editing, Escape only clears the search. A false result lets the caller close the
        // guide.
        if (!isEditing || editor is null)
            return ClearQuery();
        if (editor.HandleEscape())
            return true;
        if (ClearQuery())
            return true;
        // Escape is always consumed in edit mode. The editor may decline to leave, for instance
        // while edits are unsaved.
        if (editor.RequestLeave())
            EndEditing();
        return true;
    }

    private void OnEditorSaved(object? sender, int count)
    {
        EndEditing();
        // The count is raised to at least one so the toast never reads as zero keys saved.
        Saved?.Invoke(this, new StatusAlert(Localiser.Plural(KeyboardStringKeys.EditSavedToast, Math.Max(count, 1), null), StatusAlertSeverity.Info));
    }

    private void NotifyEditorState()
    {
        // After the last change is reverted the changed-only filter would show nothing, so it
        // falls back to all entries and tells the editor so.
        if (changedOnly && editor is { ChangedCount: 0 })
        {
            changedOnly = false;
            NarrowEditor();
        }

        Notify(nameof(IsCapturing));
        Layout();
    }

    /// <summary>
    /// The guide's own groups, adapted. Nothing is re-decided: the editor offers exactly what the
    /// page printed.
    /// </summary>
    private IReadOnlyList<ShortcutEditSection> EditorSections()
        => [.. all.Select(group => new ShortcutEditSection(GroupId(group.Group), () => group.Heading, group.Icon,
            [.. group.Entries.Select(EditEntryFor)]))];

    private ShortcutEditEntry EditEntryFor(ShortcutGuideEntryViewModel entry)
    {
        // A tender row carries the method and is placed at the counter.
        if (entry.Method is { } method)
            return new ShortcutEditEntry(SalesCommand.None, () => entry.Name, () => Localiser.Text(KeyboardStringKeys.PlaceCounter), ShortcutEditKind.Method, Method: method);

        // Two kinds share the no-command shape and a place, and must not collapse into one row.
        // A custom entry has a single key by contract, so its chord is already bound; offering
        // Change on it would let someone add a second key they never asked for.
        if (entry.Command == SalesCommand.None || entry.Command == SalesCommand.ShortcutGuide)
            return new ShortcutEditEntry(entry.Command, () => entry.Name, () => Localiser.Text(KeyboardStringKeys.PlaceEverywhere), ShortcutEditKind.Fixed, FixedChord: entry.Chord);

        return new ShortcutEditEntry(entry.Command, () => entry.Name, () => ShortcutPlaceText.OfCommand(Localiser, entry.Command), ShortcutEditKind.Command);
    }

    /// <summary>
    /// Clear the query, reporting whether there was one — so Escape can mean "leave the guide"
    /// once there is nothing left to clear rather than being swallowed always.
    /// </summary>
    public bool ClearQuery()
    {
        if (query.Length == 0)
            return false;
        Query = string.Empty;
        return true;
    }

    public void SelectNextGroup() => Step(1);

    public void SelectPreviousGroup() => Step(-1);

    private void Step(int by)
    {
        // Slot 0 is null, meaning "every group", so stepping back from the first group returns to
        // the unfiltered view and stepping forward from "all" lands on the first group.
        List<SalesCommandGroup?> order = [null, .. all.Select(group => (SalesCommandGroup?)group.Group)];
        // IndexOf gives -1 when the selected group has no entries left after a rebuild; Max(0, …)
        // treats that as "all". The clamp stops at either end rather than wrapping, so with three
        // groups the order has four slots and Step(1) from the last one stays there.
        int at = Math.Clamp(Math.Max(0, order.IndexOf(selected)) + by, 0, order.Count - 1);
        SelectedGroup = order[at];
    }

    private IReadOnlyList<ShortcutGuideGroupViewModel> Generate()
    {
        IReadOnlyList<ShortcutBinding> bindings = map.Bindings;
        List<(SalesCommandGroup Group, ShortcutGuideEntryViewModel Entry)> entries = [];

        if (context.Scope == ShortcutGuideScope.Counter)
        {
            // No profile filter here. A custom command bound to Enter still runs from every page,
            // so the counter's own helper must not hide it the way the router does when another
            // page owns Enter.
            foreach (ShortcutBinding binding in bindings)
            {
                if (binding.Scope is not (ShortcutScope.Counter or ShortcutScope.Everywhere))
                    continue;

                // Fixed only because the router runs them while nobody is signed in. Everything
                // else reads as what it is: a key someone's role refuses.
                if (ShortcutProfile.IsPerformedByNothing(binding.Command))
                    continue;

                if (binding.RequiredPermission is { } needed && !permissions.Has(needed))
                    continue;

                entries.Add((binding.Group, new ShortcutGuideEntryViewModel(Localiser, binding)));
            }

            foreach (TenderShortcut method in map.Tender)
            {
                // Credit-account tender needs the credit permission; every other tender needs the
                // ordinary sale permission.
                PermissionKey needed = method.BehaviourClass == PaymentBehaviourClass.CreditAccount
                    ? Permissions.SalesCredit
                    : Permissions.SalesCreate;

                if (!permissions.Has(needed))
                    continue;

                // The localising lambda runs later, on every language change, so it reads this
                // captured method and recomputes the name each time.
                TenderShortcut shown = method;
                entries.Add((SalesCommandGroup.Payment, new ShortcutGuideEntryViewModel(Localiser, SalesCommand.None,
                    loc => loc.Text(KeyboardStringKeys.TenderMethod, new Dictionary<string, string> { ["method"] = TenderName(loc, shown) }),
                    method.Chord, method)));
            }
        }
        else
        {
            // Walking the ids and looking each one up keeps the order the page chose and carries
            // the resolved binding as well as the entry.
            foreach (SalesCommand command in context.Uses ?? [])
            {
                // Only a page-scope binding is taken. A command the page lists with no such
                // binding is skipped and never shown.
                ShortcutBinding? page = bindings.Where(each => each.Command == command && each.Scope == ShortcutScope.Page).Select(each => (ShortcutBinding?)each).FirstOrDefault();
                if (page is { } found)
                    entries.Add((SalesCommandGroup.Page, new ShortcutGuideEntryViewModel(Localiser, found)));
            }

            foreach (ShortcutBinding binding in bindings)
                if (binding.Scope is ShortcutScope.Everywhere)
                    if (binding.RequiredPermission is not { } needed || permissions.Has(needed))
                        entries.Add((binding.Group, new ShortcutGuideEntryViewModel(Localiser, binding)));
        }

        // Escape is added only when there is already something to list; a role that can use no
        // keys gets the empty message rather than a table holding just Escape.
        if (entries.Count > 0)
            entries.Add((SalesCommandGroup.Anywhere, new ShortcutGuideEntryViewModel(Localiser, SalesCommand.None,
                loc => loc.Text(KeyboardStringKeys.FixedEscape),
                ShortcutChord.Of(ShortcutKey.Escape), null)));

        List<ShortcutGuideGroupViewModel> groups = [];
        // Groups follow the enum's order, not the order their entries were found in.
        groups.AddRange(entries.GroupBy(item => item.Group).OrderBy(group => group.Key).Select(group =>
        {
            ILocaliser loc = Localiser;
            SalesCommandGroup grp = group.Key;
            List<ShortcutGuideEntryViewModel> together = [];
            together.AddRange(group.Select(item => item.Entry));
            return new ShortcutGuideGroupViewModel(loc, grp, together);
        }));
        return groups;
    }

    /// <summary>
    /// A custom name wins over the localised key. If both are empty the name is empty, which still
    /// fills the template.
    /// </summary>
    private static string TenderName(ILocaliser localiser, TenderShortcut method) =>
        method.CustomName.Length > 0 ? method.CustomName
            : method.NameKey.Length > 0 ? localiser.Text(ResourceKey.For(method.NameKey))
            : string.Empty;

    /// <summary>
    /// Filter the entries, refold what is showing, and count it — the page has two of those
    /// refolds and they had drifted apart once already.
    /// </summary>
    private void Layout()
    {
        string term = query.Trim();

        // Each group with the entries its term keeps.
        var filtered = all
            .Select(group => (group, entries: (IReadOnlyList<ShortcutGuideEntryViewModel>)[.. group.Entries.Where(entry => entry.Matches(term))]))
            .ToList();

        // Highlighting runs over every entry, not just the kept ones, so an entry hidden by a
        // search carries no stale highlight when it comes back.
        foreach (ShortcutGuideEntryViewModel entry in all.SelectMany(group => group.Entries))
            entry.Highlight(term);

        int shown = filtered.Sum(item => item.entries.Count);

        // The rail is navigation, so it offers every group regardless of the search. Hiding a
        // group because the current query has no matches would make the control's shape change
        // while someone is typing and remove the way back to a group the search filtered away.
        List<ShortcutGuideRailItem> rail = [new(null, AllText, shown, Symbol.Grid, selected is null && !changedOnly, shown == 0 && term.Length > 0)];
        rail.AddRange(filtered.Select(item => new ShortcutGuideRailItem(item.group.Group, item.group.Heading, item.entries.Count, item.group.Icon, selected == item.group.Group, item.entries.Count == 0 && term.Length > 0)));

        // The changed item appears only while editing with at least one change, so it disappears
        // as soon as the last change is reverted.
        if (isEditing && editor is { ChangedCount: > 0 })
            rail.Add(new ShortcutGuideRailItem(null, ChangedRailName, editor.ChangedCount, Symbol.Grid, changedOnly, false, true));

        Rail = rail;

        // One grouping drawn two ways. Every suggestion at once reintroduced exactly the wall
        // this grouping exists to remove; one group — the rail's, or a searched one — keeps it,
        // and two balanced columns mean nothing scrolls off unseen. A group never spans both.
        List<ShortcutGuideBlock> left = [], right = [];
        if (selected is { } chosen)
        {
            var only = filtered.FirstOrDefault(item => item.group.Group == chosen);
            // A selected group can be absent or fully filtered out by the search; the columns then
            // stay empty, and ShowsNoResult takes over when a search is running.
            if (only.group is not null && only.entries.Count > 0)
            {
                // Rounds up so the left column takes the odd entry: seven entries split four and
                // three, and one entry stays left with nothing on the right.
                int half = (only.entries.Count + 1) / 2;
                left.Add(new ShortcutGuideBlock(only.group.Heading, only.entries.Count, only.group.Icon, true, [.. only.entries.Take(half)]));
                if (only.entries.Count > half)
                    right.Add(new ShortcutGuideBlock(string.Empty, 0, only.group.Icon, false, [.. only.entries.Skip(half)]));
            }
        }
        else
        {
            int weightLeft = 0, weightRight = 0;
            foreach (var item in filtered.Where(item => item.entries.Count > 0))
            {
                // While searching, the header counts what matched. Otherwise it counts the whole
                // group, which is the same number here because an empty term keeps every entry.
                ShortcutGuideBlock block = new(item.group.Heading, term.Length > 0 ? item.entries.Count : item.group.Entries.Count, item.group.Icon, true, item.entries);

                // Keep the columns level, counting a group header as two rows' worth of room.
                if (weightLeft <= weightRight) { left.Add(block); weightLeft += item.entries.Count + 2; }
                else { right.Add(block); weightRight += item.entries.Count + 2; }
            }
        }
        LeftColumn = left;
        RightColumn = right;

        NoResultTitle = Localiser.Text(KeyboardStringKeys.NoneTitle, new Dictionary<string, string> { ["term"] = term });
        NoResultHint = HintFor();
        // The count is the full table, never the filtered one; ShowsCount hides it while a search
        // is running.
        CountText = Localiser.Plural(KeyboardStringKeys.Count, all.Sum(group => group.Entries.Count), null);
        // An empty name raises change notification for every property, because a single layout
        // pass moves columns, rail, counts and footer flags together.
        Notify(string.Empty);
    }

    /// <summary>
    /// Name the way back in. Reads the chord bound to the guide itself rather than a fixed word.
    /// </summary>
    private string HintFor()
    {
        // When no key is bound to the guide the chord text is empty, and the hint without a key is
        // used instead.
        string key = SalesText.Chord(Localiser, map.ChordFor(SalesCommand.ShortcutGuide));
        return key.Length > 0
            ? Localiser.Text(KeyboardStringKeys.NoneHintWithKey, new Dictionary<string, string> { ["key"] = key })
            : Localiser.Text(KeyboardStringKeys.NoneHint);
    }

    protected override void Resolve()
    {
        GuideTitle = Localiser.Text(StringKeys.SalesGuideTitle);
        EditTitle = Localiser.Text(KeyboardStringKeys.EditTitle);
        ChangeKeysLabel = Localiser.Text(KeyboardStringKeys.EditChangeKeys);
        DoneLabel = Localiser.Text(KeyboardStringKeys.EditDone);
        EditHint = Localiser.Text(KeyboardStringKeys.EditHint);
        ChangedRailName = Localiser.Text(KeyboardStringKeys.EditChangedFilter);
        EmptyMessage = Localiser.Text(StringKeys.SalesGuideEmpty);
        // On the page it is naming, so the everyday meaning of "page" reads correctly there too.
        ScopeText = Localiser.Text(context.Scope == ShortcutGuideScope.Counter ? KeyboardStringKeys.ScopeCounter : KeyboardStringKeys.ScopePage);
        AllText = Localiser.Text(KeyboardStringKeys.All);
        RailName = Localiser.Text(KeyboardStringKeys.RailName);
        SearchPlaceholder = Localiser.Text(KeyboardStringKeys.SearchPlaceholder);
        ClearLabel = Localiser.Text(KeyboardStringKeys.ClearSearch);
        CloseLabel = Localiser.Text(KeyboardStringKeys.Close);
        HintChooseGroup = Localiser.Text(KeyboardStringKeys.HintChooseGroup);
        HintScroll = Localiser.Text(KeyboardStringKeys.HintScroll);
        HintType = Localiser.Text(KeyboardStringKeys.HintType);
        HintClear = Localiser.Text(KeyboardStringKeys.HintClear);
        HintGroups = Localiser.Text(KeyboardStringKeys.HintGroups);
        EscKey = Localiser.Text(StringKeys.SalesKeyEscape);
        PageUpKey = Localiser.Text(KeyboardStringKeys.KeyPageUp);
        PageDownKey = Localiser.Text(KeyboardStringKeys.KeyPageDown);
        TabKey = Localiser.Text(KeyboardStringKeys.KeyTab);
        // This runs on every language change, so headings and entry text are refreshed before the
        // layout reuses them.
        Groups = all;
        foreach (ShortcutGuideGroupViewModel group in Groups)
            group.Refresh();
        Layout();
    }
}
