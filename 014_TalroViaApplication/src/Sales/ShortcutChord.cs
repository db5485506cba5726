namespace TalroVia.Application.Sales;

/// <summary>A key together with the modifiers held while it is pressed.</summary>
/// <remarks>
/// <para>
/// <see cref="Key"/> == <see cref="ShortcutKey.None"/> means <i>no chord at all</i> (unbound),
/// distinct from a modifier with no key. <see cref="ShortcutModifiers.None"/> is a plain key.
/// </para>
/// </remarks>
public readonly record struct ShortcutChord(ShortcutKey Key, ShortcutModifiers Modifiers)
{
    /// <summary>No chord at all — the command stays nameable in Settings but no key fires it.</summary>
    public static ShortcutChord None => default;

    /// <summary>True when this carries a key at all (an unbound command carries none).</summary>
    public bool IsPresent => Key != ShortcutKey.None;

    /// <summary>Builds a plain chord.</summary>
    public static ShortcutChord Of(ShortcutKey key) => new(key, ShortcutModifiers.None);

    /// <summary>Builds a Ctrl chord.</summary>
    public static ShortcutChord Ctrl(ShortcutKey key) => new(key, ShortcutModifiers.Control);

    /// <summary>Builds a Shift chord.</summary>
    public static ShortcutChord Shift(ShortcutKey key) => new(key, ShortcutModifiers.Shift);

    /// <summary>Builds a Ctrl+Shift chord.</summary>
    public static ShortcutChord CtrlShift(ShortcutKey key) =>
        new(key, ShortcutModifiers.Control | ShortcutModifiers.Shift);

    /// <summary>Builds a Ctrl+Alt chord.</summary>
    public static ShortcutChord CtrlAlt(ShortcutKey key) =>
        new(key, ShortcutModifiers.Control | ShortcutModifiers.Alt);

    /// <summary>Builds an Alt chord — the usual shape of a menu access key.</summary>
    public static ShortcutChord Alt(ShortcutKey key) => new(key, ShortcutModifiers.Alt);
}
