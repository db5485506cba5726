using System;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Banded edit distance between a typed word and a prefix of a candidate, where an
/// adjacent transposition costs one error.
/// </summary>
internal static class TypoDistance
{
    /// <summary>The scratch length <see cref="Prefix"/> needs for a typed word of this
    /// length and this budget.</summary>
    internal static int ScratchLength(int typedLength, int budget)
        => 3 * (typedLength + budget + 2);

    /// <summary>The banded distance between a typed word and its closest prefix of a
    /// candidate. Returns the budget plus one when the distance exceeds it.
    /// <paramref name="scratch"/> must be at least <see cref="ScratchLength"/> long.</summary>
    /// <param name="budget">at least one</param>
    internal static int Prefix(ReadOnlySpan<char> typed, ReadOnlySpan<char> candidate, int budget, Span<int> scratch)
    {
        int over = budget + 1;
        int width = typed.Length;
        // Only a prefix is measured, so candidate letters past typed length plus budget can never
        // help.
        int candidateEnd = Math.Min(candidate.Length, width + budget);
        // Removing more than budget letters can't bring a short candidate within reach, for
        // example typed length 8, budget 1 and candidate 6.
        if (candidateEnd < width - budget)
        {
            return over; // the candidate is too short to come within the budget
        }
        // The band reaches column i + budget plus one sentinel to its right, so each row needs
        // typed length plus budget plus two cells.
        int stride = width + budget + 2;
        // Three rolling buffers handle the transposition term without allocating.
        Span<int> before = scratch[..stride];
        Span<int> previous = scratch.Slice(stride, stride);
        Span<int> row = scratch.Slice(2 * stride, stride);
        int rightReach = Math.Min(candidateEnd, budget);
        for (int j = 0; j <= rightReach; j++)
        {
            previous[j] = j;
        }
        if (rightReach < candidateEnd)
        {
            // The sentinel just right of the band keeps the next row from reading a stale cell.
            previous[rightReach + 1] = over;
        }
        for (int i = 1; i <= width; i++)
        {
            int leftBand = Math.Max(0, i - budget);
            int rightBand = Math.Min(candidateEnd, i + budget);
            char wantedHere = typed[i - 1];
            int rowMinimum = over;
            if (leftBand > 0)
            {
                // The cell left of the band is outside the budget.
                row[leftBand - 1] = over;
            }
            for (int j = leftBand; j <= rightBand; j++)
            {
                int cost;
                if (j == 0)
                {
                    cost = i;
                }
                else
                {
                    char candidateHere = candidate[j - 1];
                    cost = previous[j - 1] + (wantedHere == candidateHere ? 0 : 1);
                    cost = Math.Min(cost, previous[j] + 1);
                    cost = Math.Min(cost, row[j - 1] + 1);
                    if (i > 1 && j > 1 && wantedHere == candidate[j - 2]
                        && typed[i - 2] == candidateHere)
                    {
                        // Adjacent swap: one error, not two.
                        cost = Math.Min(cost, before[j - 2] + 1);
                    }
                }
                // Costs are capped at budget plus one so any value outside the budget compares
                // equal.
                cost = Math.Min(cost, over);
                row[j] = cost;
                rowMinimum = Math.Min(rowMinimum, cost);
            }
            if (rightBand < candidateEnd)
            {
                row[rightBand + 1] = over;
            }
            // Every cell in this row is over budget and costs never fall in later rows, so the
            // search stops early.
            if (rowMinimum > budget)
            {
                return over;
            }
            Span<int> spent = before;
            before = previous;
            previous = row;
            // The buffer that was "before" the previous row is overwritten next.
            row = spent;
        }
        int result = over;
        // The best prefix end may lie anywhere from typed length minus budget to the candidate
        // end; the smallest final-row cost wins.
        for (int j = Math.Max(0, width - budget); j <= candidateEnd; j++)
        {
            result = Math.Min(result, previous[j]);
        }
        return result;
    }
}
