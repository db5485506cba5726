using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>Each row's searchable text lowered once, so filtering thousands of products per keystroke is a
/// handful of contains calls over lowered words. A typed word matches where it is contained, or where it is
/// forgiven against a word of the name (see <see cref="WordTypoMatch.Forgives"/>).</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditSearchIndex
{
    private readonly string[] haystack;
    private readonly string[][] nameWords;

    public BulkEditSearchIndex(BulkEditRow[] rows, BulkEditColumnSpec[] specs, Dictionary<BulkEditColumnKey, int> index)
    {
        haystack = new string[rows.Length];
        nameWords = new string[rows.Length][];
        var codeKey = new BulkEditColumnKey(BulkEditColumn.Sku, null);
        var descKey = new BulkEditColumnKey(BulkEditColumn.Description, null);
        for (int r = 0; r < rows.Length; r++)
        {
            var row = rows[r];
            // A missing code or description adds an empty piece between the spaces rather than
            // failing.
            string foldable = row.Name + " " + row.VariantLabel + " "
                + (row.Values.TryGetValue(codeKey, out var code) ? code.Text : null) + " "
                + (row.Values.TryGetValue(descKey, out var description) ? description.Text : null);
            // The whole haystack is lowered once here so each keystroke only compares with ordinal
            // Contains and the tokens must already be lowered.
            haystack[r] = foldable.ToLowerInvariant();
            // Typo forgiveness is checked only against the words of the name and variant, not the
            // code or description.
            nameWords[r] = WordsOf((row.Name + " " + row.VariantLabel).ToLowerInvariant());
        }
    }

    internal static string[] WordsOf(string loweredName)
        => loweredName.Split(new[] { ' ', '-', '/', ',', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

    public bool Matches(int r, string[] tokens) => MatchesText(haystack[r], nameWords[r], tokens);

    internal static bool MatchesText(string haystack, string[] nameWords, string[] tokens)
    {
        // Every token has to match; an empty token list matches every row.
        foreach (var token in tokens)
        {
            // A plain substring hit anywhere in the text is enough, and the typo check runs only
            // when it fails.
            if (haystack.Contains(token, StringComparison.Ordinal)) continue;
            bool forgiven = false;
            foreach (var word in nameWords)
                if (WordTypoMatch.Forgives(token, word)) { forgiven = true; break; }
            if (!forgiven) return false;
        }
        return true;
    }
}
