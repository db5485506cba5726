namespace TalroVia.Domain.Customers;

/// <summary>
/// The dot colours a group may be given (03 track 07 FR.4) — and the rule that turns whatever a
/// row happens to hold into a canonical colour.
/// </summary>
/// <remarks>
/// <para>A colour is a <i>mark</i>, never a fact: it tells the cashier this is the wholesale
/// person before the row is read, and it means nothing else. Two groups sharing one is allowed
/// because nothing keys on it.</para>
///
/// <para><see cref="Normalise"/> is the single place that reduces a stored value to the
/// canonical upper-case <c>#RRGGBB</c> form, or to "no colour" when the value is not a
/// <c>#RRGGBB</c> colour at all.</para>
/// </remarks>
public static class CustomerGroupColours
{
    /// <summary>
    /// The swatches the edit dialog offers a group (FR.4); the last, slate, is the neutral one.
    /// </summary>
    public static IReadOnlyList<string> Palette { get; } =
    [
        "#2563EB", // blue 600
        "#0891B2", // cyan 600
        "#0D9488", // teal 600
        "#16A34A", // green 600
        "#CA8A04", // yellow 600
        "#D97706", // amber 600
        "#DC2626", // red 600
        "#DB2777", // pink 600
        "#7C3AED", // violet 600
        "#475569", // slate 600
    ];

    /// <summary>
    /// The canonical colour a row's raw value resolves to, or <c>""</c> for "no colour" (FR.4).
    /// </summary>
    /// <remarks>
    /// A <c>#RRGGBB</c> value (surrounding whitespace ignored) is returned upper-cased, so
    /// <c>#7c3aed</c> becomes <c>#7C3AED</c>. Anything else (<c>"red"</c>, free-form junk from a
    /// tenant database edited by hand) falls out as "" — the group saves; it simply wears no
    /// colour until the operator picks one.
    /// </remarks>
    public static string Normalise(string? colour)
    {
        // Null and blank both reach the length test as an empty string and come back as "no
        // colour".
        string value = (colour ?? string.Empty).Trim();
        // Exactly seven characters with a leading hash: "#7c3aed" passes this test, while "#fff",
        // "7C3AED" and "#7C3AED00" fall out here.
        if (value.Length != 7 || value[0] != '#')
        {
            return string.Empty;
        }

        // Only the six characters after the hash are checked; a single non-hex one, as in
        // "#12345G", rejects the whole value.
        for (int i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(value[i]))
            {
                return string.Empty;
            }
        }

        // Invariant upper-casing keeps the result the same under any UI culture, so two spellings
        // of one colour compare equal.
        return value.ToUpperInvariant();
    }
}
