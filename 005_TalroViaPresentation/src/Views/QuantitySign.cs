namespace TalroVia.Presentation.Views;

/// <summary>
/// Which way a quantity moved between what was shown and what is shown, so the sign on it belongs to its tone.
/// </summary>
/// <remarks>
/// Carried over from the other port so both speak the same signing rule — and the same reasoning applies, because the
/// sign is this column's own, not the shared figure formatter's.
/// </remarks>
public enum QuantitySign { Zero, Increase, Decrease }
