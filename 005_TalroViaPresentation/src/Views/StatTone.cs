namespace TalroVia.Presentation.Views;

/// <summary>
/// The colour a tile's number is drawn in, naming a meaning rather than the shade — every value has to survive in all
/// three modes, and none of them is ever what carries the meaning on its own.
/// </summary>
public enum StatTone
{
    Neutral,
    Warn,
    Danger,
    Positive,
    Muted,
    /// <summary>A figure worth a look, drawn in the accent rather than a warning colour.</summary>
    Info,
    /// <summary>A count that leads somewhere, drawn in the accent blue.</summary>
    Blue,
    /// <summary>A figure that holds a value, as opposed to <see cref="Empty"/>.</summary>
    Value,
    /// <summary>The name other screens give <see cref="Warn"/>.</summary>
    Warning = Warn,
    /// <summary>The name other screens give <see cref="Danger"/> for a shortfall.</summary>
    Negative = Danger,
    /// <summary>The name other screens give <see cref="Danger"/> for a loss.</summary>
    Loss = Danger,
    /// <summary>A figure with nothing in it yet, drawn like <see cref="Muted"/>.</summary>
    Empty = Muted,
}
