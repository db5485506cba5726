namespace TalroVia.Presentation.Views;

/// <summary>Whether a pairing names something that will happen or something that stays put.</summary>
/// <remarks>
/// A carrier rather than decoration: colour carries the same meaning, and a change needs nothing from the
/// reader (DoDontList).
/// </remarks>
public enum DoDontFlavour { Changes, Keeps }
