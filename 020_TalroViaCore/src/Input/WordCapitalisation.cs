namespace TalroVia.Core.Input;

/// <summary>
/// Capitalises the start of each word — "john smith" becomes "John Smith" — so a name typed
/// anywhere in the till follows one rule.
/// </summary>
public static class WordCapitalisation
{
    /// <summary>Capitalises every word in <paramref name="text"/>.</summary>
    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Apply(text, 0, text.Length);
    }

    /// <summary>
    /// Capitalises only the words that start inside <paramref name="start"/>..<paramref name="start"/>+<paramref name="length"/>.
    /// </summary>
    public static string Apply(string text, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(text);

        var from = Math.Max(0, start);
        // A negative start shrinks the range from the left; the end is clamped to the text, so an
        // overlong length is harmless.
        var to = Math.Min(text.Length, start + length);

        if (from >= to)
        {
            return text;
        }

        char[]? changed = null;

        // Every word is walked, not only those in range, so word boundaries are found the same way
        // as they would be over the whole text; only words starting in range are changed.
        for (var index = 0; index < text.Length;)
        {
            if (IsWordBreak(text[index]))
            {
                index++;
                continue;
            }

            var wordStart = index;

            while (index < text.Length && !IsWordBreak(text[index]))
            {
                index++;
            }

            // A single-letter stem before an apostrophe — "o'connor", "d'arcy" — has both halves
            // capitalised; "i'm" and longer stems stay one word.
            var splitAt = ApostropheSplit(text, wordStart, index);

            if (splitAt < 0)
            {
                Capitalise(text, wordStart, index, from, to, ref changed);
            }
            else
            {
                Capitalise(text, wordStart, splitAt, from, to, ref changed);
                Capitalise(text, splitAt + 1, index, from, to, ref changed);
            }
        }

        // The original string is returned when nothing changed, so no copy is made for text
        // already cased.
        return changed is null ? text : new string(changed);
    }

    private static void Capitalise(string text, int wordStart, int wordEnd, int from, int to, ref char[]? result)
    {
        if (wordStart < from || wordStart >= to || wordStart >= wordEnd)
        {
            return;
        }

        var first = text[wordStart];
        var capitalised = char.ToUpperInvariant(first);

        // Only a lowercase first letter with a distinct upper form is touched; a digit, an
        // uppercase letter or half of a surrogate pair is left alone.
        if (!char.IsLower(first) || capitalised == first || char.IsSurrogate(first))
        {
            return;
        }

        // A word the cashier has already cased some other way is theirs: "iPhone", "eBay" —
        // anything with a capital anywhere past its first letter is left exactly as typed.
        for (var scan = wordStart + 1; scan < wordEnd; scan++)
        {
            if (char.IsUpper(text[scan]))
            {
                return;
            }
        }

        // The copy is made only on the first change and shared across words, so later capitals go
        // into the same array.
        result ??= text.ToCharArray();
        result[wordStart] = capitalised;
    }

    /// <summary>
    /// The index of the apostrophe if the word at <paramref name="wordStart"/>..<paramref name="wordEnd"/>
    /// is a single-letter stem followed by an apostrophe and a letter; otherwise <c>-1</c>.
    /// </summary>
    private static int ApostropheSplit(string text, int wordStart, int wordEnd)
    {
        var apostrophe = wordStart + 1;

        var hasApostropheSplit = apostrophe + 1 < wordEnd
                                 && text[apostrophe] is '\'' or '’'
                                 && text[wordStart] is not ('I' or 'i')
                                 && char.IsLetter(text[wordStart])
                                 && char.IsLetter(text[apostrophe + 1]);

        return hasApostropheSplit ? apostrophe : -1;
    }

    private static bool IsWordBreak(char c)
        => char.IsWhiteSpace(c) || c is '"' or '&' or '(' or ',' or '-' or '/' or ':' or ';' or '[' or '{' or '“';
}
