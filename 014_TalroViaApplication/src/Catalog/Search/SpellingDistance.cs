namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Damerau-Levenshtein distance with a budget. <c>Between(query, word, budget)</c> is the number
/// of adjacent transpositions, insertions, deletions and substitutions that change one into the
/// other, or <c>budget + 1</c> the moment that is going to be more than <paramref name="budget"/>.
///
/// The budget is what keeps it affordable: the spelling pass measures one query word against
/// every indexed word, and a word that was never going to qualify is abandoned early.
/// </summary>
internal static class SpellingDistance
{
    internal static int Between(ReadOnlySpan<char> typed, ReadOnlySpan<char> word, int budget)
    {
        var length = typed.Length;
        var other = word.Length;

        // Length alone gives a bound: each edit changes the length by at most one letter.
        if (Math.Abs(length - other) > budget)
        {
            return budget + 1;
        }

        // Three rows are enough: the transposition step looks back two rows, the others one.
        var two = new int[other + 1];
        var one = new int[other + 1];
        var current = new int[other + 1];

        for (var j = 0; j <= other; j++)
        {
            one[j] = j;
        }

        for (var i = 1; i <= length; i++)
        {
            current[0] = i;
            // The row's minimum starts from its first cell.
            var step = current[0];

            for (var j = 1; j <= other; j++)
            {
                var cost = typed[i - 1] == word[j - 1] ? 0 : 1;
                var d = Math.Min(one[j - 1] + cost, Math.Min(one[j] + 1, current[j - 1] + 1));
                // Two adjacent letters swapped cost one edit rather than two substitutions, e.g.
                // "ab" to "ba" gives 1.
                if (i > 1 && j > 1 && typed[i - 1] == word[j - 2] && typed[i - 2] == word[j - 1])
                {
                    d = Math.Min(d, two[j - 2] + 1);
                }

                current[j] = d;
                step = Math.Min(step, d);
            }

            // The minimum of a row is itself a lower bound: once a row clears the budget the final
            // distance is past it too, and the rest of the matrix can be abandoned.
            if (step > budget)
            {
                // Returning budget + 1 keeps every over-budget result equal, so callers compare
                // against the budget only.
                return budget + 1;
            }

            (two, one, current) = (one, current, two);
        }

        // The last row swapped into one; clamp to the budget.
        return Math.Min(one[other], budget + 1);
    }
}
