namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>One salesperson as the chooser shows them: name, initials, the digit that picks them, and
/// whether they are the one on the sale or the highlighted row.</summary>
[global::TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SalespersonCommission)]
public sealed class SalespersonRow : System.ComponentModel.INotifyPropertyChanged
{
    private string numberText = string.Empty;
    private string name;
    private string initials;
    private bool isCurrent;
    private bool isHighlighted;

    /// <summary>What is announced for the row: its number and name together, or the name alone where the
    /// row has no number.</summary>
    public System.String AccessibleName { get; private set; } = string.Empty;

    public SalespersonRow(System.Guid uid, System.String name)
    {
        Uid = uid;
        this.name = name;
        // Initials are worked out once here and again only when the name changes, so reading them
        // never splits the name.
        initials = InitialsOf(name);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public System.Guid Uid { get; }

    /// <summary>Whether this row stands for no salesperson at all.</summary>
    public System.Boolean IsNone => Uid == System.Guid.Empty;

    public System.String Name => name;

    /// <summary>Empty for an empty name; one letter for a single word; otherwise the first letters of the
    /// first and last words.</summary>
    public System.String Initials => initials;

    /// <summary>The digit key that picks this row, or empty past the ninth visible row.</summary>
    public System.String NumberText => numberText;

    public System.Boolean HasNumber => numberText.Length > 0;

    public System.Boolean IsCurrent => isCurrent;

    public System.Boolean IsHighlighted => isHighlighted;

    internal void SetName(System.String value, System.String accessible)
    {
        // Name and initials are raised only on a real change, but the accessible name is still
        // passed on, since it can change with the number alone.
        if (name != value)
        {
            name = value;
            initials = InitialsOf(value);
            Raise(nameof(Name));
            Raise(nameof(Initials));
        }
        SetAccessible(accessible);
    }

    private static System.String InitialsOf(System.String value)
    {
        // Empty and blank words are dropped, so "  ana  maria " gives "AM" and a name of spaces
        // gives empty rather than failing on words[0][0].
        var words = value.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        return words.Length switch
        {
            0 => string.Empty,
            1 => char.ToUpperInvariant(words[0][0]).ToString(),
            _ => string.Concat(char.ToUpperInvariant(words[0][0]), char.ToUpperInvariant(words[^1][0])),
        };
    }

    /// <summary>
    /// NumberText and HasNumber change together, so both are raised whenever the text differs;
    /// going from "9" to "" turns HasNumber off.
    /// </summary>
    internal void SetNumber(System.String value, System.String accessible)
    {
        if (numberText != value)
        {
            numberText = value;
            Raise(nameof(NumberText));
            Raise(nameof(HasNumber));
        }
        SetAccessible(accessible);
    }

    internal void SetCurrent(System.Boolean value)
    {
        if (isCurrent != value)
        {
            isCurrent = value;
            Raise(nameof(IsCurrent));
        }
    }

    internal void SetHighlighted(System.Boolean value)
    {
        if (isHighlighted != value)
        {
            isHighlighted = value;
            Raise(nameof(IsHighlighted));
        }
    }

    /// <summary>
    /// Called by both SetName and SetNumber with the same text during a rebuild, so the equality
    /// check keeps the second call from raising again.
    /// </summary>
    private void SetAccessible(System.String value)
    {
        if (AccessibleName != value)
        {
            AccessibleName = value;
            Raise(nameof(AccessibleName));
        }
    }

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] System.String? property = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
}
