/*
 * Reduces names to comparison keys and suggests the closest known name or unit code for a mistyped
 * import value. NameKey runs each name through ImportText.Fold, then drops spaces, apostrophes,
 * hyphens, periods and underscores and spells "&" as "and". Suggest and SuggestUnit compare the
 * typed key with each candidate key through Distance, a bounded edit distance in which swapping
 * two adjacent characters costs one edit. The number of edits allowed grows with key length, and
 * drops to zero when either key contains a digit. A suggestion is returned only when exactly one
 * candidate is closest, so a tie yields null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.MoneyHomeCore)]
public static class ImportNameSuggester
{
    /// <summary>
    /// Keys shorter than 4 characters get no fuzzy match, keys of 4 to 7 allow one edit, and longer
    /// keys allow two: "bolt" gets 1 and "cabinets" gets 2.
    /// </summary>
    private const int ShortestFuzzyKey = 4;
    private const int LongestOneEditKey = 7;

    public static string NameKey(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        string folded = ImportText.Fold(name);
        var key = new StringBuilder(folded.Length);
        foreach (char c in folded)
        {
            switch (c)
            {
                case ' ':
                case '\'':
                case '-':
                case '.':
                case '_':
                case '’':
                    continue;
                // An ampersand left after folding becomes "and", so a name written with "&" can
                // reach the same key as one that spells out "and".
                case '&':
                    key.Append("and");
                    continue;
            }

            key.Append(c);
        }
        return key.ToString();
    }

    public static string? Suggest(string typed, IEnumerable<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(candidates);

        string typedKey = NameKey(typed);
        // Input made only of dropped characters has an empty key, and an empty key never yields a
        // suggestion.
        if (typedKey.Length == 0) return null;

        int allowed = AllowedEdits(typedKey);
        string? best = null;
        int bestDistance = int.MaxValue;
        bool tied = false;
        foreach (string candidate in candidates)
        {
            if (candidate is null) continue;
            string candidateKey = NameKey(candidate);
            if (candidateKey.Length == 0) continue;

            // A digit on either side allows only exact key equality, so "M6bolt" is never offered
            // for "M8bolt" although they are one edit apart.
            int limit = HasDigit(typedKey) || HasDigit(candidateKey) ? 0 : allowed;
            int distance = Distance(typedKey, candidateKey, limit);
            if (distance > limit) continue;

            // A strictly closer candidate clears any earlier tie.
            if (distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
                tied = false;
            }
            else if (distance == bestDistance
                     && !string.Equals(best, candidate, StringComparison.Ordinal))
            {
                // Repeats of the same candidate string do not tie. Two different strings that fold
                // to one key both score 0, so they tie and give null.
                tied = true;
            }
        }
        return tied ? null : best;
    }

    public static string? SuggestUnit(string typed, IEnumerable<ImportUnit> units)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(units);

        string typedKey = NameKey(typed);
        if (typedKey.Length == 0) return null;

        // Keys are built once per usable unit, leaving out null and archived units, and both
        // passes below reuse them.
        var candidates = new List<(string Code, List<string> Keys)>();
        foreach (ImportUnit unit in units)
        {
            if (unit is not null && !unit.IsArchived)
                candidates.Add((unit.Code, KeysOf(unit)));
        }

        var singulars = SingularForms(typedKey);
        string? exact = null;
        int exactHits = 0;
        foreach ((string code, List<string> keys) in candidates)
        {
            // In the exact pass a unit counts when any of its keys equals the typed key or one of
            // its singular forms. Two or more such units return null without trying the fuzzy
            // pass.
            if (!keys.Exists(singulars.Contains)) continue;
            exactHits++;
            exact = code;
        }
        if (exactHits > 0) return exactHits == 1 ? exact : null;

        int allowed = AllowedEdits(typedKey);
        if (allowed == 0) return null;

        string? best = null;
        int bestDistance = int.MaxValue;
        bool tied = false;
        foreach ((string code, List<string> keys) in candidates)
        {
            int unitBest = int.MaxValue;
            foreach (string key in keys)
            {
                int limit = HasDigit(typedKey) || HasDigit(key) ? 0 : allowed;
                int distance = Distance(typedKey, key, limit);
                if (distance > limit) continue;
                unitBest = Math.Min(unitBest, distance);
            }
            // unitBest stays int.MaxValue when none of the unit's keys fall within the limit.
            if (unitBest > allowed) continue;

            if (unitBest < bestDistance)
            {
                best = code;
                bestDistance = unitBest;
                tied = false;
            }
            else if (unitBest == bestDistance)
            {
                // Any second unit at the best distance ties, because there is no check for equal
                // codes here.
                tied = true;
            }
        }
        return tied ? null : best;
    }

    /// <summary>
    /// Collects at most five distinct, non-empty keys: the code, the name, the abbreviation, and
    /// the plural forms of the abbreviation and the name. The plural forms are skipped for empty
    /// values.
    /// </summary>
    private static List<string> KeysOf(ImportUnit unit)
    {
        var keys = new List<string>(6);
        AddKey(keys, unit.Code);
        AddKey(keys, unit.Name);
        AddKey(keys, unit.Abbreviation);
        if (unit.Abbreviation.Length > 0)
            AddKey(keys, UnitPlural.Of(unit.Abbreviation));
        if (unit.Name.Length > 0)
            AddKey(keys, UnitPlural.Of(unit.Name));
        return keys;
    }

    private static void AddKey(List<string> keys, string name)
    {
        string key = NameKey(name);
        if (key.Length > 0 && !keys.Contains(key))
            keys.Add(key);
    }

    /// <summary>
    /// Offers each suffix-stripped reading alongside the key itself, so "batteries" gives
    /// "batteries", "battery", "batteri" and "batterie". The length guards keep at least two
    /// characters before each suffix.
    /// </summary>
    private static HashSet<string> SingularForms(string key)
    {
        var forms = new HashSet<string>(StringComparer.Ordinal) { key };
        if (key.Length > 4 && key.EndsWith("ies", StringComparison.Ordinal))
            forms.Add(key[..^3] + "y");
        if (key.Length > 3 && key.EndsWith("es", StringComparison.Ordinal))
            forms.Add(key[..^2]);
        if (key.Length > 2 && key.EndsWith('s'))
            forms.Add(key[..^1]);
        return forms;
    }

    private static bool HasDigit(string key)
        => key.AsSpan().IndexOfAnyInRange('0', '9') >= 0;

    private static int AllowedEdits(string key)
    {
        if (key.Length < ShortestFuzzyKey) return 0;
        return key.Length <= LongestOneEditKey ? 1 : 2;
    }

    /// <summary>
    /// Returns the edit distance when it is at most limit, and limit + 1 otherwise. Three rolling
    /// rows are kept, with older two rows back for the transposition step.
    /// </summary>
    private static int Distance(string left, string right, int limit)
    {
        if (string.Equals(left, right, StringComparison.Ordinal)) return 0;
        // When the lengths alone differ by more than the limit, or the limit is 0 for unequal
        // strings, the result is already over the limit.
        if (limit == 0 || Math.Abs(left.Length - right.Length) > limit) return limit + 1;

        var older = new int[right.Length + 1];
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (int column = 0; column <= right.Length; column++) previous[column] = column;
        for (int row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            int rowBest = current[0];
            for (int column = 1; column <= right.Length; column++)
            {
                int substitution = left[row - 1] == right[column - 1] ? 0 : 1;
                int value = Math.Min(Math.Min(previous[column] + 1, current[column - 1] + 1),
                                     previous[column - 1] + substitution);
                // An adjacent swap costs one edit, so "ab" against "ba" scores 1 rather than 2.
                if (row > 1 && column > 1
                    && left[row - 1] == right[column - 2]
                    && left[row - 2] == right[column - 1])
                {
                    value = Math.Min(value, older[column - 2] + 1);
                }
                current[column] = value;
                rowBest = Math.Min(rowBest, value);
            }
            // Each row's minimum is at most one more than the row before it. Once a whole row
            // exceeds the limit, no later cell, including one reached by transposition, can come
            // back within it.
            if (rowBest > limit) return limit + 1;

            // Rotates the buffers so older holds the row just finished, and current reuses the
            // oldest array, which gets overwritten.
            var spare = previous;
            previous = current;
            current = older;
            older = spare;
        }
        // After the final rotation, previous holds the last computed row.
        return previous[right.Length];
    }
}
