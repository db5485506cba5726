using System.Collections.Immutable;
using System.Runtime.InteropServices;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Sales;

/// <summary>
/// How saving a shortcut edit ended; only Saved stored anything.
/// </summary>
public enum ShortcutEditOutcome
{
    Saved = 1,
    NotPermitted = 2,

    /// <summary>Another action may be reached by the pressed combination — the screen says which.</summary>
    Conflicts = 3,

    /// <summary>A binding no PC keyboard delivers, or one that would strand the screen — nothing was saved.</summary>
    Unusable = 4,

    /// <summary>A departure that would strip the shortcut off the method key used to unlock the screen.</summary>
    MethodKeyRefused = 5,
    /// <summary>
    /// Saving failed for a reason none of the other values name.
    /// </summary>
    Failed = 6,
}

/// <summary>The shortcut exceptions recorded for roles (the settings page).</summary>
public interface IShortcutOverrideStore
{
    /// <summary>
    /// The recorded departures from the default shortcuts, across every role.
    /// </summary>
    IReadOnlyList<ShortcutOverride> All();

    /// <summary>Replaces one role's set and appends one action-log row naming both sides of it.</summary>
    void Replace(Guid roleUid, IReadOnlyList<ShortcutOverride> departures);
}

/// <summary>A key a shortcut can be bound to.</summary>
public enum ShortcutKey
{
    /// <summary>
    /// Enum values are explicit and are not in letter order, so a stored binding keeps its key only
    /// while these numbers stay the same.
    /// </summary>
    None = 0,
    A = 1,
    C = 2,
    D = 3,
    E = 4,
    F = 16,
    L = 17,
    I = 5,
    K = 6,
    M = 15,
    N = 7,
    O = 8,
    P = 9,
    Q = 18,
    H = 19,
    V = 20,
    R = 10,
    S = 11,
    T = 12,
    X = 13,
    Z = 14,
    F1 = 21,
    F2 = 22,
    F3 = 23,
    F4 = 24,
    F5 = 25,
    F6 = 26,
    F7 = 27,
    F8 = 28,
    F9 = 29,
    F10 = 30,
    F11 = 31,
    F12 = 32,
    Delete = 41,
    Up = 42,
    Down = 43,
    Enter = 44,
    Escape = 45,
    End = 46,
    Plus = 47,
    Minus = 48,
    Slash = 49,
    Zero = 50,
    Y = 51,
}

/// <summary>The modifier keys held with a shortcut key.</summary>
[Flags]
public enum ShortcutModifiers
{
    /// <summary>
    /// Flags combine, so Control | Shift is 3.
    /// </summary>
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
}

/// <summary>Whether a shortcut profile could be applied.</summary>
public enum ShortcutProfileVerdict
{
    Applied = 1,
    Conflicts = 2,
    Unusable = 3,
}

/// <summary>Where a shortcut binding applies.</summary>
public enum ShortcutScope
{
    /// <summary>
    /// Where the binding applies, from the counter alone up to everywhere.
    /// </summary>
    Counter = 1,
    Page = 2,
    Everywhere = 3,
    Window = 4,
    Dialog = 5,
}
