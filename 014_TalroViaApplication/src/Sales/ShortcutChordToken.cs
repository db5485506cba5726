namespace TalroVia.Application.Sales;

/// <summary>The string form of a chord — <c>"ctrl+shift+o"</c>, <c>"o"</c>, <c>""</c>.</summary>
/// <remarks>
/// <para>
/// Parsing is tolerant about case and about the order the modifiers are written in, because the
/// document is hand-editable. <b>Modifiers are written in one fixed order going out</b> — ctrl,
/// shift, alt — so a round trip does not manufacture a spurious diff on a file nobody edited.
/// </para>
/// <para>
/// The empty string is <i>no chord</i>: the command stays nameable in Settings but no key fires it.
/// </para>
/// </remarks>
public static class ShortcutChordToken
{
    /// <summary>No chord — the command is nameable but unbound.</summary>
    public const string None = "";

    private const char Separator = '+';

    public static string Format(ShortcutChord chord)
    {
        // An unbound chord writes as the empty token, which TryParse reads back as no chord.
        if (!chord.IsPresent)
        {
            return None;
        }

        // Written in one fixed order so the document does not churn between saves: ctrl, shift, alt.
        var prefix = string.Empty;

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Control))
        {
            prefix += "ctrl+";
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Shift))
        {
            prefix += "shift+";
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Alt))
        {
            prefix += "alt+";
        }

        // Key names go out lower-cased; TryParse ignores case, so the token round-trips.
        return prefix + chord.Key.ToString().ToLowerInvariant();
    }

    /// <summary>True when <paramref name="token"/> is modifiers followed by a key, or empty.</summary>
    /// <remarks>An empty token is no chord. Unknown key names and unknown or misplaced modifiers are
    /// declined — the caller keeps what was already there rather than guessing what was meant.</remarks>
    public static bool TryParse(string? token, out ShortcutChord chord)
    {
        chord = ShortcutChord.None;

        // Whitespace-only counts as empty and parses as no chord, with true returned rather than
        // false.
        if (string.IsNullOrWhiteSpace(token))
        {
            return true;
        }

        // Everything before the last part is a modifier and the last part is the key, so
        // "shift+ctrl+o" reads as Ctrl+Shift+O.
        var parts = token.Trim().ToLowerInvariant().Split(Separator);
        var modifiers = ShortcutModifiers.None;

        // A repeated modifier only sets the same flag again, so "ctrl+ctrl+o" parses like
        // "ctrl+o".
        for (var index = 0; index < parts.Length - 1; index++)
        {
            switch (parts[index])
            {
                case "ctrl":
                    modifiers |= ShortcutModifiers.Control;
                    break;

                case "shift":
                    modifiers |= ShortcutModifiers.Shift;
                    break;

                case "alt":
                    modifiers |= ShortcutModifiers.Alt;
                    break;

                default:
                    return false;
            }
        }

        // Numeric text parses as an enum value too; IsDefined turns away numbers that name no key,
        // and None is refused since it would mean no chord.
        if (!Enum.TryParse(parts[^1], ignoreCase: true, out ShortcutKey key)
            || key == ShortcutKey.None
            || !Enum.IsDefined(key))
        {
            return false;
        }

        chord = new ShortcutChord(key, modifiers);
        return true;
    }

    /// <summary>The lenient form: <see cref="ShortcutChord.None"/> for anything unreadable.</summary>
    /// <remarks>A caller that must distinguish unreadable from none uses <see cref="TryParse"/>.</remarks>
    public static ShortcutChord Parse(string? token) =>
        TryParse(token, out var chord) ? chord : ShortcutChord.None;

    /// <summary><c>"Ctrl+Shift+O"</c> for the UI, in a fixed modifier order.</summary>
    /// <remarks>
    /// A separate axis from <see cref="Format"/>: that one is the lower-case token, this one is prose.
    /// Modifier order is fixed here too, so the displayed chord never reshuffles between renders.
    /// </remarks>
    public static string Display(ShortcutChord chord)
    {
        if (!chord.IsPresent)
        {
            return string.Empty;
        }

        var prefix = string.Empty;

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Control))
        {
            prefix += "Ctrl+";
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Shift))
        {
            prefix += "Shift+";
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Alt))
        {
            prefix += "Alt+";
        }

        // Short names and symbols for the keys whose enum names would read poorly on screen; every
        // other key shows its enum name.
        var key = chord.Key switch
        {
            ShortcutKey.Delete => "Del",
            ShortcutKey.Escape => "Esc",
            ShortcutKey.Up => "↑",
            ShortcutKey.Down => "↓",
            ShortcutKey.Plus => "+",
            ShortcutKey.Minus => "-",
            ShortcutKey.Slash => "/",
            ShortcutKey.Zero => "0",
            _ => chord.Key.ToString(),
        };

        return prefix + key;
    }
}
