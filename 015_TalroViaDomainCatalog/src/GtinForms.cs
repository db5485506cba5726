namespace TalroVia.Domain.Catalog;

/// <summary>
/// GTIN digit-form helpers: equivalence and zero-padding between the four ratified GTIN
/// forms — GTIN-8, GTIN-12 (UPC-A), GTIN-13 (EAN-13), GTIN-14 (ITF-14) — all of which
/// validate under <see cref="BarcodeGenerator.IsValidGtin"/>. Surfaced for the discount
/// qualification sweep: "7640143500307"
/// should be able to match "07640143500307", and vice versa.
/// </summary>
/// <remarks>
/// <para><b>Pure and storage-free.</b> The helpers never touch the data layer and never
/// accept an incomplete code — the architect's stated risk for the matcher is that
/// <c>LIKE</c>-style prefix/suffix padding over a column could pad across mixed-form rows;
/// <see cref="Canonical"/>'s strip-then-pad-to-14 form gives a unique canonical key per
/// numeric value, so callers that look up by canonical form cannot cross-match across
/// distinct values.</para></remarks>
public static class GtinForms
{
    /// <summary>
    /// The ratified GTIN digit lengths — GTIN-8, GTIN-12 (UPC-A), GTIN-13 (EAN-13) and
    /// GTIN-14 — that <see cref="OtherForms"/> zero-pads to.
    /// </summary>
    private static readonly int[] FormLengths = [8, 12, 13, 14];

    /// <summary>
    /// The GTIN-14 canonical length: <see cref="Canonical"/> strips leading zeros, then
    /// pads to this.
    /// </summary>
    public const int CanonicalLength = 14;

    /// <summary>True for any of the four ratified GTIN forms — re-exports the existing
    /// <see cref="BarcodeGenerator.IsValidGtin"/> check rather than adding a parallel
    /// predicate, so the two paths cannot drift.</summary>
    /// <param name="code">The candidate digit string.</param>
    public static bool IsGtin(string code) => code is not null && BarcodeGenerator.IsValidGtin(code);

    /// <summary>
    /// Returns every other GTIN form of <paramref name="code"/>'s numeric value: its leading
    /// zeros are stripped and the value is zero-padded to each ratified GTIN length it fits,
    /// in ladder order, leaving out the form equal to <paramref name="code"/> itself. Returns
    /// an empty list for a code that is not a GTIN per <see cref="IsGtin"/>, for an all-zero
    /// code, and when no other form exists.
    /// </summary>
    public static IReadOnlyList<string> OtherForms(string code)
    {
        if (code is null || !IsGtin(code))
        {
            // ISO lengths 8/12/13/14.
            return [];
        }

        // The numeric value is compared without its leading zeros, so "07640143500307" and
        // "7640143500307" both strip to the same 13 digits.
        var stripped = code.TrimStart('0');
        if (stripped.Length == 0)
        {
            // A code of all zeros is not a real code; nothing else to form.
            return [];
        }

        var forms = new List<string>(capacity: FormLengths.Length);
        foreach (var length in FormLengths)
        {
            // A form is produced only when the stripped value fits its length. For example, a
            // stripped 13-digit value yields just the 13- and 14-digit forms, never 8 or 12.
            if (stripped.Length <= length)
            {
                var padded = stripped.PadLeft(length, '0');
                // The input's own form is skipped, so a 13-digit input returns only its 14-digit
                // padding and never echoes itself.
                if (!string.Equals(padded, code, StringComparison.Ordinal))
                {
                    // The forms are added in the order 8, 12, 13, 14, so callers always see the
                    // shortest length first.
                    forms.Add(padded);
                }
            }
        }

        return forms;
    }

    /// <summary>
    /// The GTIN forms of <paramref name="code"/>'s numeric value — the input itself first,
    /// then <see cref="OtherForms"/> in ladder order. When there is no other form (or the
    /// input is not a GTIN), just the input itself is returned.
    /// </summary>
    public static IReadOnlyList<string> AllForms(string code)
    {
        // A null input is rejected here, whereas OtherForms and Canonical quietly treat null as
        // "not a GTIN".
        ArgumentNullException.ThrowIfNull(code);

        var others = OtherForms(code);
        if (others.Count == 0)
        {
            // No other form (or not a GTIN at all): nothing to add to the input itself.
            return [code];
        }

        // The input takes slot 0 and the other forms follow in their ladder order, with no
        // duplicates, because OtherForms already leaves the input out.
        var result = new string[1 + others.Count];
        result[0] = code;
        for (var i = 0; i < others.Count; i++)
        {
            result[i + 1] = others[i];
        }

        return result;
    }

    /// <summary>
    /// Normalizes a GTIN to its GTIN-14 form by stripping leading zeros and zero-padding
    /// on the left to <see cref="CanonicalLength"/> digits. Returns
    /// <see langword="null"/> for a non-GTIN input rather than padding arbitrary digit
    /// strings, and for an all-zero code. Callers that compare equivalence prefer this
    /// normalized form.
    /// </summary>
    /// <param name="code">The candidate digit string.</param>
    /// <returns>The canonical 14-digit form, or <see langword="null"/> when
    /// <paramref name="code"/> is not a ratified GTIN.</returns>
    public static string? Canonical(string code)
    {
        if (code is null || !IsGtin(code))
        {
            return null;
        }

        // Because the zeros are stripped before padding, every length form of the same value maps
        // to one 14-digit key. For example, "7640143500307" becomes "07640143500307".
        var stripped = code.TrimStart('0');
        // An all-zero GTIN has no canonical key, so it never matches anything, not even another
        // all-zero code.
        return stripped.Length == 0 ? null : stripped.PadLeft(CanonicalLength, '0');
    }

    /// <summary>
    /// True when <paramref name="first"/> and <paramref name="second"/> are GTIN
    /// equivalents in the special case the spec's Theory 2 / Mod-10 constraint pins down:
    /// the two literal strings differ but canonicalize to the same 14-digit form. False
    /// when either argument fails <see cref="IsGtin"/>, and false for the trivial case
    /// where both arguments are already the same string (those are not "different forms
    /// of a code" — the caller already has the code, there is nothing to surface).
    /// </summary>
    /// <param name="first">The first GTIN candidate.</param>
    /// <param name="second">The second GTIN candidate.</param>
    public static bool AreForms(string first, string second)
    {
        // Identical strings return false before any validation takes place, so this also holds
        // when they are not GTINs.
        if (string.Equals(first, second, StringComparison.Ordinal))
        {
            return false;
        }

        var canonicalFirst = Canonical(first);
        // A null first canonical form ends the check, which keeps two non-GTIN or all-zero inputs,
        // both null, from counting as equal.
        return canonicalFirst is not null && string.Equals(canonicalFirst, Canonical(second), StringComparison.Ordinal);
    }
}
