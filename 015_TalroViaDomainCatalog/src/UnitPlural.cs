using System.Collections.Frozen;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The singular and plural forms of a unit's short label.
///
/// The catalogue stores one label — the singular ("piece", "pack", "bag") — and this derives the
/// plural on demand.
///
/// The rule is English number agreement: a form takes its plural EXCEPT when the quantity is exactly
/// one. <c>0</c>, <c>1.5</c> and <c>21</c> all pluralise; a plural is never shown for one; and a form
/// already ending in "s" ("hours") is left alone.
/// </summary>
public static class UnitPlural
{
    /// <summary>
    /// The forms appending "s" would mangle — shown unchanged at any count. Matched WHOLE and
    /// CASE-INSENSITIVELY.
    /// </summary>
    private static readonly FrozenSet<string> Unchanged = new[]
    {
        "g", "mg", "m", "mm", "cm", "km", "l", "ml", "ft", "in",
        "sqft", "sqm", "sqyd", "dz", "oz", "lb"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="shortForm"/>, trimmed, in its plural: unchanged if it is blank, already ends in
    /// "s", is one of the fixed forms ("dz", "g"), or holds a character other than an ASCII letter,
    /// digit, space, "-", "." or "/", or does not end in a letter ("pkt.").
    /// </summary>
    public static string Of(string shortForm)
    {
        ArgumentNullException.ThrowIfNull(shortForm);

        var form = shortForm.Trim();
        // Blank input, the fixed metric and imperial forms, and anything with punctuation or a
        // trailing non-letter come back trimmed but otherwise as given.
        if (form.Length == 0 || Unchanged.Contains(form) || !IsPluralisable(form)) return form;

        // The last character is lowered so "BOX" and "box" take the same ending; the original
        // casing is kept in the result.
        var last = char.ToLowerInvariant(form[^1]);
        // Sibilant endings take "es" ("box" gives "boxes", "inch" gives "inches"), and a form
        // already ending in "s" is returned unchanged.
        return last switch
        {
            's' => form,
            'x' or 'z' => form + "es",
            _ when form.EndsWith("ch", StringComparison.OrdinalIgnoreCase) || form.EndsWith("sh", StringComparison.OrdinalIgnoreCase) => form + "es",
            _ => form + "s"
        };
    }

    /// <summary>
    /// The form of <paramref name="shortForm"/> to show for <paramref name="quantity"/>: the plural,
    /// except exactly one keeps the singular. A negative quantity measures the same amount.
    /// </summary>
    public static string For(string shortForm, decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(shortForm);
        // Only an exact magnitude of one keeps the singular. So -1 shows "piece", while 1.0001 and
        // 0 show "pieces".
        return Math.Abs(quantity) == decimal.One ? shortForm : Of(shortForm);
    }

    private static bool IsPluralisable(string form)
    {
        foreach (var c in form)
        {
            if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or ' ' or '-' or '.' or '/'))
                return false;
        }
        // The character check has already passed, so a form like "pkt." or "a4" is refused here
        // only because its last character is not a letter.
        return char.IsAsciiLetter(form[^1]);
    }
}
