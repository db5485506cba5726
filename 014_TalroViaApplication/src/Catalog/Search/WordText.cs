namespace TalroVia.Application.Catalog.Search;

/// <summary>
///   Character classes the search reads a word by: lowercase Latin letters and ASCII digits.</summary>
internal static class WordText
{
    internal static bool IsLatinLetter(char character) => character is >= 'a' and <= 'z';

    internal static bool IsDigit(char character) => character is >= '0' and <= '9';

    /// <summary>Whether a non-empty word holds lowercase Latin letters only.</summary>
    internal static bool IsLatinOnly(ReadOnlySpan<char> word)
    {
        // An empty word is never Latin-only, so it is never scanned.
        if (word.IsEmpty)
            return false;

        foreach (var character in word)
            if (!IsLatinLetter(character))
                return false;

        return true;
    }

    /// <summary>Splits a word where a run of Latin letters meets a run of digits, in the order the
    ///   word writes them. <paramref name="parts"/> is only touched when the word splits.</summary>
    internal static bool TrySplitAtBoundaries(string word, List<string> parts)
    {
        var start = 0;
        var split = false;

        // For example, "ab12c" splits into "ab", "12" and "c". A word with no letter-digit
        // boundary returns false and leaves parts unchanged.
        for (var index = 1; index < word.Length; index++)
        {
            var mixes = IsDigit(word[index - 1]) && IsLatinLetter(word[index])
                     || IsLatinLetter(word[index - 1]) && IsDigit(word[index]);

            if (!mixes)
                continue;

            if (!split)
            {
                // The list is cleared only at the first boundary, so a caller's list keeps its
                // contents when the word does not split.
                parts.Clear();
                split = true;
            }

            parts.Add(word[start..index]);
            start = index;
        }

        if (split)
            parts.Add(word[start..]);

        return split;
    }
}
