using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Permission tree's filter: which labels a search reaches.
/// <para>Each row is asked in three fields: the label, the help text and the
/// section the label opens.</para>
/// <para>Every word must be reached, in any order; three letters or more reach a
/// word's inside, shorter ones its front only; a word a letter off is still found.</para></summary>
[EditionFeature(Feature.UserPermissionTree)]
internal sealed class PermissionSearch
{
    /// <summary>Three characters: the length from which a word's inside is searched.</summary>
    private const int InsideLength = 3;

    private readonly Entry[] entries;

    /// <summary>Reads each row once, already in the fold it will be asked in.</summary>
    /// <param name="rows">The rows to search.</param>
    /// <param name="menuName">The name of the section each row opens.</param>
    internal PermissionSearch(
        IReadOnlyList<PermissionLineRow> rows,
        System.Func<PermissionLineRow, string> menuName)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(menuName);

        // One entry per row, in the same order, so a search returns rows in page order.
        entries = new Entry[rows.Count];

        for (int index = 0; index < rows.Count; index++)
        {
            PermissionLineRow row = rows[index];
            entries[index] = new Entry(
                row,
                SettingsSearchMatcher.Fold(row.Label),
                SettingsSearchMatcher.Fold(row.Help),
                SettingsSearchMatcher.Fold(menuName(row)));
        }
    }

    /// <summary>The words a query means, as the settings search reads them.</summary>
    internal static IReadOnlyList<string> Terms(string query) => SettingsSearchMatcher.Terms(query);

    /// <summary>The rows every word reaches, in the order the page has them.</summary>
    internal List<PermissionLineRow> Find(IReadOnlyList<string> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);

        var found = new List<PermissionLineRow>();

        // An empty query finds nothing rather than everything; the caller decides what an empty
        // search shows.
        if (terms.Count == 0)
        {
            return found;
        }

        foreach (Entry entry in entries)
        {
            if (entry.Matches(terms))
            {
                found.Add(entry.Row);
            }
        }

        return found;
    }

    /// <summary>True when a term reaches the field: a long enough term anywhere
    /// inside it, a shorter one at the front of one of its words, and any term that
    /// is a letter off one of its words.</summary>
    private static bool Reaches(string field, string[] words, string term)
    {
        // An empty field can't be reached, and the typo check would otherwise compare against no
        // words at all.
        if (field.Length == 0)
        {
            return false;
        }

        // A term of "ab" would hit inside too many words, so only three letters or more search a
        // field's inside.
        if (term.Length >= InsideLength)
        {
            if (field.Contains(term, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        else
        {
            foreach (string word in words)
            {
                if (word.StartsWith(term, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        // The typo check runs even after a failed exact search, so "prnt" can still reach "print".
        foreach (string word in words)
        {
            if (WordTypoMatch.Forgives(term, word))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A row held by the three fields it is asked in, already folded.</summary>
    private sealed class Entry
    {
        private readonly string label;
        private readonly string help;
        private readonly string menu;
        private readonly string[] labelWords;
        private readonly string[] helpWords;
        private readonly string[] menuWords;

        /// <summary>Splits each field once, here, so a query never splits it again.</summary>
        internal Entry(PermissionLineRow row, string label, string help, string menu)
        {
            Row = row;
            this.label = label;
            this.help = help;
            this.menu = menu;
            labelWords = Split(label);
            helpWords = Split(help);
            menuWords = Split(menu);
        }

        /// <summary>The row itself — found whole, the way it is shown.</summary>
        internal PermissionLineRow Row { get; }

        /// <summary>True when every word is reached in at least one of the fields.</summary>
        internal bool Matches(IReadOnlyList<string> terms)
        {
            foreach (string term in terms)
            {
                // A term may be met in any of the three fields; one failing term rejects the row
                // at once without asking the rest.
                if (!Reaches(label, labelWords, term) && !Reaches(help, helpWords, term) && !Reaches(menu, menuWords, term))
                {
                    return false;
                }
            }

            return true;
        }

        private static string[] Split(string folded)
        {
            // Splitting an empty string would yield one empty word, and an empty word would
            // start-match every short term.
            return folded.Length == 0
                ? System.Array.Empty<string>()
                : folded.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
