using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// One column's line in the editor. <see cref="IsShown"/> is a plain flag two-way bound to
/// the Shown checkbox; each change is passed straight on to the grid through the owning model.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed class BulkEditColumnItem : INotifyPropertyChanged
{
    private readonly BulkEditColumnsPanelModel owner;

    private bool isShown;

    private bool isMatch = true;

    internal BulkEditColumnItem(BulkEditColumnsPanelModel owner, int spec, string title, bool isShown)
    {
        this.owner = owner;
        Spec = spec;
        Title = title;
        this.isShown = isShown;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The column's integer spec, as the grid knows it.</summary>
    public int Spec { get; }

    /// <summary>The column's heading as the chooser lists it.</summary>
    public string Title { get; }

    /// <summary>The localised Move label, supplied by the owning model.</summary>
    public string MoveName => owner.MoveName;

    /// <summary>True while the column is shown in the grid.</summary>
    public bool IsShown
    {
        get => isShown;

        set
        {
            if (isShown == value) return;

            // The field is set before the grid is told, so if the grid raises LayoutChanged and a
            // rebuild syncs this row to the same value, Sync returns early.
            isShown = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsShown)));
            owner.SetShown(this, value);
        }
    }

    /// <summary>False for a row the search text does not match. Filtering, not reordering.</summary>
    public bool IsMatch
    {
        get => isMatch;

        set
        {
            if (isMatch == value) return;

            isMatch = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMatch)));
        }
    }

    /// <summary>
    /// Sets the tick from the grid's state without calling the owner, so syncing never echoes back
    /// to the grid as a show or hide.
    /// </summary>
    internal void Sync(bool shown)
    {
        if (isShown == shown) return;

        isShown = shown;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsShown)));
    }
}

/// <summary>
/// A heading in the searchable list, with the column rows the chooser lists under it.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed class BulkEditColumnGroupItem : INotifyPropertyChanged
{
    internal BulkEditColumnGroupItem(string title, IReadOnlyList<BulkEditColumnItem> columns)
    {
        Title = title;
        Columns = columns;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }

    public IReadOnlyList<BulkEditColumnItem> Columns { get; }

    /// <summary>"4 of 9 shown" - count of shown, then count in the group.</summary>
    public string CountText { get; internal set; } = string.Empty;

    /// <summary>True when the search text matches at least one of the group's columns.</summary>
    public bool HasMatch => Columns.Any(column => column.IsMatch);

    /// <summary>Tells bindings that every property of the group may have changed.</summary>
    internal void Raise()
    {
        // Raised with an empty name so every bound property of the group is re-read.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// One chip in the sets strip. Only sets that are not shipped can be deleted.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed record BulkEditColumnSetChip(
    string Id,
    string Title,
    bool IsCurrent,
    bool CanDelete = false,
    string DeleteName = "");

/// <summary>One row-height choice.</summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed record BulkEditRowHeightChoice(double Height, string Title);

/// <summary>One "keep in view" choice. Frozen is the value the grid counts in.</summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed record BulkEditKeepChoice(int Frozen, string Title);

/// <summary>
/// The view model behind the columns popover. Every action is forwarded to the grid,
/// which owns the column state.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed class BulkEditColumnsPanelModel : INotifyPropertyChanged
{
    private readonly IColumnChooserHost grid;

    private readonly List<BulkEditColumnItem> items = [];

    private object? builtFor;

    // (key, title, group) per entry, in chooser order, so a change of title or group
    // under the same key is noticed as well.
    private (object Key, string Title, int GroupId)[] built = [];

    private bool dirty = true;

    private string query = string.Empty;

    private bool isOpen;

    private bool isNaming;

    private string newSetName = string.Empty;

    private bool suppress;

    public BatchCollection<BulkEditColumnGroupItem> Groups { get; } = new();

    public BatchCollection<BulkEditColumnSetChip> Sets { get; } = new();

    public BulkEditColumnsPanelModel(IColumnChooserHost grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        this.grid = grid;

        // While the box is open a layout change is a rebuild; while it is shut it only
        // marks the rows stale for the next Open.
        grid.LayoutChanged += (_, _) =>
        {
            // While open, the rows follow the grid at once; while shut, the work waits for the
            // next Open.
            if (isOpen)
            {
                dirty = true;
                Rebuild();
            }
            else
            {
                dirty = true;
            }
        };

        // The heights are 32, 36 and 40; SelectedRowHeight picks the one equal to the grid's
        // current height.
        RowHeights =
        [
            new BulkEditRowHeightChoice(32, grid.Localiser.Text(BulkEditGridStringKeys.ColumnsHeightCompact)),
            new BulkEditRowHeightChoice(36, grid.Localiser.Text(BulkEditGridStringKeys.ColumnsHeightStandard)),
            new BulkEditRowHeightChoice(40, grid.Localiser.Text(BulkEditGridStringKeys.ColumnsHeightRoomy)),
        ];

        // Frozen counts the columns kept in view: 0 for the product column alone, 1 to keep one
        // more.
        KeepChoices =
        [
            new BulkEditKeepChoice(0, grid.Localiser.Text(BulkEditGridStringKeys.ColumnsKeepProduct)),
            new BulkEditKeepChoice(1, grid.KeepWithTitleLabel),
        ];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOpen => isOpen;

    public IReadOnlyList<BulkEditRowHeightChoice> RowHeights { get; }

    public IReadOnlyList<BulkEditKeepChoice> KeepChoices { get; }

    /// <summary>"12 columns shown", localised.</summary>
    public string ShownText => grid.Localiser.Text(
        BulkEditGridStringKeys.ColumnsShown,
        new Dictionary<string, string>
        {
            // The title column is always shown, so it is added to the count.
            ["count"] = grid.Formatter.Count(grid.ShownSpecs.Count + 1),
        });

    public bool IsNaming => isNaming;

    public string NewSetName
    {
        get => newSetName;

        set
        {
            // Null from a binding is stored as empty, so the name passed to the grid is never
            // null.
            newSetName = value ?? string.Empty;
            Raise();
        }
    }

    /// <summary>The "Filter columns..." box. A case-insensitive contains match on the title.</summary>
    public string Query
    {
        get => query;

        set
        {
            // Null is kept as empty so ApplyQuery can trim it without a null check.
            query = value ?? string.Empty;
            Raise();
            ApplyQuery();
        }
    }

    /// <summary>The height the grid is currently showing, selected.</summary>
    public BulkEditRowHeightChoice SelectedRowHeight
    {
        get => RowHeights.First(choice => choice.Height == grid.RowHeight);
        set
        {
            if (value is null) return;
            grid.RowHeight = value.Height;
            Raise();
        }
    }

    /// <summary>The "keep in view" count the grid is currently showing, selected.</summary>
    public BulkEditKeepChoice SelectedKeep
    {
        get => KeepChoices.First(choice => choice.Frozen == grid.FrozenColumns);
        set
        {
            if (value is null) return;
            grid.FrozenColumns = value.Frozen;
            Raise();
        }
    }

    public string EscKey => grid.Localiser.Text(BulkEditGridStringKeys.KeysEsc);

    /// <summary>The localised "Move" label the column rows show.</summary>
    internal string MoveName => grid.Localiser.Text(BulkEditGridStringKeys.ColumnsMove);

    /// <summary>Every string the drop-down shows, keyed by name.</summary>
    public IReadOnlyDictionary<string, string> Words => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsTitle),
        ["close"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsClose),
        ["find"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsFind),
        ["sets"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsSets),
        ["save_set"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsSaveSet),
        ["set_name"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsSetName),
        ["set_save"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsSetSave),
        ["hint"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsHint),
        ["always_first"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsAlwaysFirst),
        ["product"] = grid.Localiser.Text(BulkEditGridStringKeys.GridTitleHeader),
        ["frozen"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsFrozen),
        ["row_height"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsRowHeight),
        ["keep_in_view"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsKeepInView),
        ["reset"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsReset),
        ["done"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsDone),
        ["move"] = grid.Localiser.Text(BulkEditGridStringKeys.ColumnsMove),
    };

    public void Open()
    {
        // Does not open while another dialog is up, and opening twice is a no-op.
        if (isOpen || grid.IsAnyDialogOpen) return;

        isOpen = true;
        // builtFor is compared by reference, so a new identity object triggers a rebuild even if
        // it describes the same columns.
        if (dirty || builtFor != grid.ColumnsIdentity)
        {
            Rebuild();
        }

        Raise(nameof(IsOpen));
    }

    public void Close()
    {
        if (!isOpen) return;

        isOpen = false;
        // Closing also drops an unfinished set name, so the naming box is shut when the panel next
        // opens.
        isNaming = false;
        Raise(nameof(IsOpen));
        Raise(nameof(IsNaming));
    }

    public void Toggle()
    {
        if (isOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>Switches the grid to the given column set.</summary>
    public void ChooseSet(string id) => grid.SelectColumnSet(id);

    /// <summary>Deletes the given column set; the grid decides whether it may.</summary>
    public bool DeleteSet(string id) => grid.DeleteColumnSet(id);

    /// <summary>The same Reset action the grid's menu has.</summary>
    public void Reset() => grid.ResetColumns();

    /// <summary>Opens the naming box for saving the current columns as a set.</summary>
    public void BeginSaveSet()
    {
        // Each save starts with an empty name rather than the last one entered.
        isNaming = true;
        newSetName = string.Empty;
        Raise(nameof(IsNaming));
        Raise(nameof(NewSetName));
    }

    /// <summary>
    /// Saves the current columns under the entered name; true closes the naming box.
    /// False leaves it open, by whatever rule the grid owns.
    /// </summary>
    public bool ConfirmSaveSet()
    {
        // On false the naming box and the typed name stay as they are, so the user can correct it.
        if (!grid.SaveCurrentAsSet(newSetName))
        {
            return false;
        }

        isNaming = false;
        Raise(nameof(IsNaming));
        return true;
    }

    /// <summary>Puts a shown column one step earlier or later.</summary>
    public void Move(int spec, int delta)
    {
        grid.MoveShown(spec, delta);
    }

    /// <summary>Passes the Shown checkbox on to the grid, unless the rows are being synced.</summary>
    internal void SetShown(BulkEditColumnItem item, bool shown)
    {
        if (suppress) return;

        if (shown)
        {
            grid.ShowColumn(item.Spec);
        }
        else
        {
            grid.HideColumn(item.Spec);
        }
    }

    // Matches the rows to what the chooser lists now; when the columns are unchanged only
    // the ticks are synced, so the list itself is not replaced.
    private void Rebuild()
    {
        // If the chooser is not ready nothing is marked built, so the rows are rebuilt on a later
        // layout change or Open.
        if (!grid.ChooserReady)
        {
            return;
        }

        // While this is set, a Shown change coming from rows being built or synced is not passed
        // back to the grid, so a rebuild can never show or hide a column itself.
        suppress = true;
        try
        {
            if (!IsBuiltForThisSet())
            {
                BuildItems();
            }
            else
            {
                // Same keys, titles and groups in the same order: the existing rows keep their
                // bindings and only their ticks change.
                foreach (BulkEditColumnItem column in items)
                {
                    column.Sync(grid.ShownSpecs.Contains(column.Spec));
                }
            }

            // The set chips are rebuilt every time.
            Sets.ReplaceAll(grid.ColumnSetChoices.Select(choice => new BulkEditColumnSetChip(
                choice.Id,
                choice.Title,
                string.Equals(choice.Id, grid.CurrentColumnSet, StringComparison.OrdinalIgnoreCase) && !grid.ColumnsCustomised,
                // Shipped sets are read-only, so they get no delete action.
                !choice.Shipped,
                choice.Shipped
                    ? string.Empty
                    : grid.Localiser.Text(BulkEditGridStringKeys.ColumnsSetDelete, new Dictionary<string, string> { ["name"] = choice.Title }))));
        }
        finally
        {
            // Cleared in finally so a throwing chooser cannot leave every later checkbox change
            // silently ignored.
            suppress = false;
        }

        // Only reached when the rebuild finished; after an early return or an exception dirty
        // stays true and the next Open tries again.
        builtFor = grid.ColumnsIdentity;
        dirty = false;
        UpdateCounts();
        ApplyQuery();
        Raise(nameof(ShownText));
        Raise(nameof(SelectedRowHeight));
        Raise(nameof(SelectedKeep));
    }

    private bool IsBuiltForThisSet()
    {
        IReadOnlyList<ColumnChooserEntry> entries = grid.ChooserColumns;
        // A different count means some column was added or removed, so the rows must be rebuilt.
        if (built.Length != entries.Count)
        {
            return false;
        }

        for (int index = 0; index < entries.Count; index++)
        {
            // A changed title or group under the same key also needs a rebuild.
            if (!built[index].Key.Equals(entries[index].Key)
                || built[index].Title != entries[index].Title
                || built[index].GroupId != entries[index].GroupId)
            {
                return false;
            }
        }

        return true;
    }

    private void BuildItems()
    {
        IReadOnlyList<ColumnChooserEntry> entries = grid.ChooserColumns;
        built = entries.Select(entry => (entry.Key, entry.Title, entry.GroupId)).ToArray();

        items.Clear();
        List<BulkEditColumnGroupItem> groups = [];

        // The groups come from the entries' own group ids, leaving out the title column;
        // a column's spec is its position in the chooser's list.
        foreach (IGrouping<int, (int Spec, ColumnChooserEntry Entry)> group in entries
            .Select((entry, index) => (Spec: index, Entry: entry))
            .Where(pair => !pair.Entry.IsTitle)
            .GroupBy(pair => pair.Entry.GroupId))
        {
            List<BulkEditColumnItem> columns = [];
            foreach ((int spec, ColumnChooserEntry entry) in group)
            {
                BulkEditColumnItem item = new BulkEditColumnItem(this, spec, entry.Title, grid.ShownSpecs.Contains(spec));
                columns.Add(item);
                items.Add(item);
            }

            // The heading comes from the group's first entry; every group holds at least one
            // entry.
            groups.Add(new BulkEditColumnGroupItem(group.First().Entry.GroupTitle, columns));
        }

        Groups.ReplaceAll(groups);
    }

    private void UpdateCounts()
    {
        foreach (BulkEditColumnGroupItem group in Groups)
        {
            int shown = group.Columns.Count(column => column.IsShown);
            // For example, 4 shown columns in a group of 9 give "4 of 9 shown".
            group.CountText = grid.Localiser.Text(
                BulkEditGridStringKeys.ColumnsGroupCount,
                new Dictionary<string, string>
                {
                    ["shown"] = grid.Formatter.Count(shown),
                    ["total"] = grid.Formatter.Count(group.Columns.Count),
                });
            // An empty property name tells bindings to re-read CountText and HasMatch together.
            group.Raise();
        }
    }

    private void ApplyQuery()
    {
        // Surrounding spaces are ignored; an empty or blank query matches every row.
        string text = query.Trim();
        foreach (BulkEditColumnItem column in items)
        {
            column.IsMatch = text.Length == 0 || column.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase);
        }

        foreach (BulkEditColumnGroupItem group in Groups)
        {
            // HasMatch is computed from the rows, so each group is raised to refresh it and its
            // heading's visibility.
            group.Raise();
        }
    }

    /// <summary>
    /// With no argument the caller's own member name is raised.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
