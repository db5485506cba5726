namespace TalroVia.Application.Catalog.Search;

using TalroVia.Core.Search;

/// <summary>
///   Matches a sale's typed word against the catalogue's vocabulary and folds the matches into
///   each product's <em>reach</em>.
///
///   <para>A reach's high byte is one plus the match kind (bits 6-7), its edit count (bits 4-5),
///   a front flag (bit 3) and the inverted rule weight (bits 0-2). Its low 24 bits hold the
///   matched word's index.</para></summary>
internal static class WordMatcher
{
    // The match kinds, strongest first.
    internal const int Exact = 0;

    internal const int Prefix = 1;

    internal const int Inside = 2;

    internal const int Typo = 3;

    /// <summary>The word index bits of a reach.</summary>
    internal const uint WordMask = 0xFFFFFF;

    private const int PackWeight = 0;

    private const int NameWeight = 5;

    private const int OptionWeight = 6;

    /// <summary>Folds the typed word's exact and prefix matches, its alternative endings and,
    ///   where allowed, the words it sits inside. Returns the number of products newly reached.</summary>
    internal static int ReachStrict(
        CatalogueArrays catalogue, TypedWord typed, uint admitted, uint[] reach, byte[] nameHit)
    {
        var words = catalogue.Words;
        var typedSpan = typed.Text.AsSpan();
        var present = 0;
        // The typed word's own entry counts as exact; the words after it that start with it
        // count as prefixes.
        var exact = words.LowerBound(typedSpan);
        var first = exact;

        if (exact < words.Count && typedSpan.SequenceEqual(words[exact]))
        {
            present += Reach(catalogue, exact, Exact, edits: 0, admitted, reach, nameHit);
            first = exact + 1;
        }

        // An exact-only typed word skips prefixes but still gets its ending variants and inside
        // matches below.
        for (var i = first; !typed.ExactOnly && i < words.Count && words[i].StartsWith(typedSpan); i++)
            present += Reach(catalogue, i, Prefix, edits: 0, admitted, reach, nameHit);

        if (typed.WithoutS is { } withoutS)
            present += ReachExactWord(catalogue, withoutS, admitted, reach, nameHit);

        if (typed.WithoutEs is { } withoutEs)
            present += ReachExactWord(catalogue, withoutEs, admitted, reach, nameHit);

        if (typed.CanInside)
            present += ReachInside(catalogue, typedSpan, admitted, reach, nameHit);

        return present;
    }

    /// <summary>Folds the scanned words within the typed word's typo budget. Returns the number
    ///   of products newly reached.</summary>
    internal static int ReachTypo(
        CatalogueArrays catalogue, TypedWord typed, uint admitted, uint[] reach, byte[] nameHit)
    {
        var budget = typed.TypoBudget;

        if (budget == 0)
            return 0;

        var words = catalogue.Words;
        var typedSpan = typed.Text.AsSpan();
        var present = 0;
        Span<int> rows = stackalloc int[TypoDistance.ScratchLength(typedSpan.Length, budget)];
        // A word shorter than this can never come within the budget.
        var shortest = typedSpan.Length - budget;

        for (var i = 0; i < words.Count; i++)
        {
            if (words.LengthOf(i) < shortest || !words.IsScanned(i))
                continue;

            var distance = TypoDistance.Prefix(typedSpan, words[i], budget, rows);

            // A distance of 0 is not a typo; exact and prefix matches belong to ReachStrict.
            if (distance < 1 || distance > budget)
                continue;

            present += Reach(catalogue, i, Typo, distance, admitted, reach, nameHit);
        }

        return present;
    }

    /// <summary>Matches a word held as several parts: every part must reach a product, and the
    ///   product takes the worst part's reach. Returns the number of products newly reached.</summary>
    internal static int ReachByParts(
        CatalogueArrays catalogue, TypedWord word, uint admitted, uint[] reach, byte[] nameHit)
    {
        var parts = word.Parts;
        var count = catalogue.Uids.Length;
        // Rent may hand back arrays longer than count, so only the first count entries are cleared
        // or read.
        var pool = System.Buffers.ArrayPool<uint>.Shared;
        var flagsPool = System.Buffers.ArrayPool<byte>.Shared;
        // Rented buffers carry whatever the last search left in them, so each part's reach and
        // flags are cleared before the part runs.
        var partReach = new uint[parts.Length][];
        var partFlags = new byte[parts.Length][];

        try
        {
            for (var p = 0; p < parts.Length; p++)
            {
                partReach[p] = pool.Rent(count);
                partFlags[p] = flagsPool.Rent(count);
                System.Array.Clear(partReach[p], 0, count);
                System.Array.Clear(partFlags[p], 0, count);

                // A part that reaches nothing leaves the whole word unmatched.
                if (ReachStrict(catalogue, parts[p], admitted, partReach[p], partFlags[p]) == 0)
                    return 0;
            }

            var found = 0;

            for (var product = 0; product < count; product++)
            {
                // A product the caller has already reached keeps its reach and is not counted
                // again.
                if (reach[product] != 0)
                    continue;

                // The worst part is the word's; the weakest rule among the parts is kept too.
                uint worst = 0;
                var rule = 0;
                var displayed = true;
                byte flags = 1;

                for (var p = 0; p < parts.Length; p++)
                {
                    var part = partReach[p][product];

                    if (part == 0)
                    {
                        displayed = false;
                        break;
                    }

                    worst = Math.Max(worst, part);
                    // The rule field holds the inverted weight, so the largest one is the weakest
                    // rule among the parts.
                    rule = Math.Max(rule, (((int)part >>> 24) - 1) & 7);
                    // The name flag survives only when every part set it.
                    flags &= partFlags[p][product];
                }

                if (!displayed)
                    continue;

                var ruleOfWorst = ((int)worst >>> 24) - 1;
                // The joined match is one kind weaker than its worst part, but never weaker than
                // Inside. For example, a worst part that is Exact makes the word Prefix, and a
                // worst part that is Prefix or weaker makes it Inside.
                var byLegs = Math.Min((ruleOfWorst >> 6) + 1, 2);
                // The mask 56 keeps the worst part's edit count and front flag. The rule bits come
                // from the weakest part, and the word index comes from the worst part.
                reach[product] = (uint)((byLegs << 6 | ruleOfWorst & 56 | rule) + 1 << 24)
                               | worst & WordMask;
                nameHit[product] |= flags;
                found++;
            }

            return found;
        }
        finally
        {
            foreach (var rented in partReach)
                if (rented is not null)
                    pool.Return(rented);

            foreach (var rented in partFlags)
                if (rented is not null)
                    flagsPool.Return(rented);
        }
    }

    /// <summary>Folds one word of the vocabulary as an exact match, when the vocabulary holds it.</summary>
    private static int ReachExactWord(
        CatalogueArrays catalogue, string word, uint admitted, uint[] reach, byte[] nameHit)
    {
        var index = catalogue.Words.IndexOf(word.AsSpan());
        return index < 0 ? 0 : Reach(catalogue, index, Exact, edits: 0, admitted, reach, nameHit);
    }

    /// <summary>The scanned words the typed word sits inside, past their first letter.</summary>
    private static int ReachInside(
        CatalogueArrays catalogue, ReadOnlySpan<char> text, uint admitted, uint[] reach, byte[] nameHit)
    {
        var words = catalogue.Words;
        var buffer = words.Buffer;
        var present = 0;
        var offset = 0;

        // The match is searched across the whole buffer. The terminator after each word stops a
        // match from running into the next word.
        while (offset < buffer.Length)
        {
            var found = buffer[offset..].IndexOf(text);

            if (found < 0)
                break;

            var position = offset + found;
            var host = words.WordAt(position);

            // A match at the host's first letter is a prefix, not an inside match.
            if (position > words.StartOf(host) && words.IsScanned(host))
                present += Reach(catalogue, host, Inside, edits: 0, admitted, reach, nameHit);

            // The search resumes at the next word, so each host word is folded at most once. The
            // start array has Count + 1 entries, so host + 1 is always in range.
            offset = words.StartOf(host + 1);
        }

        return present;
    }

    private static int Reach(
        CatalogueArrays catalogue, int wordIndex, int kind, int edits, uint admitted,
        uint[] reach, byte[] nameHit)
    {
        // Lower values are stronger. Kind sorts first, then edits, then the front flag (8 when
        // posting bit 0 is clear), then the inverted weight.
        var kindAndEdits = kind << 6 | edits << 4;
        var present = 0;

        // A posting holds the product row from bit 4 up, its category in bits 1-3 and a flag in
        // bit 0. The admitted mask drops the categories the search does not take.
        var offsets = catalogue.PostingStart;
        var bounded = catalogue.Postings;
        var end = offsets[wordIndex + 1];

        for (var position = offsets[wordIndex]; position < end; position++)
        {
            var posting = bounded[position];
            var category = posting >> 1 & 7;

            if ((admitted >> category & 1) == 0)
                continue;

            var front = (posting & 1) == 0 ? 8 : 0;
            // An option holding ranks as a name holding.
            var rule = category == OptionWeight ? NameWeight : category;

            // For example, an exact match with front 8 and the name weight 5 gives 0 + 8 + 1 + 2 =
            // 11, so the reach is 0x0B000000 | wordIndex.
            var value = (uint)(kindAndEdits + front + 1 + (7 - rule) << 24 | wordIndex);
            var row = posting >> 4;
            var current = reach[row];

            if (rule == NameWeight)
                nameHit[row] = 1;

            // The first holding is stored and counted.
            if (current == 0)
            {
                reach[row] = value;
                present++;
            }
            // A pack holding only replaces another pack holding it beats.
            else if (category == PackWeight)
            {
                if (IsPack(current) && value < current)
                    reach[row] = value;
            }
            // Any other holding replaces a pack holding, or a weaker one.
            else if (IsPack(current) || value < current)
            {
                reach[row] = value;
            }
        }

        return present;
    }

    /// <summary>A holding of a name word that did not start at the word's front.</summary>
    internal static bool IsRealNameWord(uint reach)
    {
        var kindAndEdits = ((int)reach >>> 24) - 1;

        // The inverted name weight is 2, and front bit 8 must be clear.
        return (kindAndEdits & 7) == 7 - NameWeight && (kindAndEdits & 8) == 0;
    }

    internal static int KindOf(uint reach) => (((int)reach >>> 24) - 1) >>> 6;

    internal static int EditsOf(uint reach) => (((int)reach >>> 24) - 1) >>> 4 & 3;

    /// <summary>The rule weight a reach was formed under.</summary>
    internal static SearchTermWeight WeightOf(uint reach) =>
        (SearchTermWeight)(7u - ((reach >> 24) - 1 & 7u));

    internal static bool IsPack(uint reach) => WeightOf(reach) == SearchTermWeight.Pack;

    internal static int WordOf(uint reach) => (int)reach & 0xFFFFFF;
}
