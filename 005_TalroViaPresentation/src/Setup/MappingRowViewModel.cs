using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One field of the import's match step: the file column picked for it, and a status line that says whether a
/// required field still needs one, an optional one has none, or the column was matched by its heading or chosen.
/// </summary>
public sealed class MappingRowViewModel : INotifyPropertyChanged
{
    private readonly string neededText;
    private readonly string missingText;
    private readonly string matchedText;
    private readonly string chosenText;
    private readonly Action changed;
    private ColumnChoice? selected;
    private bool chosenByHand;

    public MappingRowViewModel(string field, string label, bool isRequired, IReadOnlyList<ColumnChoice> choices,
        ColumnChoice? found, string pickName, string neededText, string missingText, string matchedText,
        string chosenText, Action changed)
    {
        Field = field ?? throw new ArgumentNullException(nameof(field));
        Label = label ?? throw new ArgumentNullException(nameof(label));
        IsRequired = isRequired;
        Choices = choices ?? throw new ArgumentNullException(nameof(choices));
        PickName = pickName;
        this.neededText = neededText;
        this.missingText = missingText;
        this.matchedText = matchedText;
        this.chosenText = chosenText;
        this.changed = changed ?? throw new ArgumentNullException(nameof(changed));
        // Choice 0 is "not imported"; a field with no heading match starts there.
        selected = found ?? (choices.Count > 0 ? choices[0] : null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The field's key.</summary>
    public string Field { get; }

    /// <summary>The field's shown name.</summary>
    public string Label { get; }

    /// <summary>True when the import cannot run without a column for this field.</summary>
    public bool IsRequired { get; }

    /// <summary>"Not imported" followed by every file column.</summary>
    public IReadOnlyList<ColumnChoice> Choices { get; }

    /// <summary>The picker's accessible name.</summary>
    public string PickName { get; }

    /// <summary>The picked column; setting it is the user's choice.</summary>
    public ColumnChoice? Selected
    {
        get => selected;
        set
        {
            if (Equals(selected, value))
            {
                return;
            }

            selected = value;
            chosenByHand = true;
            Raise(nameof(Selected));
            Raise(nameof(ColumnIndex));
            Raise(nameof(HasColumn));
            Raise(nameof(Status));
            changed();
        }
    }

    /// <summary>The picked file column's index, or -1 when the field is not imported.</summary>
    public int ColumnIndex => selected?.Index ?? -1;

    /// <summary>True when a file column is picked.</summary>
    public bool HasColumn => ColumnIndex >= 0;

    /// <summary>The field's match status.</summary>
    public string Status => !HasColumn
        ? (IsRequired ? neededText : missingText)
        : (chosenByHand ? chosenText : matchedText);

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
