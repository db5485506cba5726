namespace TalroVia.Presentation.Views;

/// <summary>
/// The colour a tile's number is drawn in, naming a meaning rather than the shade — every value has to survive in all
/// three modes, and none of them is ever what carries the meaning on its own.
/// </summary>
public enum StatTone { Neutral, Warn, Danger, Positive, Muted }
