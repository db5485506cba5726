/*
 * Edits the permissions of one role. It builds a row for each permission line the edition offers,
 * groups the rows by menu, and shows either the selected menu's rows or grouped search results in
 * the single ListRows list. When a row raises Edited, OnRowEdited refreshes that menu's sidebar
 * entry, the summary sentences and the footer note, sends a batch of property notifications, then
 * raises this model's own Edited. Search text waits for a pause: each change bumps a keystroke
 * counter, and only the delayed call still holding the latest number runs ApplySearch. Edits
 * gathers the changed lines for saving, and Undo reverts the rows and rebuilds the derived text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The roles tab: one role's editor, shown when the tab opens.</summary>
[EditionFeature(Feature.Staff)]
public sealed class StaffRoleEditorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Summarise and UpdateFooterNote set CanLead, CanText, CannotLead, CannotText and FooterNote
    /// through private setters that raise nothing, so this list is how bindings learn of them after
    /// an edit.
    /// </summary>
    private static readonly string[] EditedProperties = ["CanLead", "CanText", "CannotLead", "CannotText", nameof(HasCannot), nameof(ChangeCount), nameof(HasChanges), nameof(ChangeCountText), nameof(FooterNote), nameof(HasFooterNote)];

    private readonly StaffRoleWording words;
    /// <summary>
    /// Every menu gets a list, even an empty one, so the byMenu[menu] lookups in RefreshMenu,
    /// GroupCount and FillVisible never miss.
    /// </summary>
    private readonly Dictionary<PermissionMenu, List<PermissionLineRow>> byMenu = [];
    private readonly Dictionary<PermissionMenu, RoleMenuRow> menuRows = [];
    /// <summary>
    /// Kept during a search, so the sidebar can highlight the same menu again when the search ends.
    /// </summary>
    private PermissionMenu selectedMenu;
    private int selectedTab;
    private bool isSearching;
    private int searchHits;
    private string searchText = string.Empty;
    private PermissionSearch? search;
    /// <summary>
    /// Keystroke counter read by Debounce and SearchAfterPauseAsync; any increment makes every
    /// pending delayed search stale.
    /// </summary>
    private int typing;

    /// <param name="words">The wording the rows and sentences are phrased in.</param>
    /// <param name="hasFeature">The feature test rows are filtered by; injectable for the tests.</param>
    public StaffRoleEditorViewModel(Role role, IReadOnlyList<RolePersonRow> people, StaffRoleWording words, bool writeAllowed, (string Affix, bool Before) moneyAffix, Func<Feature?, bool>? hasFeature = null)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(people);
        ArgumentNullException.ThrowIfNull(words);

        this.Role = role;
        this.words = words;
        this.IsFixed = StaffRoleWording.IsOwner(role);
        this.IsArchived = role.IsArchived;
        // A role is editable only when writing is allowed, it is not the owner role and it is not
        // archived.
        this.IsEditable = writeAllowed && !this.IsFixed && !this.IsArchived;
        this.Name = words.RoleName(role);
        this.People = [.. Enumerable.Where(people, person => !person.IsArchived)];
        this.AllHolders = people;
        this.FindPlaceholder = words.T(StaffRolesStringKeys.FindPlaceholder);
        this.FindName = words.T(StaffRolesStringKeys.FindName);
        this.FindClear = words.T(StaffRolesStringKeys.FindClear);

        // Without an injected test, rows are filtered by EditionFeatures.Has.
        Func<Feature?, bool> featureTest = hasFeature ?? (feature => EditionFeatures.Has(feature));
        foreach (PermissionMenu menu in PermissionLabelMap.Menus)
        {
            this.byMenu[menu] = [];
        }

        // Lines that are not offered under the feature test get no row at all. Rows keep the order
        // of PermissionLabelMap.Lines, both in Rows and within each menu's list.
        foreach (PermissionLine line in Enumerable.Where(PermissionLabelMap.Lines, candidate => PermissionLabelMap.IsOffered(candidate, featureTest)))
        {
            PermissionLineRow row = new(line, role.Permissions, words, this.IsFixed, this.IsEditable);
            if (line.Pair is not null)
            {
                (string affix, bool before) = moneyAffix;
                // Discount limits take a percent sign placed after the number, and every other
                // limit kind takes the money affix in its given position. With moneyAffix ("$",
                // true), a money limit shows "$" before and a discount shows "%" after.
                row.LimitAffix = line.Pair.Kind == PermissionLimitKind.Discount ? "%" : affix;
                row.LimitAffixBefore = line.Pair.Kind == PermissionLimitKind.Discount ? false : before;
            }

            // Every row reports its edits here, which keeps the sidebar, sentences and change
            // count current.
            row.Edited += this.OnRowEdited;
            this.Rows.Add(row);
            this.byMenu[line.Menu].Add(row);
        }

        // Opens on the first menu, in PermissionLabelMap order, that has a row switched on, or on
        // Products when no row is on.
        this.selectedMenu = Enumerable.FirstOrDefault(PermissionLabelMap.Menus, menu => Enumerable.Any(this.byMenu[menu], row => row.CurrentState == PermissionLineState.On), PermissionMenu.Products);
        foreach (PermissionMenu menu in PermissionLabelMap.Menus)
        {
            // The blank count and flags are placeholders that RefreshMenu replaces straight away.
            var menuRow = new RoleMenuRow(menu, words.MenuName(menu), string.Empty, isNone: true, isAll: false);
            this.menuRows[menu] = menuRow;
            this.Menus.Add(menuRow);
            this.RefreshMenu(menu);
        }

        // The visible list needs selectedMenu, so it is filled only after the start menu is
        // chosen. FooterNote stays empty until the first edit or Undo, because UpdateFooterNote
        // does not run here.
        this.FillVisible();
        this.Summarise();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>A line was edited.</summary>
    public event EventHandler? Edited;

    public List<PermissionLineRow> Rows { get; } = [];

    public ObservableCollection<RoleMenuRow> Menus { get; } = [];

    public PermissionListRows ListRows { get; } = new();

    public string FindKey { get; init; } = string.Empty;

    public ObservableCollection<RoleHistoryRow> History { get; } = [];

    public string CanLead { get; private set; } = string.Empty;

    public string CanText { get; private set; } = string.Empty;

    public string CannotLead { get; private set; } = string.Empty;

    public string CannotText { get; private set; } = string.Empty;

    public string FooterNote { get; private set; } = string.Empty;

    /// <summary>
    /// Setting this raises nothing; the footer only reads it at the next edit or Undo.
    /// </summary>
    public string CountThresholdText { get; set; } = string.Empty;

    public Role Role { get; }

    /// <summary>The role's own name, from <see cref="StaffRoleWording.RoleName"/>.</summary>
    public string Name { get; }

    public bool IsFixed { get; }

    /// <summary>The role is archived, so nothing changes it.</summary>
    public bool IsArchived { get; }

    public bool IsEditable { get; }

    public string FindPlaceholder { get; }

    public string FindName { get; }

    public string FindClear { get; }

    public IReadOnlyList<RolePersonRow> People { get; }

    /// <summary>Everyone who holds the role, archived included. <see cref="People"/> leaves the
    /// archived out.</summary>
    public IReadOnlyList<RolePersonRow> AllHolders { get; }

    public bool HasPeople => this.People.Count > 0;

    public bool HasHistory => this.History.Count > 0;

    public int SelectedTab
    {
        get => this.selectedTab;
        set
        {
            if (this.selectedTab == value)
            {
                return;
            }

            this.selectedTab = value;
            this.Notify(nameof(this.SelectedTab));
            // IsHistoryTab is derived from selectedTab, so it needs its own notification.
            this.Notify(nameof(this.IsHistoryTab));
        }
    }

    /// <summary>True on the history pivot.</summary>
    public bool IsHistoryTab => this.selectedTab == 1;

    /// <summary>The sidebar's highlight: the menu whose group is on screen.</summary>
    public RoleMenuRow? SelectedMenuRow
    {
        // Null during a search, so the sidebar shows no highlight while results from several menus
        // are listed.
        get => this.isSearching ? null : this.menuRows.GetValueOrDefault(this.selectedMenu);
        set
        {
            if (value is null)
            {
                return;
            }

            // Picking a menu mid-search stores it first, so that ClearSearch, through LeaveSearch,
            // fills that menu and moves the highlight to it.
            if (this.isSearching)
            {
                this.selectedMenu = value.Menu;
                this.ClearSearch();
                return;
            }

            if (value.Menu == this.selectedMenu)
            {
                return;
            }

            this.selectedMenu = value.Menu;
            this.FillVisible();
            this.Notify(nameof(this.SelectedMenuRow));
            this.Notify(nameof(this.GroupHeading));
            this.Notify(nameof(this.GroupCount));
        }
    }

    public string SearchText
    {
        get => this.searchText;
        set
        {
            // Null counts as empty. The comparison is ordinal, so adding only a trailing space
            // still counts as a change and restarts the pause.
            string text = value ?? string.Empty;
            if (string.Equals(text, this.searchText, StringComparison.Ordinal))
            {
                return;
            }

            this.searchText = text;
            this.Notify(nameof(this.SearchText));
            // Blank or whitespace-only text leaves the search at once without waiting, and voids
            // any pending delayed search.
            if (text.Trim().Length == 0)
            {
                this.CancelTyping();
                this.LeaveSearch();
                return;
            }

            this.Debounce();
        }
    }

    public bool IsSearching => this.isSearching;

    public bool ShowsSearchEmpty => this.isSearching && this.searchHits == 0;

    public string SearchEmptyText => !this.ShowsSearchEmpty
        ? string.Empty
        : this.words.T(StaffRolesStringKeys.FindEmpty, ("term", this.searchText.Trim()));

    public string GroupHeading => (this.isSearching ? this.words.T(StaffRolesStringKeys.FindHeading) : this.words.MenuName(this.selectedMenu)).ToUpper(CultureInfo.CurrentCulture);

    public string GroupCount
    {
        get
        {
            if (this.isSearching)
            {
                return this.words.Plural(StaffRolesStringKeys.FindCount, this.searchHits);
            }

            List<PermissionLineRow> rows = this.byMenu[this.selectedMenu];
            // The owner counts every row as on. With 5 rows and 3 on, it reads GroupOn with 3 and
            // 5. With all 5 on it reads GroupAllOn, and so does a menu with no rows, since 0
            // equals 0.
            int on = Enumerable.Count(rows, row => this.IsFixed || row.CurrentState == PermissionLineState.On);
            return on == rows.Count
                ? this.words.T(StaffRolesStringKeys.GroupAllOn)
                : this.words.T(StaffRolesStringKeys.GroupOn, ("on", this.words.Plain(on)), ("total", this.words.Plain(rows.Count)));
        }
    }

    public bool HasCannot => this.CannotLead.Length > 0;

    /// <summary>
    /// Recounted on each read by scanning every row.
    /// </summary>
    public int ChangeCount => Enumerable.Count(this.Rows, row => row.IsChanged);

    public bool HasChanges => this.ChangeCount > 0;

    public string ChangeCountText => this.words.Plain(this.ChangeCount);

    public bool HasFooterNote => this.FooterNote.Length > 0;

    /// <summary>The changed line whose limit could not be read. Set by <see cref="Edits"/>.</summary>
    public PermissionLineRow? InvalidRow { get; private set; }

    /// <summary>The changed lines, or null where one has a limit that cannot be read. The visible
    /// menu then follows the invalid row, so the fault is on screen.</summary>
    public IReadOnlyList<PermissionLineEdit>? Edits()
    {
        var edits = new List<PermissionLineEdit>();
        // Reset on each call, so it stays null when every limit reads.
        this.InvalidRow = null;
        foreach (PermissionLineRow row in Enumerable.Where(this.Rows, row => row.IsChanged))
        {
            // Lines switched off need no limit and are saved as NotHeld.
            if (!row.IsOn)
            {
                edits.Add(new PermissionLineEdit(row.Line, On: false, PermissionLimit.NotHeld));
                continue;
            }

            // The first unreadable limit stops the whole call, and the edits gathered so far are
            // dropped. The search state is reset directly on the fields and the row's menu is
            // shown. Notify with an empty name then refreshes every binding, SearchText included.
            if (!row.TryLimit(out PermissionLimit limit))
            {
                this.InvalidRow = row;
                this.selectedMenu = row.Line.Menu;
                this.CancelTyping();
                this.searchText = string.Empty;
                this.isSearching = false;
                this.searchHits = 0;
                this.FillVisible();
                this.Notify(string.Empty);
                return null;
            }

            edits.Add(new PermissionLineEdit(row.Line, On: true, limit));
        }

        return edits;
    }

    public void Undo()
    {
        foreach (PermissionLineRow row in this.Rows)
        {
            // Each row reverts its own state. Afterwards every menu, both sentences and the footer
            // are rebuilt from the reverted rows.
            row.Undo();
        }

        foreach (PermissionMenu menu in PermissionLabelMap.Menus)
        {
            this.RefreshMenu(menu);
        }

        this.Summarise();
        this.UpdateFooterNote();
        // An empty property name asks bindings to re-read every property at once.
        this.Notify(string.Empty);
    }

    public void ShowHistory(IEnumerable<RoleHistoryRow> rows)
    {
        // Replaces the entries rather than appending. HasHistory is computed, so it is notified by
        // hand.
        this.History.Clear();
        foreach (RoleHistoryRow entry in rows)
        {
            this.History.Add(entry);
        }

        this.Notify(nameof(this.HasHistory));
    }

    private void OnRowEdited(object? sender, EventArgs e)
    {
        // A sender that is not a row skips the menu refresh but still updates the summary and
        // notifications.
        if (sender is PermissionLineRow row)
        {
            this.RefreshMenu(row.Line.Menu);
        }

        this.Summarise();
        this.UpdateFooterNote();
        foreach (string name in EditedProperties)
        {
            this.Notify(name);
        }

        // During a search GroupCount shows the hit count, which an edit does not change.
        if (!this.isSearching)
        {
            this.Notify(nameof(this.GroupCount));
        }

        // Passed on so the owner of this editor hears about every line edit.
        this.Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The sidebar's two lines for one menu, from the state of the lines in it: every line
    /// on, or how many, with the total. The owner counts as every line on.</summary>
    private void RefreshMenu(PermissionMenu menu)
    {
        List<PermissionLineRow> rows = this.byMenu[menu];
        // With 4 rows and 2 on, the text is MenuCount with 2 and 4. With 4 on, or for the owner,
        // it is MenuAll with 4. With none on, it is MenuNone. A menu with no rows gets both the
        // none and the all flags, since 0 equals 0.
        int on = Enumerable.Count(rows, row => this.IsFixed || row.CurrentState == PermissionLineState.On);
        string count = on == 0
            ? this.words.T(StaffRolesStringKeys.MenuNone)
            : this.IsFixed || on == rows.Count
                ? this.words.T(StaffRolesStringKeys.MenuAll, ("total", this.words.Plain(rows.Count)))
                : this.words.T(StaffRolesStringKeys.MenuCount, ("on", this.words.Plain(on)), ("total", this.words.Plain(rows.Count)));
        this.menuRows[menu].Update(count, none: on == 0, all: this.IsFixed || on == rows.Count);
    }

    /// <summary>The footer note, shown while the count line is changed and a threshold text is
    /// set.</summary>
    private void UpdateFooterNote()
    {
        // The count line is found by its id, "apply_count". The note appears only while that line
        // is changed and CountThresholdText is not empty.
        bool countChanged = Enumerable.Any(this.Rows, row => row.IsChanged && row.Line.Id == "apply_count");
        this.FooterNote = countChanged && this.CountThresholdText.Length > 0
            ? this.words.T(StaffRolesStringKeys.FooterCount, ("limit", this.CountThresholdText))
            : string.Empty;
    }

    /// <summary>
    /// Passes a copy, so ListRows never holds the byMenu list itself.
    /// </summary>
    private void FillVisible()
        => this.ListRows.ReplaceAll([.. this.byMenu[this.selectedMenu]]);

    /// <summary>Wipes the search out and shows the selected menu again.</summary>
    public void ClearSearch()
    {
        // Voids pending keystrokes first, so a delayed search cannot bring results back after the
        // clear.
        this.CancelTyping();
        if (this.searchText.Length > 0)
        {
            this.searchText = string.Empty;
            // Notified only when there was text. LeaveSearch below does nothing when no search is
            // showing.
            this.Notify(nameof(this.SearchText));
        }

        this.LeaveSearch();
    }

    public void CommitSearch()
    {
        // Runs the search at once instead of after the pause, dropping the pending delayed one.
        this.CancelTyping();
        this.ApplySearch();
    }

    /// <summary>Only the keystroke still standing after the pause looks. The pause is the sales
    /// lookup's, so typing here feels the same as typing in the picker.</summary>
    private void Debounce()
    {
        // Three quick keystrokes push typing to 1, 2 and 3, and each starts a delayed call. After
        // the pause only the call holding 3 still matches, so one search runs.
        int keystroke = ++this.typing;
        this.SearchAfterPauseAsync(keystroke);
    }

    private async Task SearchAfterPauseAsync(int keystroke)
    {
        // ConfigureAwait(true) resumes on the captured context, so ApplySearch updates the list
        // and raises notifications where it started. The pause length is taken from
        // SalesEntryTiming.Shipped.SearchDebounceMs.
        await Task.Delay((int)SalesEntryTiming.Shipped.SearchDebounceMs).ConfigureAwait(true);
        if (keystroke == this.typing)
        {
            this.ApplySearch();
        }
    }

    private void CancelTyping()
    {
        this.typing++;
    }

    private void ApplySearch()
    {
        // Text that yields no terms leaves the search, just like blank text.
        IReadOnlyList<string> terms = PermissionSearch.Terms(this.searchText);
        if (terms.Count == 0)
        {
            this.LeaveSearch();
            return;
        }

        // Built lazily, on the first search.
        this.search ??= new PermissionSearch(this.Rows, row => this.words.MenuName(row.Line.Menu));

        // Results are regrouped by menu in PermissionLabelMap order, each group led by a heading
        // row, and menus with no hits are skipped. The capacity is an upper bound: every hit plus
        // one heading per menu.
        List<PermissionLineRow> found = this.search.Find(terms);
        var rows = new List<object>(found.Count + PermissionLabelMap.Menus.Count);
        foreach (PermissionMenu menu in PermissionLabelMap.Menus)
        {
            List<PermissionLineRow> inMenu = [.. Enumerable.Where(found, row => row.Line.Menu == menu)];
            if (inMenu.Count == 0)
            {
                continue;
            }

            // The heading carries the menu's name and, beside it, how many of its lines matched.
            rows.Add(new PermissionHeadingRow(this.words.MenuName(menu).ToUpper(CultureInfo.CurrentCulture), this.words.Plural(StaffRolesStringKeys.FindCount, inMenu.Count)));
            rows.AddRange(inMenu);
        }

        // SelectedMenuRow flips to null only when a search begins, so it is notified on entry but
        // not while the terms are refined.
        bool previous = this.isSearching;
        this.isSearching = true;
        this.searchHits = found.Count;
        this.ListRows.ReplaceAll(rows);
        this.NotifySearchState(selectionMoved: !previous);
    }

    private void LeaveSearch()
    {
        // Returns early, so leaving twice does not refill the list or resend the notifications.
        if (!this.isSearching)
        {
            return;
        }

        this.isSearching = false;
        this.searchHits = 0;
        this.FillVisible();

        // The sidebar's highlight comes back to the menu the search had left alone.
        this.NotifySearchState(selectionMoved: true);
    }

    private void NotifySearchState(bool selectionMoved)
    {
        this.Notify(nameof(this.IsSearching));
        this.Notify(nameof(this.ShowsSearchEmpty));
        this.Notify(nameof(this.SearchEmptyText));
        this.Notify(nameof(this.GroupHeading));
        this.Notify(nameof(this.GroupCount));
        if (selectionMoved)
        {
            this.Notify(nameof(this.SelectedMenuRow));
        }
    }

    /// <summary>The two summary sentences, from the rows' current state.</summary>
    private void Summarise()
    {
        if (this.IsFixed)
        {
            // The owner role always gets the two fixed owner sentences and no cannot sentence.
            this.CanLead = this.words.T(StaffRolesStringKeys.OwnerLead);
            this.CanText = this.words.T(StaffRolesStringKeys.OwnerRest);
            this.CannotLead = this.CannotText = string.Empty;
            return;
        }

        // Rows in a state other than On or Off count in neither list, so the "everything" case
        // below needs no Off rows and every row On.
        List<PermissionLineRow> on = [.. Enumerable.Where(this.Rows, row => row.CurrentState == PermissionLineState.On)];
        List<PermissionLineRow> off = [.. Enumerable.Where(this.Rows, row => row.CurrentState == PermissionLineState.Off)];
        if (on.Count == 0)
        {
            // With nothing on, one sentence naming the role replaces the rest.
            this.CanLead = this.words.T(StaffRolesStringKeys.SentenceNothing, ("role", this.Name));
            this.CanText = this.CannotLead = this.CannotText = string.Empty;
            return;
        }

        this.CanLead = this.words.T(StaffRolesStringKeys.CanLead, ("role", this.Name));
        if (off.Count == 0 && on.Count == this.Rows.Count)
        {
            this.CanText = this.words.T(StaffRolesStringKeys.SentenceEverything);
            this.CannotLead = this.CannotText = string.Empty;
            return;
        }

        // Takes up to four held lines with a CanRank above zero, lowest rank first, and phrases
        // each with its limit. Where a limit cannot be read, it is phrased as Unbounded.
        List<string> can = [.. Enumerable.Select(Enumerable.Take(Enumerable.OrderBy(Enumerable.Where(on, row => row.Line.CanRank > 0), row => row.Line.CanRank), 4), row => this.words.LinePhrase(row.Line, row.TryLimit(out PermissionLimit limit) ? limit : PermissionLimit.Unbounded))];

        // Where no held line is ranked, the first three held lines stand in.
        if (can.Count == 0)
        {
            // These come in Rows order, phrased without limits.
            can = [.. Enumerable.Select(Enumerable.Take(on, 3), row => this.words.LinePhrase(row.Line, PermissionLimit.Unbounded))];
        }

        this.CanText = this.words.T(StaffRolesStringKeys.SentenceItems, ("items", this.words.Join(can, or: false)));

        // Withheld lines are phrased as the things the role cannot do, the three highest ranked.
        List<string> cannot = [.. Enumerable.Select(Enumerable.Take(Enumerable.OrderBy(Enumerable.Where(off, row => row.Line.CannotRank > 0), row => row.Line.CannotRank), 3), row => this.words.LinePhrase(row.Line, PermissionLimit.Unbounded))];
        // With no ranked withheld line there is no cannot sentence, and HasCannot reads false.
        if (cannot.Count == 0)
        {
            this.CannotLead = this.CannotText = string.Empty;
            return;
        }

        this.CannotLead = this.words.T(StaffRolesStringKeys.CannotLead, ("role", this.Name));
        // The can list is joined with or: false and the cannot list with or: true.
        this.CannotText = this.words.T(StaffRolesStringKeys.SentenceItems, ("items", this.words.Join(cannot, or: true)));
    }

    private void Notify(string name) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
