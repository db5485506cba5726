namespace TalroVia.Application.Sales;

/// <summary>
/// Collapses a sold-out scanner's repeated code to the unit it repeats.
/// </summary>
/// <remarks>
/// Some scanner configurations, on a read once the session is sold out, deliver the sold code repeated
/// back to back with no separator. The clerk scans one of something that is not there; the drawer gets
/// that many.
/// <para>
/// Collapsing is deliberately NOT "always take the first copy". It applies only when the whole string
/// is one unit repeated at least twice AND the unit is itself long enough to be a scan code — so a
/// genuine "  " search, or a code that merely begins with its unit elsewhere, is left alone.
/// </para>
/// </remarks>
public static class RepeatedScanCode
{
    /// <summary>
    /// The shortest unit that is collapsed. A 1- or 2-character "unit" would accidentally collapse
    /// ordinary repeated characters; nothing the POS scans is that short.
    /// </summary>
    public const int MinimumUnitLength = 3;

    /// <summary>
    /// Tries to collapse <paramref name="text"/> to a single repeated unit.
    /// </summary>
    /// <returns>
    /// True, with the unit, when the whole string is that unit at least twice. False leaves
    /// <paramref name="unit"/> empty and the caller treats it as any other query.
    /// </returns>
    public static bool TryCollapse(string text, out string unit)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Candidates run from shortest to longest, so the smallest repeating unit wins:
        // "ABCABCABCABC" collapses to "ABC", not "ABCABC". The upper bound of half the length
        // guarantees at least two copies.
        for (var candidate = MinimumUnitLength; candidate <= text.Length / 2; candidate++)
        {
            // A unit that does not divide the length cannot tile it; "ABCABCA" (7) skips 3 and
            // never matches.
            if (text.Length % candidate != 0) continue;
            if (!IsRepetition(text, candidate)) continue;

            unit = text[..candidate];
            return true;
        }
        unit = string.Empty;
        return false;
    }

    private static bool IsRepetition(string text, int length)
    {
        // Comparing each character with the one a unit earlier checks every copy against the first
        // in a single pass.
        for (var i = length; i < text.Length; i++)
            if (text[i] != text[i - length]) return false;
        return true;
    }
}
