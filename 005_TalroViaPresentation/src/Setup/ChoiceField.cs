using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One entry of a setup step's option list: the stored identifier, its display text, and the optional
/// preview it renders with. Implements <see cref="INotifyPropertyChanged"/> so
/// <see cref="ChoiceField.Sync"/> can refresh a surviving entry in place rather than rebuilding the list.
/// </summary>
public sealed class ChoiceOption : INotifyPropertyChanged
{
    private string name;
    private string preview;

    public ChoiceOption(string value, string name, string preview)
    {
        Value = value;
        // Null text is stored as empty so HasPreview and ShowName can read Length without null
        // checks.
        this.name = name ?? string.Empty;
        this.preview = preview ?? string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The stored identifier, comparisons always go ordinal.</summary>
    public string Value { get; }

    public string Name { get => name; }

    public string Preview { get => preview; }

    /// <summary>True when this entry has a preview to draw.</summary>
    public bool HasPreview => preview.Length > 0;

    /// <summary>
    /// True when the name is worth showing: it is not empty, and either there is no preview or the name
    /// differs from the stored identifier.
    /// </summary>
    public bool ShowName => name.Length > 0 && (preview.Length == 0 || !string.Equals(name, Value, StringComparison.Ordinal));

    /// <summary>Refreshes this entry's owned text in place.</summary>
    public void Update(string newName, string newPreview)
    {
        newName ??= string.Empty;
        newPreview ??= string.Empty;
        // Returning early keeps a refresh with identical text from raising change events on every
        // entry.
        if (string.Equals(name, newName, StringComparison.Ordinal) && string.Equals(preview, newPreview, StringComparison.Ordinal))
        {
            return;
        }

        name = newName;
        preview = newPreview;
        // An empty property name signals that every property changed, so Name, Preview, HasPreview
        // and ShowName all refresh together.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// One choice setting's dropdown: <see cref="Options"/> the list to draw, <see cref="Selected"/> the
/// current one. <see cref="Sync"/> updates surviving items in place when the set of choices is
/// unchanged, and <see cref="Reselect"/> re-finds the current option from the stored value.
/// </summary>
public sealed class ChoiceField : INotifyPropertyChanged
{
    private readonly Func<string> read;
    private readonly Action<string> write;
    private ChoiceOption? selected;

    /// <summary>The list to draw: the setting's options, plus the stored value if nothing offers it.</summary>
    public ObservableCollection<ChoiceOption> Options { get; } = new();

    public ChoiceField(Func<string> get, Action<string> set)
    {
        ArgumentNullException.ThrowIfNull(get);
        ArgumentNullException.ThrowIfNull(set);
        read = get;
        write = set;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The option in <see cref="Options"/> matching the stored value. Writing one persists it.</summary>
    public ChoiceOption? Selected
    {
        get => selected;
        set
        {
            // A null write is ignored, so it never clears the choice or stores anything; only
            // Reselect can leave Selected null.
            if (value is null || ReferenceEquals(value, selected))
            {
                return;
            }

            selected = value;
            // Listeners hear of the change before the setting is written.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            write(value.Value);
        }
    }

    /// <summary>
    /// Re-renders every option and re-picks the current one. The list is rebuilt only when its set of
    /// choices changes; otherwise each entry is refreshed in place.
    /// </summary>
    /// <param name="source">The setting's options in display order, stored identifier first.</param>
    public void Sync(IReadOnlyList<(string value, string name, string preview)> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        string current = read();
        List<(string value, string name, string preview)> wanted = source.ToList();
        // Without this entry a stored value no longer offered would match nothing, and Selected
        // would stay null.
        if (!wanted.Any(option => string.Equals(option.value, current, StringComparison.Ordinal)))
        {
            // The stored value is no longer offered here, keep it selectable instead of letting the
            // dropdown invent one of its own.
            wanted.Insert(0, (current, current, string.Empty));
        }

        // Entries are reused only when the same identifiers appear in the same order. Any added,
        // removed or reordered choice rebuilds the whole list.
        if (wanted.Count == Options.Count && wanted.Select((option, index) => string.Equals(option.value, Options[index].Value, StringComparison.Ordinal)).All(match => match))
        {
            for (int position = 0; position < wanted.Count; position++)
            {
                Options[position].Update(wanted[position].name, wanted[position].preview);
            }
        }
        else
        {
            // The old instance is dropped silently. Reselect then compares its match against null
            // and raises Selected for the new instance. Clearing Options may write null to
            // Selected, and the setter ignores that.
            selected = null;
            Options.Clear();
            foreach ((string value, string name, string preview) in wanted)
            {
                Options.Add(new ChoiceOption(value, name, preview));
            }
        }

        // Reselect runs on both paths, so Selected always ends up as the entry whose Value equals
        // the stored value.
        Reselect();
    }

    /// <summary>Re-finds the current option from the stored value.</summary>
    public void Reselect()
    {
        string current = read();
        ChoiceOption? match = Options.FirstOrDefault(option => string.Equals(option.Value, current, StringComparison.Ordinal));
        // Reference comparison: an entry refreshed in place keeps its identity and raises nothing.
        if (ReferenceEquals(match, selected))
        {
            return;
        }

        selected = match;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
    }
}
