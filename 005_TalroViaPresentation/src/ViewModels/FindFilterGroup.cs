/*
 * Holds one filter question's fixed texts and options together with the options currently chosen,
 * and reports changes to that choice. Assigning Selected raises both the binding notification and
 * the internal Changed event. SetQuietly updates the choice but raises only the binding
 * notification. Both paths do nothing when the chosen keys are unchanged.
 */
using System.ComponentModel;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One attribute-or-column question's word list with the chosen ones.</summary>
public sealed class FindFilterGroup : INotifyPropertyChanged
{
    private IReadOnlyList<PickerOption> selected = [];

    public FindFilterGroup(
        FindFilterKind kind, string heading, IReadOnlyList<PickerOption> options,
        string placeholder, string searchPlaceholder, string noResults, string clearLabel)
    {
        Kind = kind;
        Heading = heading;
        Options = options;
        Placeholder = placeholder;
        SearchPlaceholder = searchPlaceholder;
        NoResults = noResults;
        ClearLabel = clearLabel;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal event EventHandler? Changed;

    public FindFilterKind Kind { get; }
    public string Heading { get; }
    public IReadOnlyList<PickerOption> Options { get; }
    public string Placeholder { get; }
    public string SearchPlaceholder { get; }
    public string NoResults { get; }
    public string ClearLabel { get; }

    public IReadOnlyList<PickerOption> Selected
    {
        get => selected;
        set
        {
            var next = value ?? [];
            // Null is stored as an empty list, so Keys and SameKeys read a list; an equal key
            // sequence raises nothing.
            if (SameKeys(selected, next))
            {
                return;
            }

            selected = next;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    internal IEnumerable<string> Keys => selected.Select(option => (string)option.Key);

    /// <summary>
    /// Raises PropertyChanged for binding but not Changed, so anything subscribed to Changed does
    /// not react to this update.
    /// </summary>
    internal void SetQuietly(IReadOnlyList<PickerOption> value)
    {
        if (SameKeys(selected, value))
        {
            return;
        }

        selected = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
    }

    /// <summary>
    /// Order counts: picks [a, b] and [b, a] differ, so reordering the same picks is reported as a
    /// change.
    /// </summary>
    private static bool SameKeys(IReadOnlyList<PickerOption> left, IReadOnlyList<PickerOption> right) =>
        left.Count == right.Count && left.Select(option => option.Key)
            .SequenceEqual(right.Select(option => option.Key));
}
