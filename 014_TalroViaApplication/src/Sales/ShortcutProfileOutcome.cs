namespace TalroVia.Application.Sales;

/// <summary>The result of asking about or saving a shortcut profile change.</summary>
public readonly record struct ShortcutProfileOutcome(
    ShortcutProfileVerdict Verdict,
    IReadOnlyList<ShortcutConflict>? Conflicting = null,
    IReadOnlyList<SalesCommand>? Rejected = null)
{
    /// <summary>The commands the change departs from their default by a chord they cannot be written with
    /// — taken whole, since applying part of it would leave a profile that answers no key to the
    /// command an operator tried to give one. Empty unless the verdict is
    /// <see cref="ShortcutProfileVerdict.Unusable"/>.</summary>
    public IReadOnlyList<SalesCommand> Unusable => Rejected ?? [];

    /// <summary>The overrides in conflict with what the change would have saved, in the order they
    /// were offered. Empty unless the verdict is <see cref="ShortcutProfileVerdict.Conflicts"/>.</summary>
    public IReadOnlyList<ShortcutConflict> Conflicts => Conflicting ?? [];
}
