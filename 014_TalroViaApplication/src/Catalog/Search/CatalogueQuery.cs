/*
 * Answers a multi-word query by giving every typed word a per-product reach array, then keeping
 * only products that every word reached. Each word tries strict spelling and its parts first, then
 * typo repair if it reached nothing. If the intersection is still empty, the other words may try
 * typos too, and the intersection runs again. Surviving products get a ranking key built from
 * their weakest word and are offered to a bounded TopMatches, which ToResult turns into
 * CatalogueMatch values. Reach and used buffers are rented from shared pools for the call and
 * returned in the finally block.
 */
using System.Buffers;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

internal static class CatalogueQuery
{
    internal static CatalogueResult Run(CatalogueArrays catalogue, TypedWord[] typed, uint admitted, bool includeArchived, int limit)
    {
        var count = catalogue.Uids.Length;
        var pool = System.Buffers.ArrayPool<uint>.Shared;
        var bytePool = System.Buffers.ArrayPool<byte>.Shared;
        var reach = new uint[typed.Length][];
        var used = new byte[typed.Length][];
        var counts = new int[typed.Length];
        var typoDone = new bool[typed.Length];

        try
        {
        for (var i = 0; i < typed.Length; i++)
        {
            // Rented arrays can be longer than count; only the first count slots are cleared and
            // read, and a zero slot means the word has not reached that product.
            reach[i] = pool.Rent(count);
            Array.Clear(reach[i], 0, count);
            used[i] = bytePool.Rent(count);
            Array.Clear(used[i], 0, count);
        }

        // Strict spelling first, then the word's parts when it splits.
        for (var i = 0; i < typed.Length; i++)
        {
            // counts[i] accumulates what each WordMatcher pass returns; later steps only test it
            // against zero.
            counts[i] = WordMatcher.ReachStrict(catalogue, typed[i], admitted, reach[i], used[i]);
            if (typed[i].Parts != null) counts[i] += WordMatcher.ReachByParts(catalogue, typed[i], admitted, reach[i], used[i]);
        }

        // Typo repairs run only for words that reached nothing.
        for (var i = 0; i < typed.Length; i++)
        {
            if (counts[i] != 0 || typed[i].TypoBudget <= 0) continue;
            counts[i] = WordMatcher.ReachTypo(catalogue, typed[i], admitted, reach[i], used[i]);
            typoDone[i] = true;
        }

        var outcome = Intersect(catalogue, typed, reach, used, counts, admitted, includeArchived, limit);
        // The retry widens words that already matched. For example, if the first word reached
        // strictly and the second only by typo with no overlap, the first also gets a typo pass.
        if (outcome.Reached == 0 && CanFuzzMore(typed, counts, typoDone))
        {
            for (var i = 0; i < typed.Length; i++)
            {
                if (typoDone[i] || typed[i].TypoBudget <= 0) continue;
                counts[i] += WordMatcher.ReachTypo(catalogue, typed[i], admitted, reach[i], used[i]);
                typoDone[i] = true;
            }
            outcome = Intersect(catalogue, typed, reach, used, counts, admitted, includeArchived, limit);
        }

        // Top stays null when no product was taken, including when only archived products were
        // reached.
        return outcome.Top == null ? new CatalogueResult([], false) : ToResult(catalogue, outcome, typed, reach);
        }
        finally
        {
            // A buffer is null if renting stopped partway, so only rented ones are returned.
            foreach (var buffer in reach) if (buffer != null) pool.Return(buffer);
            foreach (var buffer in used) if (buffer != null) bytePool.Return(buffer);
        }
    }

    /// True when every word that still misses can yet try typos and some
    /// word has a typo pass left.
    private static bool CanFuzzMore(TypedWord[] typed, int[] counts, bool[] typoDone)
    {
        var anyWork = false;
        for (var i = 0; i < typed.Length; i++)
        {
            if (counts[i] == 0)
            {
                // A missing word that already had its typo pass, or has no budget, cannot join, so
                // another pass would not help.
                if (typoDone[i] || typed[i].TypoBudget == 0) return false;
            }
            if (!typoDone[i] && typed[i].TypoBudget > 0) anyWork = true;
        }
        return anyWork;
    }

    private static bool StartsWithFirstWord(CatalogueArrays catalogue, TypedWord first, int ordinal, int bestKind)
    {
        // Scans this product's first words: kind 0 is an exact match, also against the WithoutS
        // and WithoutEs forms, and kind 1 is a prefix match.
        var to = catalogue.FirstStart[ordinal + 1];
        for (var i = catalogue.FirstStart[ordinal]; i < to; i++)
        {
            ReadOnlySpan<char> name = catalogue.Words[catalogue.FirstWords[i]];
            int kind;
            if (name.SequenceEqual(first.Text.AsSpan()) ||
                (first.WithoutS != null && name.SequenceEqual(first.WithoutS.AsSpan())) ||
                (first.WithoutEs != null && name.SequenceEqual(first.WithoutEs.AsSpan())))
            {
                kind = 0;
            }
            else if (name.StartsWith(first.Text.AsSpan()))
            {
                kind = 1;
            }
            else
            {
                continue;
            }
            // A first word counts only when it matches with the same kind the first typed word
            // reached with.
            if (kind == bestKind) return true;
        }
        return false;
    }

    /// <summary>
    /// The products every typed word reached, each ranked by its worst word: the kind and edits it
    /// took, whether the first word opens the name, the weakest field, how many name words were
    /// left untyped, its popularity and the ranked word's length. Reached counts every product all
    /// the words reached; Matched counts those the search takes, archived ones only when asked.
    /// </summary>
    private static Outcome Intersect(
        CatalogueArrays catalogue, TypedWord[] typed, uint[][] reach, byte[][] used, int[] counts,
        uint admitted, bool includeArchived, int limit)
    {
        // A word that reached nothing leaves the intersection empty. The admitted categories were
        // already applied when each word's reach was folded.
        if (typed.Length == 0 || counts.Any(count => count == 0))
        {
            return new Outcome(0, 0, null!);
        }

        var reached = 0;
        var matched = 0;
        TopMatches? top = null;
        for (var ordinal = 0; ordinal < catalogue.Uids.Length; ordinal++)
        {
            uint worst = 0;
            var edits = 0;
            var weakest = int.MaxValue;
            var byPack = false;
            var inOwnWords = true;
            var all = true;
            for (var i = 0; i < typed.Length; i++)
            {
                // Any zero slot drops the product, and break skips the remaining words.
                var value = reach[i][ordinal];
                if (value == 0)
                {
                    all = false;
                    break;
                }

                // The largest reach is the weakest: kind sorts first, then edits.
                worst = Math.Max(worst, value);
                // Edits add up over all words, while kind comes from the single worst reach.
                edits += WordMatcher.EditsOf(value);
                weakest = Math.Min(weakest, (int)WordMatcher.WeightOf(value));
                byPack |= WordMatcher.IsPack(value);
                inOwnWords &= used[i][ordinal] != 0;
            }

            if (!all)
            {
                continue;
            }

            // reached includes archived products, so it shows whether the words intersected at
            // all; Run uses it to decide on the typo retry.
            reached++;
            if (catalogue.Archived[ordinal] && !includeArchived)
            {
                continue;
            }

            matched++;
            var kind = WordMatcher.KindOf(worst);
            // The name-opening check runs only when the first typed word reached with a kind up to
            // WordMatcher.Prefix.
            var firstKind = WordMatcher.KindOf(reach[0][ordinal]);
            var startsWithFirstWord = firstKind <= WordMatcher.Prefix
                && StartsWithFirstWord(catalogue, typed[0], ordinal, firstKind);
            var word = WordMatcher.WordOf(worst);
            // Edits are capped at 31 for the key, and the last argument is the product's name word
            // count less the number of typed words, which goes negative when more words were
            // typed.
            var key = MatchRanking.MakeKey(
                kind,
                Math.Min(edits, 31),
                startsWithFirstWord,
                weakest,
                catalogue.Popularity[ordinal],
                catalogue.Words.LengthOf(word),
                byPack,
                inOwnWords,
                catalogue.NameWordCount[ordinal] - typed.Length);
            top ??= new TopMatches(limit);
            // TopMatches is created on the first taken product; each candidate carries the
            // product's uid rank and ordinal along with its key.
            top.Offer(new RankedCandidate(key, catalogue.UidRank[ordinal], ordinal, word));
        }

        return new Outcome(reached, matched, top!);
    }

    private readonly record struct Outcome(int Reached, int Matched, TopMatches Top);

    private static CatalogueResult ToResult(CatalogueArrays catalogue, Outcome outcome, TypedWord[] typed, uint[][] reach)
    {
        var sorted = outcome.Top.ToSortedArray();
        var matches = new CatalogueMatch[sorted.Length];
        for (var rank = 0; rank < sorted.Length; rank++)
        {
            var candidate = sorted[rank];
            // Pack words are listed only when the key says the product was reached only by pack.
            matches[rank] = new CatalogueMatch(
                catalogue.Uids[candidate.Ordinal], MatchRanking.TierOf(candidate.Key), MatchRanking.WeightOf(candidate.Key),
                catalogue.Words.Materialise(candidate.Word), MatchRanking.EditsOf(candidate.Key),
                MatchRanking.ReachedOnlyByPack(candidate.Key) ? PackWordsOf(typed, reach, candidate.Ordinal) : null,
                MatchRanking.InOwnWordsOf(candidate.Key));
        }
        // The flag is true when more products matched than the limit kept; TotalMatched holds the
        // full count.
        return new CatalogueResult(matches, outcome.Matched > sorted.Length) { TotalMatched = outcome.Matched };
    }

    private static string[] PackWordsOf(TypedWord[] typed, uint[][] reach, int ordinal)
    {
        List<string> words = [];
        for (var i = 0; i < typed.Length; i++)
        {
            // Collects the typed text of each word whose reach into this product came by pack.
            if (WordMatcher.IsPack(reach[i][ordinal])) words.Add(typed[i].Text);
        }
        return words.ToArray();
    }
}
