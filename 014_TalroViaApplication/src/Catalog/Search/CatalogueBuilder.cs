/*
 * Turns a flat list of products and their search-term rows into compact sorted arrays for
 * matching. Build gives every product uid a dense ordinal, then feeds each qualifying term row to
 * a WordCollector. The collector interns words and records one packed entry per word occurrence.
 * Finish sorts the vocabulary ordinally and remaps every word id to its sorted rank. It then turns
 * the entries into per-word postings and per-product first-word lists, each stored as a starts
 * array plus a flat values array. Ordinals index every per-product array, so they stay fixed from
 * the first loop to the returned CatalogueArrays.
 */
using System.Runtime.InteropServices;
using TalroVia.Core.Identity;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

internal static class CatalogueBuilder
{
    internal static CatalogueArrays Build(SearchCatalogueInput input)
    {
        var ordinals = new Dictionary<Guid, int>(input.Products.Count + 16);
        var uidList = new List<Guid>(input.Products.Count + 16);
        var archived = new List<bool>(input.Products.Count + 16);

        foreach (var product in input.Products)
        {
            // A repeated uid keeps its first ordinal, but its archived flag is overwritten, so the
            // last product row for a uid decides it.
            if (ordinals.TryGetValue(product.ProductUid, out var existing))
            {
                archived[existing] = product.IsArchived;
                continue;
            }

            ordinals.Add(product.ProductUid, uidList.Count);
            uidList.Add(product.ProductUid);
            archived.Add(product.IsArchived);
        }

        // Term rows may carry uids the product list never sent; those
        // products join as not archived.
        var ordinalOf = new int[input.Terms.Count];
        // ordinalOf remembers each row's product so that words are collected only after the count
        // checks below; -1 marks rows that are skipped.
        for (var i = 0; i < ordinalOf.Length; i++)
        {
            var row = input.Terms[i];
            if (!IsWord(row)) { ordinalOf[i] = -1; continue; }
            if (!ordinals.TryGetValue(row.ProductUid, out var ordinal))
            {
                ordinal = uidList.Count;
                ordinals.Add(row.ProductUid, ordinal);
                uidList.Add(row.ProductUid);
                archived.Add(false);
            }
            ordinalOf[i] = ordinal;
        }

        var productCount = uidList.Count;
        // An input with no products and no word rows yields null rather than empty arrays.
        if (productCount == 0) return null;
        // The collector shifts ordinals left by four inside int flags, so they must stay below
        // 2^27 for ordinal << 4 to remain a positive int; the check runs before any word is
        // collected.
        if (productCount >= CatalogueBuilder.MaximumProducts)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"The search catalogue addresses at most {CatalogueBuilder.MaximumProducts} products; the build read {productCount}."));
        }

        var collector = new WordCollector(productCount);
        for (var i = 0; i < ordinalOf.Length; i++)
        {
            if (ordinalOf[i] >= 0) collector.Add(ordinalOf[i], input.Terms[i]);
        }
        return collector.Finish(uidList, archived, input.Popularity);
    }

    /// <summary>
    /// A row counts only when its term is non-empty, does not start with U+0001, and has one of the
    /// five listed weights; a rejected row adds no words and gives its product no ordinal.
    /// </summary>
    private static bool IsWord(SearchTermRow row) =>
        row.Term.Length != 0 && row.Term[0] != '\u0001' &&
        row.Weight is SearchTermWeight.PrimaryName or SearchTermWeight.SecondaryName
            or SearchTermWeight.DescriptorExact or SearchTermWeight.DescriptorPrefix or SearchTermWeight.DescriptorSuffix;

    /// <summary>
    /// An entry packs the word id in its upper 32 bits and flags in its lower 32: bit 0 marks a
    /// real word, bits 1 to 3 hold the weight, and bits 4 upward hold the product ordinal. Finish
    /// rewrites entries in place, so a collector is finished once.
    /// </summary>
    private sealed class WordCollector(int productCount)
    {
        private readonly Dictionary<string, int> wordIds = new(StringComparer.Ordinal);
        private readonly List<string> wordList = [];
        private readonly List<long> entries = [];
        private readonly List<long> multiFirst = [];
        private readonly List<long> singleFirst = [];
        /// <summary>
        /// Products with a name row of two or more words take their first words from multiFirst
        /// only.
        /// </summary>
        private readonly bool[] hasMultiWordName = new bool[productCount];
        /// <summary>
        /// Scratch list that WordText.TrySplitAtBoundaries fills, reused across calls.
        /// </summary>
        private readonly List<string> parts = [];

        internal void Add(int ordinal, SearchTermRow row)
        {
            var weight = (int)row.Weight;
            var primary = row.Weight is SearchTermWeight.PrimaryName or SearchTermWeight.SecondaryName;
            var joined = row.Term;

            if (joined.IndexOf(' ') < 0)
            {
                var word = AddWordAndParts(joined, ordinal, weight);
                if (primary) singleFirst.Add(Pair(ordinal, word));
                return;
            }

            var words = joined.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A term of only spaces, or one word padded with spaces, falls back to the single-word
            // path; an all-space term is stored whole.
            if (words.Length <= 1)
            {
                var only = AddWordAndParts(words.Length == 0 ? joined : words[0], ordinal, weight);
                if (primary) singleFirst.Add(Pair(ordinal, only));
                return;
            }

            // For multi-word terms, only the first word of a name row is stored as a real word;
            // every other word enters only through the joined pairs below.
            if (primary)
            {
                hasMultiWordName[ordinal] = true;
                multiFirst.Add(Pair(ordinal, AddWordAndParts(words[0], ordinal, weight)));
            }
            // Each adjacent pair of Latin-only words with at least two letters each is also stored
            // as one joined non-real word, e.g. "red wine glass" adds "redwine" and "wineglass".
            for (var i = 0; i + 1 < words.Length; i++)
            {
                var a = words[i]; var b = words[i + 1];
                if (a.Length >= MinimumJoinedLetters && b.Length >= MinimumJoinedLetters &&
                    WordText.IsLatinOnly(a.AsSpan()) && WordText.IsLatinOnly(b.AsSpan()))
                {
                    AddWord(a + b, ordinal, weight, real: false);
                }
            }
        }

        private int AddWordAndParts(string word, int ordinal, int weight)
        {
            var id = AddWord(word, ordinal, weight, real: true);
            // Parts are stored as non-real words under the same product and weight, so they can be
            // found but do not count as name words.
            if (WordText.TrySplitAtBoundaries(word, parts))
            {
                foreach (var part in parts) AddWord(part, ordinal, weight, real: false);
            }
            return id;
        }

        private int AddWord(string word, int ordinal, int weight, bool real)
        {
            // One hash probe both looks up and, when new, inserts the word, with the next
            // insertion index as its id. Every call appends an entry, even for a repeat under the
            // same product; BuildPostings collapses those.
            ref var id = ref CollectionsMarshal.GetValueRefOrAddDefault(wordIds, word, out var exists);
            if (!exists)
            {
                id = wordList.Count;
                wordList.Add(word);
            }
            // Example: ordinal 3, weight 5, real gives (3 << 4) | (5 << 1) | 1 = 59.
            var flags = (ordinal << 4) | (weight << 1) | (real ? 1 : 0);
            entries.Add(((long)id << 32) | (uint)flags);
            return id;
        }

        /// <summary>
        /// Ordinal goes in the high half, so sorting the pairs groups them by product.
        /// </summary>
        private static long Pair(int ordinal, int wordId) => ((long)ordinal << 32) | (uint)wordId;

        /// Re-keys the entries from insertion ids onto sorted word ranks,
        /// sorts them into word order, and keeps each run's strongest
        /// entry. The heads go into the postings array; the nameWordCount
        /// counters run over the heads and saturate at byte.MaxValue.
        private (int[] Starts, int[] Postings, bool[] HasReal) BuildPostings(int[] rank, int wordCount, byte[] nameWordCount)
        {
            // Each entry's insertion id becomes its sorted rank; hasReal notes whether any
            // occurrence of the word was real.
            var view = CollectionsMarshal.AsSpan(entries);
            var hasReal = new bool[wordCount];
            for (var i = 0; i < view.Length; i++)
            {
                var entry = view[i];
                var id = rank[(int)(entry >> 32)];
                view[i] = ((long)id << 32) | (entry & 0xFFFF_FFFFL);
                if ((entry & 1) != 0) hasReal[id] = true;
            }
            // Sorted entries run by word rank, then product ordinal, then weight and realness.
            view.Sort();

            // A run shares word and product; its strongest entry becomes the head.
            var length = 0;
            var end = 0;
            for (var i = 0; i < view.Length; i = end + 1)
            {
                end = i;
                // Shifting off the low four bits leaves only word rank and ordinal, so equal
                // values form one run.
                while (end + 1 < view.Length && view[end + 1] >> 4 == view[i] >> 4) { end++; }
                var head = i;
                for (var j = i + 1; j <= end; j++)
                {
                    // The strict comparison keeps the earliest of equal strengths; strength covers
                    // weight and realness, so equal strength means identical entries.
                    if (CatalogueBuilder.WordCollector.StrengthOf(view[j]) > CatalogueBuilder.WordCollector.StrengthOf(view[head])) { head = j; }
                }
                // Heads are compacted into the front of the same span; length ends as the number
                // of distinct word-product pairs.
                view[length++] = view[head];
            }
            // Counts each product's real name words.
            for (var i = 0; i < length; i++)
            {
                var flags = (int)(view[i] & 0xFFFF_FFFFL);
                var weight = flags >> 1 & 0x7;
                // Only heads with weight 5 or 6 and the real bit count, so a word carried by
                // several rows counts once per product.
                if (weight is not (5 or 6) || (flags & 1) == 0) continue;
                ref var count = ref nameWordCount[flags >> 4];
                if (count < 255) count++;
            }

            var starts = new int[wordCount + 1];
            var postings = new int[length];
            for (var i = 0; i < length; i++)
            {
                // Each word's count goes one slot ahead; the prefix sum below turns counts into
                // offsets, so word w's postings lie in [starts[w], starts[w+1]).
                starts[(int)(view[i] >> 32) + 1]++;
                // A posting keeps the whole low half, i.e. ordinal, weight and realness, and
                // postings are ordered by ordinal within each word.
                postings[i] = (int)(view[i] & 0xFFFF_FFFFL);
            }
            for (var i = 0; i < wordCount; i++) starts[i + 1] += starts[i];
            return (starts, postings, hasReal);
        }

        private static long StrengthOf(long entry)
        {
            // Worked values: weight 4 real scores (8 << 1) | 1 = 17, weight 6 non-real 9 << 1 =
            // 18, and weight 5 non-real 10 << 1 = 20.
            var flags = (int)(entry >> 1 & 0x7);
            // Doubled weight, with weight 6 ranked between weights 4 and 5;
            // realness breaks ties.
            return ((flags == 6 ? 9L : 2L * flags) << 1) | (entry & 1);
        }

        /// A product's first name words: those of its multi-word names, or of
        /// its single-word names when it has none, deduplicated and bucketed
        /// by product. Buckets hold word ranks.
        private (int[] Starts, int[] Words) BuildFirstWords(int[] rank, int productCount)
        {
            var pairs = new List<long>(multiFirst.Count + singleFirst.Count);
            // Multi-word first words are always kept; single-word ones only for products with no
            // multi-word name.
            foreach (var pair in multiFirst) pairs.Add(Remap(pair, rank));
            foreach (var pair in singleFirst)
                if (!hasMultiWordName[(int)(pair >> 32)]) pairs.Add(Remap(pair, rank));
            var view = CollectionsMarshal.AsSpan(pairs);
            view.Sort();
            var length = 0;
            for (var i = 0; i < view.Length; i++)
            {
                // Sorting puts duplicate pairs side by side, so one pass drops repeats.
                if (i == 0 || view[i] != view[i - 1]) view[length++] = view[i];
            }

            // Same counting layout as the postings, keyed by product ordinal, so a product's first
            // words lie in [starts[p], starts[p+1]).
            var starts = new int[productCount + 1];
            var words = new int[length];
            for (var i = 0; i < length; i++)
            {
                starts[(int)(view[i] >> 32) + 1]++;
                words[i] = (int)(view[i] & 0xFFFF_FFFFL);
            }
            for (var i = 0; i < productCount; i++) starts[i + 1] += starts[i];
            return (starts, words);
        }

        /// <summary>
        /// The ordinal half is kept and only the insertion word id is swapped for its sorted rank.
        /// </summary>
        private static long Remap(long pair, int[] rank) =>
            (pair & ~0xFFFF_FFFFL) | (uint)rank[(int)(pair & 0xFFFF_FFFFL)];

        private static int[] RankByUid(Guid[] uids)
        {
            var order = new int[uids.Length];
            for (var i = 0; i < order.Length; i++) order[i] = i;
            // rank[ordinal] is the product's position in Uuid7Storage.Compare order; e.g. uids
            // sorting as 2, 0, 1 give rank [1, 2, 0].
            Array.Sort(order, (left, right) => Uuid7Storage.Compare(uids[left], uids[right]));
            var rank = new int[uids.Length];
            for (var i = 0; i < order.Length; i++) rank[order[i]] = i;
            return rank;
        }

        /// Sorts the vocabulary ordinally and remaps every word id onto the
        /// sorted order.
        internal CatalogueArrays Finish(List<Guid> uidList, List<bool> archivedList, IReadOnlyDictionary<Guid, int> popularity)
        {
            var wordCount = wordList.Count;
            if (wordCount >= CatalogueBuilder.MaximumWords)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The search catalogue addresses at most {CatalogueBuilder.MaximumWords} words; the build read {wordCount}."));
            }

            // Sorting the word copy with order as companion leaves order[i] as the insertion id of
            // the i-th sorted word; words are unique dictionary keys, so no ties arise, and rank
            // inverts that map.
            var inserted = wordList.ToArray();
            var order = new int[wordCount];
            for (var i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(inserted, order, StringComparer.Ordinal);
            var rank = new int[wordCount];
            for (var i = 0; i < order.Length; i++) rank[order[i]] = i;

            var productCount = uidList.Count;
            var nameWordCount = new byte[productCount];
            // BuildPostings fills nameWordCount, which CatalogueQuery compares with the number of
            // typed words.
            var (postingStarts, postings, hasReal) = BuildPostings(rank, wordCount, nameWordCount);

            var uids = uidList.ToArray();
            var archived = archivedList.ToArray();
            var sales = new int[productCount];
            for (var i = 0; i < productCount; i++)
            {
                // Missing or non-positive popularity counts as zero sales.
                if (popularity.TryGetValue(uids[i], out var sold) && sold > 0) sales[i] = sold;
            }

            var (firstStarts, firstWords) = BuildFirstWords(rank, productCount);

            return new CatalogueArrays(new WordTable(inserted, hasReal), postingStarts, postings,
                uids, archived, sales, RankByUid(uids), firstStarts, firstWords, nameWordCount);
        }
    }

    internal const int MaximumWords = 1 << 24;
    private const int MaximumProducts = 1 << 27;
    private const int MinimumJoinedLetters = 2;
}
