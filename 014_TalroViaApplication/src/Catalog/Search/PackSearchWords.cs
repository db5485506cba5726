using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The words a packing unit or fill level is searched by, and the words of what an operator types - both folded by
/// <see cref="SearchNormaliser"/>, so the index's terms and the operator's query agree on what a "word" is.
/// </summary>
public static class PackSearchWords
{
    private const int MaximumTypedWords = 8;

    /// <summary>
    /// A unit's own words: the folded words of its name, its Urdu name, its abbreviation and its code, each once.
    /// </summary>
    public static IReadOnlyList<string> ForUnit(string code, string name, string nameUrdu, string abbreviation)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        AddWords(words, name);
        AddWords(words, nameUrdu);
        AddWords(words, abbreviation);
        AddWords(words, code);
        // Words are gathered in a hash set, so their order in the result is not the order of name,
        // Urdu name, abbreviation and code.
        return [.. words];
    }

    /// <summary>A fill level's own words: the unit's own words to the front, the factor to the back.</summary>
    public static IReadOnlyList<string> ForLevel(IReadOnlyList<string> unitWords, long factor)
    {
        ArgumentNullException.ThrowIfNull(unitWords);

        // The factor is written in invariant culture so a locale never adds group separators;
        // factor 12 adds the word "12".
        return [.. unitWords, factor.ToString(CultureInfo.InvariantCulture)];
    }

    /// <summary>The words of a normalised query in the order typed, each once, and at most eight of them.</summary>
    public static IReadOnlyList<string> Typed(string normalisedQuery)
    {
        ArgumentNullException.ThrowIfNull(normalisedQuery);

        var words = new List<string>();
        foreach (var word in normalisedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A repeated word keeps only its first place, and only distinct words count toward the
            // limit of eight.
            if (!words.Contains(word, StringComparer.Ordinal))
            {
                words.Add(word);
                if (words.Count == MaximumTypedWords)
                {
                    break;
                }
            }
        }

        return words;
    }

    /// <summary>The folded words of free text, each once.</summary>
    public static IReadOnlyList<string> NameWords(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var words = new HashSet<string>(StringComparer.Ordinal);
        AddWords(words, text);
        return [.. words];
    }

    /// <summary>Whether some word starts with the typed word, or - for a typed word of four or more letters ending in a
    /// single 's' - equals the typed word without that 's'. An empty typed word reaches nothing.</summary>
    public static bool Reaches(string typed, IReadOnlyList<string> words)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(words);
        return typed.Length != 0
            && words.Any(word => word.StartsWith(typed, StringComparison.Ordinal)
                || (typed.Length >= 4 && typed[^1] == 's' && typed[^2] != 's' && string.Equals(word, typed[..^1], StringComparison.Ordinal)));
    }

    /// <summary>Adds each folded word of <paramref name="text"/> to <paramref name="words"/>; blank text adds none.</summary>
    private static void AddWords(HashSet<string> words, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Splitting on spaces assumes the normaliser separates words with single spaces; empty
        // pieces are dropped.
        foreach (var word in SearchNormaliser.Normalise(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            words.Add(word);
        }
    }
}
