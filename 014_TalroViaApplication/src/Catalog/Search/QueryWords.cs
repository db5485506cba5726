using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The query as the reader typed it, split into words the way the query match splits it.
/// The last piece counts as still growing when the query ends on a letter or digit.
/// </summary>
internal static class QueryWords
{
    /// <summary>A query with more distinct words than this is cut at the eighth.</summary>
    internal const int MaximumTypedWords = 8;

    internal static TypedWord[] Parse(string query)
    {
        var normalised = SearchNormaliser.Normalise(query);
        if (normalised.Length == 0)
        {
            return [];
        }

        var words = new List<TypedWord>(MaximumTypedWords);
        var parts = new List<string>();
        // Splitting on the normalised text while testing the raw query's last character means
        // trailing spaces or punctuation mark the last word as finished.
        var pieces = normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The last piece is still being typed only when the query ends on a letter or digit.
        var trailingStroke = query.Length > 0 && char.IsLetterOrDigit(query[^1]);

        for (var position = 0; position < pieces.Length; position++)
        {
            var isGrowing = trailingStroke && position == pieces.Length - 1;
            if (!Add(words, Make(pieces[position], isGrowing, parts)))
            {
                // The ninth distinct word stops parsing, so every later word is ignored too.
                break;
            }
        }

        return [.. words];
    }

    /// <summary>
    /// A piece as one reader sees it. When <see cref="WordText.TrySplitAtBoundaries"/> splits it,
    /// each part becomes a fragment of the whole word, and the whole word keeps its combined form.
    /// </summary>
    private static TypedWord Make(string piece, bool isGrowing, List<string> parts)
    {
        if (!WordText.TrySplitAtBoundaries(piece, parts))
        {
            // A single Latin letter counts as such only once finished; while the letter is still
            // being typed it is kept as an ordinary prefix.
            return TypedWord.Create(piece, !isGrowing && IsSingleLatinLetter(piece));
        }

        var fragments = new List<TypedWord>(parts.Count);
        foreach (var part in parts)
        {
            // Every one-character fragment is flagged, Latin or not.
            fragments.Add(TypedWord.Create(part, part.Length == 1));
        }

        return TypedWord.Create(piece, false, fragments.ToArray());
    }

    private static bool IsSingleLatinLetter(string piece)
        => piece.Length == 1 && WordText.IsLatinLetter(piece[0]);

    /// <summary>
    /// Appends one word unless the query already has eight and it would be the ninth; false says
    /// stop asking. A word already present is skipped.
    /// </summary>
    internal static bool Add(List<TypedWord> words, TypedWord word)
    {
        foreach (var existing in words)
        {
            if (string.Equals(existing.Text, word.Text, StringComparison.Ordinal))
            {
                // Duplicates return true so parsing carries on; they never count toward the eight.
                return true;
            }
        }

        if (words.Count == MaximumTypedWords)
        {
            return false;
        }

        words.Add(word);
        return true;
    }
}
