namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The characters an avatar shows: which letters the mark is made of.
/// </summary>
public static class TextInitials
{
    /// <summary>
    /// The first letter of the first two words, upper-cased. A single word
    /// gives one letter; no usable word gives nothing.
    /// </summary>
    /// <remarks>
    /// Taken a grapheme cluster at a time, so a combining mark stays with its
    /// base letter and a character outside the basic plane stays whole. A name
    /// is displayed text and is never split by bytes.
    /// </remarks>
    public static string From(string? name)
    {
        // A null or empty name gives an empty string and no letters, so an avatar can show nothing
        // rather than fail.
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // The result is built from at most the first two usable words. Later words are never read.
        var initials = new System.Text.StringBuilder();
        int taken = 0;
        // Only the space character separates words, so a tab or other whitespace stays inside a
        // word. RemoveEmptyEntries drops the empty pieces that runs of spaces would otherwise
        // produce.
        foreach (string word in name.Split(
                     ' ',
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            var clusters = new System.Globalization.StringInfo(word);
            if (clusters.LengthInTextElements == 0)
            {
                continue;
            }

            // The first text element of the word is appended whole, so a base letter and its
            // combining marks stay together.
            initials.Append(
                System.Globalization.StringInfo.GetNextTextElement(word, 0));
            // This stops after two words have given a letter. For example, "ada lovelace byron" gives
            // "al" here, before upper-casing.
            if (++taken >= 2)
            {
                break;
            }
        }

        // Upper-casing is culture-invariant, so the same name gives the same initials whatever the
        // current UI culture is.
        return initials.ToString().ToUpperInvariant();
    }
}
