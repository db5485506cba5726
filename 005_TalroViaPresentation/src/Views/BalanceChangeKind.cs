namespace TalroVia.Presentation.Views;

/// <remarks>
/// What the balance did across a tick -- kept apart from the direction and the tone because the screen speaks it, the
/// emphasis is taken from these two rather than from the words, and nothing worded "owes" is ever negated to make the
/// opposite figure read right from the same sentence.
/// </remarks>
public enum BalanceChangeKind { Unchanged, Increase, Decrease }
