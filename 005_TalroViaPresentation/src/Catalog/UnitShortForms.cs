/*
 * Holds the installed code-to-short-form table that Of looks up.
 */
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Catalog;

public static class UnitShortForms
{
    /// <summary>
    /// Replaced whole by Install and never mutated, so readers see either the old table or the new
    /// one.
    /// </summary>
    private static volatile Dictionary<string, string> snapshot = new(StringComparer.Ordinal);

    public static void Install(IEnumerable<(string Code, string ShortForm)> units)
    {
        ArgumentNullException.ThrowIfNull(units);
        var replacement = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (code, shortForm) in units)
            if (code.Length > 0 && shortForm.Length > 0) replacement[code] = shortForm;
        snapshot = replacement;
    }

    /// <summary>
    /// Empty, null or unknown codes come back unchanged.
    /// </summary>
    public static string? Of(string? code) => code is { Length: > 0 } && snapshot.TryGetValue(code, out var shortForm) ? shortForm : code;
}
