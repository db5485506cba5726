using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TalroVia.Presentation.Localisation;

#pragma warning disable CA1724 // A model the host opens: naming it for the namespace it sits in helps no one

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The state behind the floating picker: a live search box, a highlight, and a
/// ticked set.
///
/// It shows at most <see cref="MaxRows"/> hits, and every ticked row is shown
/// even when the query has filtered it out: hiding a choice you have already
/// made is worse than going over the cap.
///
/// When the caller filters for itself (<see cref="SetFiltersLocally"/>), the
/// query never touches the rows: <see cref="QueryTyped"/> fires after it
/// changes and the caller answers with <see cref="SetOptions"/> with whatever
/// its own search returned. The cap and the ticked set stay here.
/// </summary>
public sealed class MultiPickerModel : INotifyPropertyChanged
{
    /// <summary>
    /// The most rows a picker shows at once. A picker lists choices and lets
    /// you search; it does not promise to show the whole list.
    /// </summary>
    public const int MaxRows = 200;

    private readonly Dictionary<object, MultiPickerRow> rowsByKey = [];
    private readonly ObservableCollection<MultiPickerRow> rows = [];
    private IReadOnlyList<Views.PickerOption> options = [];
    private IReadOnlyList<Views.PickerOption> chosen = [];

    private bool filtersLocally = true;
    private string query = string.Empty;
    private int highlightedIndex = -1;

    private ILocaliser? localiser;
    private string searchPlaceholder = string.Empty;
    private string emptyText = string.Empty;
    private string noResultsText = string.Empty;
    private string selectedText = string.Empty;
    private string clearText = string.Empty;
    private string doneText = string.Empty;
    private string actionText = string.Empty;
    private string heading = string.Empty;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the caller's selection should change to the given set.</summary>
    public event Action<IReadOnlyList<Views.PickerOption>>? ChoiceRequested;

    /// <summary>
    /// Raised after the query changes, when the caller owns filtering and should
    /// feed the new results back through <see cref="SetOptions"/>.
    /// </summary>
    public event Action? QueryTyped;

    /// <summary>Raised when the single action button is pressed.</summary>
    public event Action? ActionRequested;

    /// <summary>The prepared widest options; the host measures before show.</summary>
    public IReadOnlyList<Views.PickerOption> WidthCandidates { get; private set; } = [];

    /// <summary>The hits after filtering and capping, in source order. Bound once.</summary>
    public ObservableCollection<MultiPickerRow> Rows => rows;

    /// <summary>True when there is at least one row to show.</summary>
    public bool HasRows => rows.Count > 0;

    /// <summary>The one sentence the box shows in place of its rows; empty when there are some.</summary>
    public string EmptySentence => rows.Count > 0 ? string.Empty : Query.Trim().Length > 0 ? noResultsText : emptyText;

    /// <summary>True when <see cref="EmptySentence"/> has text to show.</summary>
    public bool ShowEmptySentence => EmptySentence.Length > 0;

    /// <summary>The search text.</summary>
    public string Query
    {
        get => query;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(query, text, StringComparison.Ordinal))
            {
                return;
            }
            query = text;
            Raise(nameof(Query));
            // Rebuild runs before QueryTyped, so a caller that filters for itself sees the old
            // rows until it answers with SetOptions.
            Rebuild(highlightFirst: true);
            QueryTyped?.Invoke();
        }
    }

    /// <summary>Index of the highlighted row, or -1 when none is.</summary>
    public int HighlightedIndex => highlightedIndex;

    /// <summary>How many options are chosen.</summary>
    public int ChosenCount => chosen.Count;

    /// <summary>True when something is chosen, so Clear all is offered.</summary>
    public bool CanClear => chosen.Count > 0;

    /// <summary>The word the search box shows when empty.</summary>
    public string SearchPlaceholder => searchPlaceholder;

    /// <summary>"1 selected" / "3 selected", from the localiser's plural rule.</summary>
    public string SelectedText => selectedText;

    /// <summary>The Clear all button's label.</summary>
    public string ClearText => clearText;

    /// <summary>The Done button's label.</summary>
    public string DoneText => doneText;

    /// <summary>The extra action button's label; empty when there is none.</summary>
    public string ActionText => actionText;

    /// <summary>True when the host gave the extra action button a label.</summary>
    public bool HasAction => actionText.Length > 0;

    /// <summary>True when the default footer shows: no extra actions.</summary>
    public bool ShowsDefaultFooter => actionText.Length == 0;

    /// <summary>The small-caps section line above the rows; empty when there is none.</summary>
    public string Heading => heading;

    /// <summary>True when there is a heading to show.</summary>
    public bool HasHeading => heading.Length > 0;

    /// <summary>Sets the extra action button's label and the section heading; empty hides each.</summary>
    public void SetExtras(string action, string caption)
    {
        actionText = action ?? string.Empty;
        heading = (caption ?? string.Empty).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        Raise(nameof(ActionText));
        Raise(nameof(HasAction));
        Raise(nameof(ShowsDefaultFooter));
        Raise(nameof(Heading));
        Raise(nameof(HasHeading));
    }

    /// <summary>Fires the action event; the host answers by closing.</summary>
    public void RequestAction() => ActionRequested?.Invoke();

    /// <summary>
    /// Lets the host own filtering: typing only raises the query event, and the
    /// rows change when the caller answers with <see cref="SetOptions"/>.
    /// </summary>
    public void SetFiltersLocally(bool value)
    {
        if (filtersLocally == value) { return; }
        filtersLocally = value;
        Rebuild(highlightFirst: false);
    }

    /// <summary>
    /// Sets the choices offered. Also widens the window: a choice longer than
    /// the widest the caller handed in grows the picker horizontally rather
    /// than being clipped, so choices are never hidden.
    /// </summary>
    public void SetOptions(IEnumerable<Views.PickerOption>? offered)
    {
        // The list is copied, so a later change to the caller's sequence does not reach the rows
        // until SetOptions is called again; null offers nothing.
        options = offered is null ? [] : [.. offered];
        WidthCandidates = Widest(options);
        Raise(nameof(WidthCandidates));
        Rebuild(highlightFirst: false);
    }

    /// <summary>
    /// Keeps the five highest-scoring options, highest first. Title counts in full, Detail at 0.8
    /// but at most 25, Trailing at 0.8: a 10-character title, 40-character detail and 5-character
    /// trailing scores 10 + 25 + 4 = 39. On a tie the earlier option stays ahead.
    /// </summary>
    private static List<Views.PickerOption> Widest(IReadOnlyList<Views.PickerOption> all)
    {
        var held = new List<(double Score, Views.PickerOption Option)>();
        foreach (var option in all)
        {
            var score = option.Title.Length + Math.Min(option.Detail.Length * 0.8, 25) + option.Trailing.Length * 0.8;
            // Once five are held, an option that does not beat the lowest is skipped without a
            // search.
            if (held.Count == 5 && score <= held[^1].Score) { continue; }
            var at = held.FindIndex(entry => score > entry.Score);
            held.Insert(at < 0 ? held.Count : at, (score, option));
            if (held.Count > 5) { held.RemoveAt(held.Count - 1); }
        }
        return [.. held.Select(entry => entry.Option)];
    }

    /// <summary>Gives the model the chosen options, whoever else chose them.</summary>
    public void SetChosen(IReadOnlyList<Views.PickerOption>? list)
    {
        // The new list is stored even when its keys match, so the model holds the caller's latest
        // option objects; only a change of keys or order raises and rebuilds.
        var replacement = list ?? [];
        var same = SameKeys(chosen, replacement);
        chosen = replacement;
        if (same) { return; }
        Raise(nameof(ChosenCount));
        Raise(nameof(CanClear));
        UpdateSelectedText();
        Rebuild(highlightFirst: false);
    }

    /// <summary>
    /// Replaces the query for a reopen. Returns true when the new query is not
    /// empty - the caller then raises the query event, since nothing else
    /// would tell the caller's search to rerun.
    /// </summary>
    public bool ResetQuery(string seed)
    {
        var text = seed ?? string.Empty;
        // Unlike the Query setter, this never raises QueryTyped; the return value leaves that to
        // the caller.
        var changed = !string.Equals(query, text, StringComparison.Ordinal);
        query = text;
        if (changed)
        {
            Raise(nameof(Query));
            Rebuild(highlightFirst: text.Length > 0);
            if (text.Length == 0) { MoveTo(-1); }
        }
        else if (highlightedIndex >= 0 && text.Length == 0)
        {
            // Same query but now empty: the highlight is dropped so a reopened empty picker starts
            // with nothing highlighted.
            MoveTo(-1);
        }
        return text.Length > 0;
    }

    /// <summary>Hands the model the words its UI shows - its labels and empty states, and the localiser for Selected's count.</summary>
    public void SetWords(ILocaliser? words, string search, string empty, string noResults)
    {
        localiser = words;
        searchPlaceholder = search ?? string.Empty;
        emptyText = empty ?? string.Empty;
        noResultsText = noResults ?? string.Empty;
        clearText = words?.Text(MultiPickerStringKeys.Clear) ?? string.Empty;
        doneText = words?.Text(MultiPickerStringKeys.Done) ?? string.Empty;
        Raise(nameof(SearchPlaceholder));
        Raise(nameof(ClearText));
        Raise(nameof(DoneText));
        Raise(nameof(EmptySentence));
        Raise(nameof(ShowEmptySentence));
        UpdateSelectedText();
    }

    /// <summary>Moves the highlight by the given rows, stopping at the ends rather than wrapping.</summary>
    public void Move(int delta)
    {
        // With no rows there is nothing to clamp against; Clamp would throw with a max of -1.
        if (rows.Count == 0) { return; }
        MoveTo(Math.Clamp(highlightedIndex + delta, 0, rows.Count - 1));
    }

    /// <summary>Highlights the row under the mouse.</summary>
    public void Highlight(MultiPickerRow row) => MoveTo(rows.IndexOf(row));

    /// <summary>Toggles the highlighted row; leaves the box open.</summary>
    public void ToggleHighlighted()
    {
        if (highlightedIndex >= 0 && highlightedIndex < rows.Count)
        {
            Toggle(rows[highlightedIndex]);
        }
    }

    /// <summary>
    /// Toggles one choice and announces the new selection. Selecting a row that
    /// the caller later removes or filters out leaves it ticked, still shown at
    /// the top of the rows - a choice the operator made is never hidden.
    /// </summary>
    public void Toggle(MultiPickerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The set is not changed here; ChoiceRequested carries the proposed set, and the ticks
        // only move once the caller answers with SetChosen.
        var next = chosen.ToList();
        var existing = next.FindIndex(option => Equals(option.Key, row.Option.Key));
        if (existing >= 0) { next.RemoveAt(existing); } else { next.Add(row.Option); }
        ChoiceRequested?.Invoke(next);
    }

    /// <summary>Clears the whole selection.</summary>
    public void ClearAll()
    {
        if (chosen.Count > 0)
        {
            ChoiceRequested?.Invoke([]);
        }
    }

    private static bool SameKeys(IReadOnlyList<Views.PickerOption> left, IReadOnlyList<Views.PickerOption> right)
    {
        if (ReferenceEquals(left, right)) { return true; }
        if (left.Count != right.Count) { return false; }
        for (var index = 0; index < left.Count; index++)
        {
            if (!Equals(left[index].Key, right[index].Key)) { return false; }
        }
        return true;
    }

    /// <summary>Keeps the "3 selected" line matching the count.</summary>
    private void UpdateSelectedText()
    {
        selectedText = localiser is null
            ? chosen.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
            : localiser.Plural(MultiPickerStringKeys.Selected, chosen.Count,
                new Dictionary<string, string> { ["count"] = chosen.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) });
        Raise(nameof(SelectedText));
    }

    /// <summary>
    /// Returns the row for an option, reusing the one already built for its key
    /// when there is one so its tick and highlight survive a rebuild.
    /// </summary>
    private MultiPickerRow RowFor(Views.PickerOption option)
    {
        // Adopt refreshes the reused row with the newer option, so text changes show without a new
        // row.
        if (rowsByKey.TryGetValue(option.Key, out var existing))
        {
            existing.Adopt(option);
            return existing;
        }
        var created = new MultiPickerRow(option);
        rowsByKey[option.Key] = created;
        return created;
    }

    private void Rebuild(bool highlightFirst)
    {
        // The highlighted row is remembered by reference, so the highlight follows that row when
        // rows shift around it.
        var held = highlightedIndex >= 0 && highlightedIndex < rows.Count ? rows[highlightedIndex] : null;
        var chosenKeys = new HashSet<object>(chosen.Select(option => option.Key));
        var needle = query.Trim();
        // A blank or whitespace query matches everything, as does any query when the caller
        // filters for itself.
        var matchLocally = filtersLocally && needle.Length > 0;

        var hits = new List<MultiPickerRow>();
        var hitKeys = new HashSet<object>();
        foreach (var option in options)
        {
            // The cap counts only hits; ticked rows pinned later come on top of it, so Rows can
            // hold more than MaxRows.
            if (hits.Count == MaxRows) { break; }
            if (matchLocally && !option.Title.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                && !option.Detail.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            // A key offered twice gives one row; the first occurrence wins.
            if (!hitKeys.Add(option.Key)) { continue; }
            var row = RowFor(option);
            row.IsChosen = chosenKeys.Contains(option.Key);
            hits.Add(row);
        }
        var desired = new List<MultiPickerRow>();
        var pinned = new HashSet<object>();
        foreach (var option in chosen)
        {
            // Ticked options already among the hits keep their place there; the rest are pinned
            // above the hits, in chosen order, once per key.
            if (hitKeys.Contains(option.Key) || !pinned.Add(option.Key)) { continue; }
            var row = RowFor(option);
            row.IsChosen = true;
            desired.Add(row);
        }
        desired.AddRange(hits);

        var changed = Apply(desired);
        // Rows no longer shown are dropped from the cache so it does not grow with every search;
        // skipped when nothing changed.
        if (changed && rowsByKey.Count > desired.Count)
        {
            var live = new HashSet<MultiPickerRow>(desired);
            foreach (var stale in rowsByKey.Where(pair => !live.Contains(pair.Value)).Select(pair => pair.Key).ToList())
            {
                rowsByKey.Remove(stale);
            }
        }

        int heldAt;
        // Highlight order: first row when asked, else the held row where it now sits, else the old
        // index trimmed to the new length, which gives -1 when there are no rows.
        MoveTo(highlightFirst
            ? (rows.Count > 0 ? 0 : -1)
            : held is not null && (heldAt = rows.IndexOf(held)) >= 0 ? heldAt : Math.Min(highlightedIndex, rows.Count - 1));
        // HasRows is raised only on a change, but the empty sentence also depends on the query, so
        // it is raised every time.
        if (changed) { Raise(nameof(HasRows)); }
        Raise(nameof(EmptySentence));
        Raise(nameof(ShowEmptySentence));
    }

    /// <summary>
    /// Makes <see cref="rows"/> hold exactly <paramref name="desired"/>, in that
    /// order, replacing in place rather than clearing: an ItemsControl rebuilds
    /// its containers when its source is reset, which leaves nothing to animate.
    /// </summary>
    private bool Apply(List<MultiPickerRow> desired) => KeptRowList.Apply(rows, desired);

    private void MoveTo(int index)
    {
        // Anything below -1 becomes -1, and an empty list always gives -1.
        var target = rows.Count == 0 ? -1 : Math.Clamp(index, -1, rows.Count - 1);
        // Every row's flag is rewritten even when the index is unchanged, since the row at that
        // index may be a different one after a rebuild.
        for (var position = 0; position < rows.Count; position++)
        {
            rows[position].IsHighlighted = position == target;
        }
        if (highlightedIndex == target) { return; }
        highlightedIndex = target;
        Raise(nameof(HighlightedIndex));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
