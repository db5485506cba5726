namespace TalroVia.Presentation.Localisation;

/// <summary>
/// None is 0 and the default. Zero is 1, not 0, so don't treat the values as counts.
/// </summary>
public enum PluralCategory
{
    None = 0,

    Zero,

    One,

    Two,

    Few,

    Many,

    Other,

    /// <summary>
    /// Names the cardinal rule set itself, not a form: a catalogue may not use it as a plural
    /// form's name.
    /// </summary>
    Cardinal
}
