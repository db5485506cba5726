using System;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/* One matched term's ranking entry minus its uid: everything the name query orders a term by, packed into one key
 * whose numeric order is the ranking (lower is better). Fields from the most to the least significant:
 *
 *   ReachedOnlyByPack       whether the term was reached only through a shared packing-unit word rather than its
 *                           own words.
 *   NeededTypo              whether the worst match was reached by transposing two adjacent letters.
 *   InOwnWords              cleared when the typed word itself reached the word the term ranks by.
 *   Kind                    the worst match kind, two bits.
 *   Edits                   the total edits, five bits.
 *   StartsWithFirstWord     cleared when the match is the first word of its name.
 *   WeightRank              seven less the weakest weight the term was written in, three bits.
 *   ExtraNameWords          clipped to MaximumExtraNameWords.
 *   Popularity              recent units sold, higher first.
 *   TermLength              fewer characters first, clipped to MaximumTermLength.
 *
 * 61 bits, so the key never meets a sign. Where two keys are equal the tie falls to RankedCandidate.UidRank.
 */
internal static class MatchRanking
{
    // The ceiling the term length is clipped to.
    private const int MaximumTermLength = 255;

    // Where each field starts in the key.
    private const int PopularityShift = 8;
    /// <summary>
    /// Popularity takes bits 8 to 38: int.MaxValue - popularity fits 31 bits for popularity 0 or
    /// more, and lower keys rank first, so more sales rank higher.
    /// </summary>
    private const int ExtraWordsShift = 39;
    private const int WeightShift = 47;
    private const int StartsWithShift = 50;
    private const int EditsShift = 51;
    /// <summary>
    /// Kind takes bits 56 and 57 and must stay in 0 to 3; a larger value would spill into the
    /// own-words bit.
    /// </summary>
    private const int KindShift = 56;
    private const int ClassShift = 58;
    /// <summary>
    /// Kind 3 sets this bit as well, so a transposition match falls behind every other kind
    /// whatever the own-words bit says.
    /// </summary>
    private const int TypoShift = 59;
    private const int PackShift = 60;

    internal const int MaximumExtraNameWords = 255;

    /// <summary>
    /// Packs one term's ranking fields into its key.
    /// </summary>
    internal static long MakeKey(
        int worstKind,
        int totalEdits,
        bool startsWithFirstWord,
        int weakestWeight,
        int popularity,
        int termLength,
        bool reachedOnlyByPack = false,
        bool inOwnWords = true,
        int extraNameWords = 0) =>
        ((long)(reachedOnlyByPack ? 1 : 0) << PackShift)
        | ((long)(worstKind == 3 ? 1 : 0) << TypoShift)
        | ((long)(inOwnWords ? 0 : 1) << ClassShift)
        | ((long)worstKind << KindShift)
        | ((long)totalEdits << EditsShift)
        | ((long)(startsWithFirstWord ? 0 : 1) << StartsWithShift)
        | ((long)(7 - weakestWeight) << WeightShift)
        | ((long)Math.Clamp(extraNameWords, 0, MaximumExtraNameWords) << ExtraWordsShift)
        | ((long)(int.MaxValue - popularity) << PopularityShift)
        | Math.Min(termLength, MaximumTermLength);

    /// <summary>
    /// The tier is the kind plus 4; kind 0 gives tier 4 and kind 3 gives tier 7.
    /// </summary>
    internal static SearchMatchTier TierOf(long key) => (SearchMatchTier)(4 + (int)((key >> KindShift) & 0x3));

    internal static bool InOwnWordsOf(long key) => ((key >> ClassShift) & 1) == 0;

    internal static bool NeededTypo(long key) => ((key >> TypoShift) & 1) != 0;

    internal static bool ReachedOnlyByPack(long key) => ((key >> PackShift) & 1) != 0;

    internal static int EditsOf(long key) => (int)((key >> EditsShift) & 31);

    internal static SearchTermWeight WeightOf(long key) => (SearchTermWeight)(7 - (int)((key >> WeightShift) & 7));

    /// <summary>
    /// Ties on the key fall to the smaller UidRank, so two different candidates only compare equal
    /// when both key and UidRank match.
    /// </summary>
    internal static bool IsBetter(in RankedCandidate left, in RankedCandidate right) =>
        left.Key < right.Key || (left.Key == right.Key && left.UidRank < right.UidRank);

    internal static int Compare(RankedCandidate left, RankedCandidate right)
    {
        if (IsBetter(left, right))
        {
            return -1;
        }

        return IsBetter(right, left) ? 1 : 0;
    }
}
