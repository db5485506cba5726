using System.Linq;
using TalroVia.Core.Search;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Whether two supplier names are near enough to be the same name typed twice.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately conservative, because the two ways to get this wrong are not
/// symmetric in cost. A name compare that misses a duplicate lets a second
/// supplier row in; one that fires on two different suppliers interrupts a clerk
/// for one who would never be confused for the half-remembered one — and the
/// interruption is the expensive error, since the whole point is to be asked only
/// where the question matters.
/// </para>
/// <para>
/// The comparison runs on the names with the noise removed first. A shop almost
/// always adds a second supplier by remembering the first as it was said over the
/// counter — "Fatema" or "Rahim Trading", never "Fatema Enterprise" — so keying
/// the comparison on the raw string would miss the exact shape the check exists
/// to catch, and key it on the whole name would miss "Ali Brothers" against
/// "Ali Brothers Ltd" for no reason at all.
/// </para>
/// </remarks>
public static class SupplierNameSimilarity
{
    /// <summary>
    /// Words a supplier is asked to carry that say nothing about which one it is.
    /// </summary>
    /// <remarks>
    /// Type designators and trading suffixes, and nothing else — a deliberate
    /// short list.
    /// </remarks>
    private static readonly System.Collections.Generic.HashSet<string> Noise =
        new(System.StringComparer.Ordinal)
        {
            "and", "co", "company", "corp", "corporation", "enterprise", "enterprises",
            "ltd", "limited", "pvt", "private", "trader", "traders", "trading",
            "store", "stores", "the",
        };

    /// <summary>
    /// Whether two names read as the same supplier clearing the tolerance.
    /// </summary>
    /// <param name="first">One name as the clerk has it.</param>
    /// <param name="second">The other.</param>
    public static bool AreSimilar(string? first, string? second)
    {
        string a = Compact(first);
        string b = Compact(second);

        // Under four characters the tolerance would call two unrelated two-letter
        // names the same supplier; there is too little there to compare.
        if (a.Length < 4 || b.Length < 4)
        {
            // Also catches a name that is empty or all spaces after compaction.
            return false;
        }

        if (a == b)
        {
            // Equal once trading noise and case are gone — "Ali Brothers Ltd" and
            // "ali brothers" are one supplier however the edit distance reads.
            return true;
        }

        // The tolerance keys on the shorter name so a long name cannot lend slack to a short one;
        // 7 and 13 characters give a bound of zero.
        int shorter = System.Math.Min(a.Length, b.Length);

        // The tolerance grows with length: below eight characters no difference
        // is tolerated, from eight one, from twelve two, so a name only drifts
        // into matching when it shares nearly every letter with the other.
        int bound = shorter >= 12 ? 2 : shorter >= 8 ? 1 : 0;
        // A bound of zero means lengths under eight match only when equal, which was already
        // tested above, so the distance is not computed.
        return bound > 0 && Distance(a, b, bound) <= bound;
    }

    /// <summary>
    /// The name with trading noise and case removed — the part that identifies
    /// the supplier.
    /// </summary>
    private static string Compact(string? name)
    {
        // A null name becomes empty and compacts to an empty key, which the length check then
        // rejects.
        string normalised = SearchNormaliser.Normalise(name ?? string.Empty);
        string[] words = normalised
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !Noise.Contains(word))
            .ToArray();

        // A name that is nothing but noise keeps what it is — an all-noise
        // remainder is empty and would match every other all-noise name.
        return words.Length == 0 ? normalised.Replace(" ", string.Empty, System.StringComparison.Ordinal) : string.Concat(words);
    }

    /// <summary>
    /// The Levenshtein distance between two short strings, abandoned once it
    /// cannot come back under <paramref name="bound"/>.
    /// </summary>
    /// <remarks>
    /// Abandoning rather than computing the whole matrix and comparing afterwards
    /// is the difference between this being negligible and this being the thing
    /// that makes typing a supplier name slow — it runs against every supplier in
    /// the directory on every keystroke.
    /// </remarks>
    private static int Distance(string a, string b, int bound)
    {
        // A length gap larger than the bound already needs that many insertions, so the matrix is
        // skipped; "abcdefgh" against "abcdefghijk" differs by three, over a bound of two.
        if (System.Math.Abs(a.Length - b.Length) > bound)
        {
            return bound + 1;
        }

        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            // Starts from the column-zero cell so a row whose best value is at its left edge is
            // still counted.
            int rowMinimum = current[0];

            for (int j = 1; j <= b.Length; j++)
            {
                int substitution = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = System.Math.Min(
                    System.Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitution);

                rowMinimum = System.Math.Min(rowMinimum, current[j]);
            }

            // Distance never shrinks as further rows are added, so once a whole
            // row is over the bound the two names are already known to differ.
            if (rowMinimum > bound)
            {
                // Returning bound + 1 rather than the true distance keeps the caller's "<= bound"
                // test false without finishing the matrix.
                return bound + 1;
            }

            // The row just finished becomes `previous`; the old one is reused for
            // the next row and overwritten before it is read.
            (previous, current) = (current, previous);
        }

        // After the last swap the final row sits in previous, so its last cell is the full
        // distance.
        return previous[b.Length];
    }
}
