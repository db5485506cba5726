using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// One row of the ready-made list: "Antibiotic", optionally with what that
/// entry covers. Immutable; the view binds it as-is.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed class BulkEditChoiceItem
{
    public BulkEditChoiceItem(
        string title,
        string? detail,
        BulkEditValue? value,
        MovementReason? reason = null,
        bool keepsTyped = false,
        bool isChoosable = true)
    {
        this.Title = title;
        this.Detail = detail;
        this.Value = value;
        this.Reason = reason;
        this.KeepsTyped = keepsTyped;
        this.IsChoosable = isChoosable;
    }

    public string Title { get; }

    public string? Detail { get; }

    public bool HasDetail
        => !string.IsNullOrEmpty(this.Detail);

    /// <summary>The value to set in the column; null for a reason row.</summary>
    public BulkEditValue? Value { get; }

    /// <summary>A stock change's reason row; its choice sets the reason cell.</summary>
    public MovementReason? Reason { get; }

    /// <summary>True for the "Use ... as typed" entry in a free-text column.</summary>
    public bool KeepsTyped { get; }

    /// <summary>False where this column cannot take the product's kind.</summary>
    public bool IsChoosable { get; }
}

/// <summary>
/// The ready-made list that opens when a cell of a ready-list column
/// becomes the select cell: the listed values, filterable since a working
/// pharmacy has deep branches. Keys: up/down move, type filters, enter chooses,
/// escape closes.
///
/// The model owns no hard-coded wording: lines, options, reasons, titles and
/// the rest are the host's (a <see cref="BulkEditGridViewModel"/>), which
/// keeps the strings in Localisation.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed class BulkEditChoiceModel : INotifyPropertyChanged
{
    private const int MaximumVisible = 200;

    private readonly IChoiceListHost grid;
    private bool keepsText;
    private bool capitaliseTyped;
    private Func<string, string?>? keepTypedNote;

    public BulkEditChoiceModel(BulkEditGridViewModel grid)
        : this(AdaptGrid(grid))
    {
    }

    private readonly List<BulkEditChoiceItem> all = [];
    private string query = string.Empty;
    private string header = string.Empty;
    private int highlighted = -1;
    private string columnTitle = string.Empty;

    public ObservableCollection<BulkEditChoiceItem> Items { get; } = [];

    public string Suggestions { get; private set; } = string.Empty;

    internal BulkEditChoiceModel(IChoiceListHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        this.grid = host;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The list closes; restores the grid's focus when asked.</summary>
    public event Action<bool>? Closed;

    public event Action? MoveRightRequested;

    public bool IsOpen { get; private set; }

    /// <summary>The visible row the list is editing; for the popup's place.</summary>
    public int VisibleRow { get; private set; }

    public int Column { get; private set; }

    public string Header
        => this.header;

    public bool ShowNone
        => this.Items.Count == 0;

    /// <summary>The none placeholder's wording; localised by the host.</summary>
    public string NoneText
        => this.grid.Localiser.Text(BulkEditGridStringKeys.ChoiceNone);

    /// <summary>"Name"; the list's name, localised by the host.</summary>
    public string ListName
        => this.grid.Localiser.Text(BulkEditGridStringKeys.ChoiceName);

    /// <summary>"Filter"; the filter box's hint, localised by the host.</summary>
    public string FilterName
        => this.grid.Localiser.Text(BulkEditGridStringKeys.ChoiceFilter);

    /// <summary>
    /// The highlighted entry's index, or -1 when nothing is choosable.
    /// </summary>
    public int Highlighted
    {
        // Holds -1 whenever the list is empty.
        get => this.highlighted;
        set
        {
            int clamped = this.Items.Count == 0
                ? -1
                : Math.Clamp(value, 0, this.Items.Count - 1);
            // A clamp onto an entry that cannot be chosen leaves the highlight where it was, yet
            // raises anyway so a view that moved its own selection is pulled back.
            if (clamped is >= 0 && !this.Items[clamped].IsChoosable)
            {
                // An entry that cannot be chosen takes no highlight; the
                // view is told to show the current one again.
                this.Raise();
                return;
            }
            if (clamped != this.highlighted)
            {
                this.highlighted = clamped;
                this.Raise();
            }
        }
    }

    public string Query
    {
        get => this.query;
        set
        {
            string text = value ?? string.Empty;
            if (string.Equals(this.query, text, StringComparison.Ordinal))
            {
                return;
            }
            this.query = text;
            this.Raise();
            this.Refilter();
        }
    }

    /// <summary>Opens for the select cell with what the user started typing.</summary>
    public bool Open(int row, int sheetColumn, string? typed)
    {
        // On failure the list stays as it was but its entries are cleared, and IsOpen is left
        // untouched.
        if (!this.BuildItems(row, sheetColumn))
        {
            return false;
        }
        this.VisibleRow = row;
        this.Column = sheetColumn;
        this.IsOpen = true;
        // The query is set through the field, not the property, so a typed text equal to the old
        // query still refilters the freshly built list.
        this.query = typed ?? string.Empty;
        this.Refilter();
        this.Raise(nameof(this.IsOpen));
        this.Raise(nameof(this.Query));
        return true;
    }

    public void Move(int delta)
    {
        // With nothing highlighted, any move (even upward) lands on the first choosable entry, not
        // on the entry that delta would point to.
        if (this.highlighted < 0)
        {
            // Nothing highlighted yet; the first choosable entry is
            // highlighted right away.
            int firstChoosable = this.FirstChoosable();
            if (firstChoosable >= 0)
            {
                this.Highlighted = firstChoosable;
            }
            return;
        }
        int direction = Math.Sign(delta);
        int position = this.highlighted;
        // An entry that cannot be chosen is skipped while stepping.
        for (int remaining = Math.Abs(delta); remaining > 0; remaining--)
        {
            int next = position + direction;
            while (next >= 0 && next < this.Items.Count && !this.Items[next].IsChoosable)
            {
                next += direction;
            }
            if (next < 0 || next >= this.Items.Count)
            {
                break;
            }
            position = next;
        }
        this.Highlighted = position;
    }

    /// <summary>Only choosable entries take enter or a click.</summary>
    private int FirstChoosable()
    {
        for (int index = 0; index < this.Items.Count; index++)
        {
            if (this.Items[index].IsChoosable)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>Sets the highlighted entry into the cell; the caller moves on.</summary>
    public bool Choose()
        => this.highlighted >= 0
        && this.highlighted < this.Items.Count
        && this.ChooseItem(this.Items[this.highlighted]);

    /// <summary>Sets an entry into the cell (a click, or Tab/enter picked).</summary>
    public bool ChooseItem(BulkEditChoiceItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!this.IsOpen || !item.IsChoosable)
        {
            return false;
        }
        BulkEditValue? value = item.KeepsTyped
            ? BulkEditValue.OfText(this.TypedWords())
            : item.Value;
        // The row and column are copied before Close, so the values stay available when the host
        // is called and whatever handles Closed runs first.
        int row = this.VisibleRow;
        int sheetColumn = this.Column;
        this.Close(restoreFocus: true);
        // A reason row always sets the reason; a value row with a null value (only possible
        // outside a keep-typed entry) changes nothing but still closes and reports true.
        if (item.Reason is { } reason)
        {
            this.grid.ChooseReason(row, reason);
        }
        else if (value is not null)
        {
            this.grid.ChooseValue(row, sheetColumn, value);
        }
        return true;
    }

    /// <summary>Tab/right extends the reach: the entry, then the next column.</summary>
    public void ChooseAndMoveRight()
    {
        if (this.Choose())
        {
            this.MoveRightRequested?.Invoke();
        }
    }

    /// <summary>
    /// Closing twice does nothing, so Closed fires once for each opening.
    /// </summary>
    public void Close(bool restoreFocus)
    {
        if (!this.IsOpen)
        {
            return;
        }
        this.IsOpen = false;
        this.Raise(nameof(this.IsOpen));
        this.Closed?.Invoke(restoreFocus);
    }

    private static GridChoiceHost AdaptGrid(BulkEditGridViewModel grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        return new GridChoiceHost(grid);
    }

    private bool BuildItems(int row, int sheetColumn)
    {
        this.all.Clear();
        var content = new ChoiceListContent();
        // False from the host means this cell takes no ready list: a row that cannot be resolved,
        // no lookups, a locked cell, a stock cell with no stock change, or a column with no list.
        if (!this.grid.TryBuild(row, sheetColumn, content))
        {
            return false;
        }
        this.all.AddRange(content.Items);
        this.columnTitle = content.ColumnTitle;
        this.keepsText = content.KeepsText;
        this.capitaliseTyped = content.CapitaliseTyped;
        this.keepTypedNote = content.KeepTypedNote;
        this.Suggestions = content.Suggestions;
        return true;
    }

    // A free-text column's own entry: what the user typed, capitalised once
    // (a pharmacy styles "Panadol/500mg", not "panadol/500mg").
    private string TypedWords()
    {
        string text = this.query.Trim();
        // Only a non-empty text is capitalised, and only for a column that asks for it; otherwise
        // the trimmed text is kept as typed.
        return this.capitaliseTyped && text.Length > 0
            ? WordCapitalisation.Apply(text, 0, text.Length)
            : text;
    }

    private void Refilter()
    {
        // Query words are lower-cased and split on blanks; a lone ">" or "›" is dropped, so
        // "Antibiotic › Oral" filters on the two words only.
        string[] tokens = this.query.Trim()
            .ToLowerInvariant()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token != ">" && token != "›")
            .ToArray();
        var matched = new List<BulkEditChoiceItem>();
        foreach (BulkEditChoiceItem item in this.all)
        {
            if (tokens.Length != 0 && !Matches(item, tokens))
            {
                continue;
            }
            matched.Add(item);
            // At most 200 matches are listed, in the host's order; the keep-typed entry below may
            // still be added after them, making 201.
            if (matched.Count >= MaximumVisible)
            {
                break;
            }
        }
        // A free-text column survives any query: the typed words stand as an
        // entry of their own when the list has no spelling of them. Picking it
        // keeps what was typed rather than a path the user never chose.
        string typed = this.TypedWords();
        // The typed words are compared as paths, ignoring case and blanks around the separators,
        // so "antibiotic>oral" hides the entry when "Antibiotic › Oral" is already listed.
        if (this.keepsText
            && typed.Length > 0
            && !matched.Exists(item => string.Equals(
                SamePath(item.Title),
                SamePath(typed),
                StringComparison.OrdinalIgnoreCase)))
        {
            matched.Add(new BulkEditChoiceItem(
                this.grid.Localiser.Text(
                    BulkEditGridStringKeys.ChoiceKeepTyped,
                    new Dictionary<string, string> { ["text"] = typed }),
                this.keepTypedNote?.Invoke(typed),
                null,
                keepsTyped: true));
        }
        this.Items.Clear();
        foreach (BulkEditChoiceItem item in matched)
        {
            this.Items.Add(item);
        }
        this.header = tokens.Length == 0
            ? this.grid.Localiser.Text(
                BulkEditGridStringKeys.ChoiceHeaderAll,
                new Dictionary<string, string> { ["column"] = this.columnTitle })
            : this.grid.Localiser.Text(
                BulkEditGridStringKeys.ChoiceHeader,
                new Dictionary<string, string>
                {
                    ["column"] = this.columnTitle,
                    ["count"] = this.grid.Formatter.Count(matched.Count(item => !item.KeepsTyped)),
                    ["text"] = typed,
                });
        // The first choosable entry is highlighted.
        this.highlighted = this.FirstChoosable();
        this.Raise(nameof(this.Header));
        this.Raise(nameof(this.ShowNone));
        this.Raise(nameof(this.Suggestions));
        this.Raise(nameof(this.Highlighted));
    }

    // "›" and ">" spell the same cascade step; a typed path matches either.
    private static string SamePath(string text)
        => string.Join(" › ", text.Split(['>', '›']).Select(step => step.Trim()));

    private static bool Matches(BulkEditChoiceItem item, string[] tokens)
    {
        string title = item.Title.ToLowerInvariant();
        string detail = (item.Detail ?? string.Empty).ToLowerInvariant();
        // Title words are split on the same separators a title can use, so "panadol/500mg" gives
        // "panadol" and "500mg" as separate words for the typo check.
        var titleWords = title.Split([' ', '-', '/', '>', '·', ','],
            StringSplitOptions.RemoveEmptyEntries);
        // Each token is found in the title or the detail, or forgiven as a
        // typo of a single word of the title.
        foreach (string token in tokens)
        {
            // Matching is by substring, so "mg" finds "500mg"; the tokens are already lower-cased,
            // and the title and detail are lower-cased here to compare ordinally.
            if (title.Contains(token, StringComparison.Ordinal)
                || detail.Contains(token, StringComparison.Ordinal))
            {
                continue;
            }
            bool betters = false;
            foreach (string word in titleWords)
            {
                // The typo allowance is tried only against title words, never the detail, and only
                // after the plain substring test has failed.
                if (WordTypoMatch.Forgives(token, word))
                {
                    betters = true;
                    break;
                }
            }
            if (!betters)
            {
                return false;
            }
        }
        return true;
    }

    private void Raise([CallerMemberName] string? name = null)
        => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private sealed class GridChoiceHost : IChoiceListHost
    {
        private readonly BulkEditGridViewModel owner;

        public GridChoiceHost(BulkEditGridViewModel owner)
            => this.owner = owner;

        public ILocaliser Localiser
            => this.owner.Localiser;

        public IValueFormatter Formatter
            => this.owner.Formatter;

        public bool TryBuild(
            int row,
            int sheetColumn,
            ChoiceListContent content)
        {
            if (!this.owner.ResolveRow(row, out int index))
            {
                return false;
            }
            int specIndex = this.owner.SpecOfColumn(sheetColumn);
            BulkEditLookups? lookups = this.owner.Set?.Lookups;
            if (lookups is null)
            {
                return false;
            }
            // A negative spec index marks the stock column, whose entries are reasons rather than
            // values.
            if (specIndex < 0)
            {
                // The stock column: the reasons the view would accept.
                if (!this.owner.HasStockChange(index))
                {
                    return false;
                }
                content.ColumnTitle = this.owner.HeaderOf(sheetColumn);
                foreach (MovementReason reason in lookups.AdjustmentReasons)
                {
                    // A reason that does not fit stays listed but greyed, with a note saying it
                    // only lowers or only adds stock.
                    bool fits = this.owner.ReasonFitsRow(index, reason);
                    string? note = fits
                        ? null
                        : this.owner.Localiser.Text(MovementReasons.DirectionOf(reason)
                            == MovementDirection.Decrease
                            ? BulkEditGridStringKeys.ChoiceReasonOnlyLowers
                            : BulkEditGridStringKeys.ChoiceReasonOnlyAdds);
                    content.Items.Add(new BulkEditChoiceItem(
                        this.owner.ReasonTitle(reason), note, null, reason,
                        isChoosable: fits));
                }
                return true;
            }
            BulkEditColumnSpec spec = this.owner.Specs[specIndex];
            if (this.owner.IsCellLocked(index, specIndex))
            {
                return false;
            }
            content.ColumnTitle = this.owner.ColumnTitle(spec);
            switch (spec.Key.Column)
            {
                case BulkEditColumn.DosageForm:
                case BulkEditColumn.StorageConditions:
                {
                    IReadOnlyList<string> entries = spec.Key.Column
                        == BulkEditColumn.DosageForm
                            ? lookups.DosageForms
                            : lookups.StorageConditions;
                    foreach (string entry in entries)
                    {
                        content.Items.Add(new BulkEditChoiceItem(
                            entry, null, BulkEditValue.OfText(entry)));
                    }
                    // What is not in the short list is kept as typed.
                    content.KeepsText = true;
                    // The hint shows the first six entries.
                    content.Suggestions = string.Join(" · ", entries.Take(6));
                    break;
                }
                case BulkEditColumn.Status:
                    // A searchable two-entry list rather than a switch.
                    content.Items.Add(new BulkEditChoiceItem(
                        this.owner.Localiser.Text(BulkEditGridStringKeys.GridStatusActive),
                        null, BulkEditValue.OfState(ProductState.Active)));
                    content.Items.Add(new BulkEditChoiceItem(
                        this.owner.Localiser.Text(BulkEditGridStringKeys.GridStatusArchived),
                        null, BulkEditValue.OfState(ProductState.Archived)));
                    break;
                case BulkEditColumn.Unit:
                    foreach (BulkEditChoice unit in lookups.Units)
                    {
                        content.Items.Add(new BulkEditChoiceItem(
                            unit.Title, unit.Detail, BulkEditValue.OfCode(unit.Code)));
                    }
                    break;
                case BulkEditColumn.Kind:
                    foreach (BulkEditChoiceItem item in this.owner.KindChoiceItems())
                    {
                        content.Items.Add(item);
                    }
                    break;
                case BulkEditColumn.Category:
                    foreach (BulkEditChoiceItem item in this.owner.CategoryChoiceItems())
                    {
                        content.Items.Add(item);
                    }
                    // Category words the list does not know yet can be
                    // keyed in anyway.
                    content.KeepsText = true;
                    content.CapitaliseTyped = true;
                    content.KeepTypedNote = this.owner.CategoryTypedNote;
                    break;
                case BulkEditColumn.Brand:
                case BulkEditColumn.PreferredSupplier:
                    // The first entry clears the reference, so these columns can always be
                    // emptied.
                    content.Items.Add(new BulkEditChoiceItem(
                        this.owner.Localiser.Text(BulkEditGridStringKeys.ChoiceEmpty), null,
                        BulkEditValue.OfReference(null)));
                    foreach (BulkEditChoice choice in this.owner.ChoicesOf(spec.Key.Column))
                    {
                        content.Items.Add(new BulkEditChoiceItem(
                            choice.Title, choice.Detail,
                            BulkEditValue.OfReference(choice.Uid)));
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        public void ChooseValue(int row, int sheetColumn, BulkEditValue value)
            => this.owner.ChooseValue(row, sheetColumn, value);

        public void ChooseReason(int row, MovementReason reason)
            => this.owner.ChooseReason(row, reason);
    }
}
