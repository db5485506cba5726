using System.ComponentModel;
using FluentIcons.Common;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Search;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// One filter entry's folded cache: folded once, when the picker sets, instead of
/// folded again at every keystroke against a name that never changed.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditFilterEntry(object key, string title)
{
    internal object Key { get; } = key;
    internal string Title { get; } = title;
    internal string Folded { get; } = SearchNormaliser.Normalise(title);
    /// <summary>
    /// Empty words are dropped, so a title with repeated spaces yields no empty word for typo
    /// matching.
    /// </summary>
    internal string[] Words { get; } = SearchNormaliser.Normalise(title).Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// One picker behind one narrowing: a category, producer, supplier, stock location
/// or attribute. Several options can be chosen at once, so every filter is a picker,
/// not a dropdown of one.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditFilterPicker : INotifyPropertyChanged
{
    /// <summary>The offered entries, folded once when the picker sets.</summary>
    private BulkEditFilterEntry[] entries = Array.Empty<BulkEditFilterEntry>();

    /// <summary>
    /// The offered entries as options, in entry order: uncounted after <see cref="SetEntries"/>,
    /// with their counts once <see cref="Apply"/> pushes them in.
    /// </summary>
    private PickerOption[] counted = Array.Empty<PickerOption>();

    /// <summary>Key to position, so <see cref="SelectedOptions"/> finds its options in a dictionary, not a scan.</summary>
    private Dictionary<object, int> positions = [];
    /// <summary>
    /// This is what the list shows: counted narrowed by query, or counted itself when the query is
    /// empty.
    /// </summary>
    private IReadOnlyList<PickerOption> options = Array.Empty<PickerOption>();
    private List<object> chosen = [];
    private string query = string.Empty;
    private string name = string.Empty;
    private string searchPlaceholder = string.Empty;
    private string anyText = string.Empty;
    private string noMatchesText = string.Empty;
    private string clearLabel = string.Empty;

    internal BulkEditFilterPicker(BulkEditFacetKind kind, Guid? attributeUid = null)
    {
        Kind = kind;
        AttributeUid = attributeUid;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the operator changes the choice.</summary>
    internal event EventHandler? Changed;

    public BulkEditFacetKind Kind { get; }

    /// <summary>Which attribute, when <see cref="Kind"/> is an attribute.</summary>
    public Guid? AttributeUid { get; }

    public string Name => name;
    public string SearchPlaceholder => searchPlaceholder;

    /// <summary>The text shown when nothing is chosen.</summary>
    public string AnyText => anyText;

    public string NoMatchesText => noMatchesText;
    public string ClearLabel => clearLabel;

    public IReadOnlyList<PickerOption> Options => options;

    public string Query
    {
        get => query;
        set
        {
            // A null value becomes empty, which clears the narrowing and restores the whole list.
            var text = value ?? string.Empty;
            if (string.Equals(query, text, StringComparison.Ordinal))
                return;

            query = text;
            Notify(nameof(Query));

            options = Narrow(text);
            Notify(nameof(Options));
        }
    }

    /// <summary>
    /// The options the operator chose. Empty means no constraint on this axis.
    /// Always a read-only copy.
    /// </summary>
    public IReadOnlyList<PickerOption> SelectedOptions
    {
        // Lookup, not a scan per chosen key.
        get => [.. chosen.Select(key =>
                positions.TryGetValue(key, out var pos) ? counted[pos] : null)
                    .OfType<PickerOption>()];
        set
        {
            // Duplicate keys are collapsed, so choosing the same option twice counts as one
            // choice. The order of first appearance is kept.
            var keys = value is null
                ? new List<object>()
                : [.. value.Select(option => option.Key).Distinct()];

            // Ignore identical observations so that repeated writes of the same
            // selection do not raise a change.
            if (keys.SequenceEqual(chosen))
                return;

            chosen = keys;
            // This raises Changed but not PropertyChanged for SelectedOptions. The setter's caller
            // already holds the new value.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    internal IReadOnlyList<object> ChosenKeys => chosen;

    /// <summary>The folded entries.</summary>
    internal BulkEditFilterEntry[] Entries => entries;

    /// <summary>Titles of the chosen options.</summary>
    internal IReadOnlyList<string> ChosenTitles() =>
        [.. chosen.Select(key => positions.TryGetValue(key, out var pos) ? entries[pos].Title : null).OfType<string>()];

    /// <summary>
    /// The options for the given entries, each carrying its formatted count.
    /// </summary>
    internal static PickerOption[] Build(
        BulkEditFilterEntry[] forEntries, Func<object, int> count, IValueFormatter formatter)
    {
        var built = new PickerOption[forEntries.Length];
        for (var i = 0; i < forEntries.Length; i++)
        {
            var entry = forEntries[i];
            built[i] = new PickerOption(
                entry.Key,
                entry.Title,
                string.Empty,
                Trailing: formatter.Count(count(entry.Key)));
        }

        return built;
    }

    /// <summary>
    /// Every string the picker shows, each behind its own guard so unchanged text
    /// raises no change.
    /// </summary>
    internal void Relabel(string label, string placeholder, string any, string noMatches, string clear)
    {
        if (name != label)
        {
            name = label;
            Notify(nameof(Name));
        }

        if (searchPlaceholder != placeholder)
        {
            searchPlaceholder = placeholder;
            Notify(nameof(SearchPlaceholder));
        }

        // These three are grouped: if any one differs, all three are replaced and notified
        // together.
        if (anyText != any || noMatchesText != noMatches || clearLabel != clear)
        {
            anyText = any;
            noMatchesText = noMatches;
            clearLabel = clear;
            Notify(nameof(AnyText));
            Notify(nameof(NoMatchesText));
            Notify(nameof(ClearLabel));
        }
    }

    /// <summary>Fresh offers in; choices no longer offered are dropped.</summary>
    internal void SetEntries(BulkEditFilterEntry[] offered)
    {
        // The array reference is kept as given. Apply relies on reference equality with it to
        // reject counts built for an earlier array.
        entries = offered;

        positions = [];
        for (var i = 0; i < offered.Length; i++)
            positions[offered[i].Key] = i;

        // No counting here: the offered list appears uncounted and the counts arrive
        // afterwards through Apply.
        counted = [.. offered.Select(entry => new PickerOption(entry.Key, entry.Title, string.Empty, Trailing: string.Empty))];
        // Chosen keys that are no longer offered are dropped silently. Changed is not raised, so
        // listeners are not told the constraint narrowed.
        chosen = chosen.Where(positions.ContainsKey).ToList();
        options = Narrow(query);
        Notify(nameof(SelectedOptions));
        Notify(nameof(Options));
    }

    /// <summary>
    /// The same entries with their counts. Guarded on the entry list matching — a newer
    /// <see cref="SetEntries"/> replaced it, and writing these counts over the new offers
    /// would match them by position to the wrong entries.
    /// </summary>
    internal void Apply(BulkEditFilterEntry[] forEntries, PickerOption[] built)
    {
        // The length check also keeps a mismatched built array from being indexed out of range by
        // Narrow.
        if (!ReferenceEquals(forEntries, entries) || built.Length != entries.Length)
            return;

        counted = built;
        options = Narrow(query);
        Notify(nameof(SelectedOptions));
        Notify(nameof(Options));
    }

    internal void ClearChoice()
    {
        if (chosen.Count == 0)
            return;

        // Changed is raised only when something was chosen. Clearing an empty choice raises
        // nothing.
        chosen = [];
        Notify(nameof(SelectedOptions));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every term must <i>reach</i> an option's folded name — inside the name, or
    /// forgiven as a typo of one of its words. Options whose name starts with the
    /// first term come first.
    /// </summary>
    /// <remarks>
    /// Clearing the box leaves the whole list.
    /// </remarks>
    private IReadOnlyList<PickerOption> Narrow(string typed)
    {
        // The query is folded the same way as the titles, so terms compare ordinally against
        // Folded and Words.
        var terms = SearchNormaliser.Normalise(typed).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
            return counted;

        // Prefix matches go to the first list, the rest to the second, which is appended.
        var ranked = new List<PickerOption>();
        var lead = new List<PickerOption>();

        for (var i = 0; i < entries.Length; i++)
            if (terms.All(term => Reaches(entries[i], term)))
                (entries[i].Folded.StartsWith(terms[0], StringComparison.Ordinal) ? ranked : lead).Add(counted[i]);

        ranked.AddRange(lead);
        return ranked;
    }

    /// <summary>Contained in the folded name, or forgiven by <see cref="WordTypoMatch.Forgives"/> against one of its words.</summary>
    private static bool Reaches(BulkEditFilterEntry entry, string term)
    {
        // A plain substring match is tried first. Only terms that miss it fall through to the
        // per-word typo check.
        if (entry.Folded.Contains(term, StringComparison.Ordinal))
            return true;

        foreach (var word in entry.Words)
            if (WordTypoMatch.Forgives(term, word))
                return true;

        return false;
    }

    private void Notify(string property) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
