using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Search;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The automatic decision behind Bulk create's second duplicate pass: does a name
/// already name a product in the shop, even though the two are not spelled the
/// same way round (<c>Amoxicillin 500mg</c> against the shop's <c>500mg Amoxicillin</c>)?
/// </summary>
/// <remarks>
/// <para>
/// Deliberately not a fuzzy score. The rule is <b>the same words in any order,
/// plus at most <see cref="MostExtraWords"/> words that only the longer side
/// has</b>, with the numbers and the number/letter codes equal on both sides.
/// <c>Amoxicillin 500mg</c> and <c>500mg Amoxicillin</c> tokenise to the same
/// letters <c>amox­icillin</c>/<c>mg</c> and the same number <c>500</c>: order is
/// irrelevant.
/// </para>
/// <para>
/// Two words are the same when they are spelled alike, when one is the other's
/// plural, or when both are writings of one pack-size word
/// (<see cref="SameWord"/>). A single typo between two longer words is forgiven
/// only when neither side carries an extra word (<see cref="OneTypoApart"/>).
/// </para>
/// </remarks>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreateNearNames
{
    /// <summary>How many words one side may carry that the other does not.</summary>
    public const int MostExtraWords = 2;

    /// <summary>
    /// The shortest word either side of a forgiven typo may be.
    /// </summary>
    public const int TypoMinimumLength = 5;

    /// <summary>
    /// Whether <paramref name="newName"/> is the same product as
    /// <paramref name="existingName"/> under different wording.
    /// </summary>
    public static bool IsNear(string? newName, string? existingName)
    {
        var left = WordsOf(newName);
        var right = WordsOf(existingName);
        if (left.Total == 0 || right.Total == 0) return false;
        // A digit is a value, not a word: numbers and codes must be EQUAL on
        // both sides, never just overlapping.
        if (!left.Numbers.SetEquals(right.Numbers) || !left.Codes.SetEquals(right.Codes)) return false;

        // The side with fewer letter words is the one whose every word must be matched; on a tie
        // the new name is the smaller side.
        var small = left.Letters.Count <= right.Letters.Count ? left : right;
        var big = ReferenceEquals(small, left) ? right : left;
        // A one-token name could match any longer name that merely contains its word, so it only
        // counts when both sides have the same number of letter words.
        if (small.Total < 2 && left.Letters.Count != right.Letters.Count) return false;
        // A name of numbers and codes alone has no word to compare, so it never matches.
        if (small.Letters.Count == 0) return false;

        var missing = big.Letters.Count - small.Letters.Count;
        if (missing > MostExtraWords) return false;
        // Codes make an extra word risky: "ab12 syrup" against "ab12 syrup cherry" is refused,
        // while the same with equal word counts is still allowed.
        if (missing > 0 && small.Codes.Count > 0) return false;

        var taken = new bool[big.Letters.Count];
        var extra = 0;
        foreach (var word in small.Letters)
        {
            // The same word first; only then a word one typo away.
            var unmatched = Find(word, big.Letters, taken, allowTypo: false);
            // Exact and plural matches are taken before any typo match, so a typo cannot claim a
            // candidate that another word matches exactly.
            if (unmatched < 0)
            {
                unmatched = Find(word, big.Letters, taken, allowTypo: true);
                if (unmatched < 0) return false;
                // Counts typo matches, not extra words; the switch below allows at most one and
                // only when the word counts are equal.
                extra++;
            }
            // Each word of the bigger side matches at most once, so "tab tab" is not near "tab
            // capsule".
            taken[unmatched] = true;
        }
        // No typo is always fine; a single typo only when no word is extra.
        return extra switch
        {
            0 => true,
            1 => missing == 0,
            _ => false,
        };
    }

    /// <summary>
    /// The name's words in order, the same reading <see cref="IsNear"/> takes
    /// of it.
    /// </summary>
    public static IReadOnlyList<string> Tokens(string? name) => WordsOf(name).Order;

    /// <summary>
    /// The first untaken candidate the word is the same as, or one typo apart
    /// from when <paramref name="allowTypo"/> is true; <c>-1</c> when none is.
    /// </summary>
    private static int Find(string word, List<string> candidates, bool[] taken, bool allowTypo)
    {
        for (var index = 0; index < candidates.Count; index++)
        {
            if (taken[index]) continue;
            var candidate = candidates[index];
            // Candidates are tried in list order and the first fit wins; there is no search for a
            // better overall pairing.
            if (allowTypo ? OneTypoApart(word, candidate) : SameWord(word, candidate))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// One word: the exact match, a plural (<c>tablets</c> is the same word as
    /// <c>tablet</c>), or two writings of one pack-size word from
    /// <see cref="ShortForms"/>.
    /// </summary>
    private static bool SameWord(string one, string other)
    {
        if (string.Equals(one, other, StringComparison.Ordinal)) return true;
        // Both directions, because either side may hold the plural.
        if (IsPlural(one, other) || IsPlural(other, one)) return true;
        // Only words inside one ShortForms group match, so "tab" and "cap" stay different words.
        return GroupOf.TryGetValue(one, out var oneGroup)
               && GroupOf.TryGetValue(other, out var otherGroup)
               && oneGroup == otherGroup;
    }

    /// <summary>Is <paramref name="plural"/> the same word, one <c>s</c> or
    /// <c>es</c> longer, for a word of at least three letters?</summary>
    private static bool IsPlural(string singular, string plural)
    {
        // The three-letter floor keeps short words such as "m" and "ms" apart; "box"/"boxes" and
        // "tablet"/"tablets" pass.
        if (singular.Length < 3 || !plural.StartsWith(singular, StringComparison.Ordinal)) return false;
        return (plural.Length == singular.Length + 1 && plural[^1] == 's')
               || (plural.Length == singular.Length + 2 && plural.EndsWith("es", StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether two words are one typo apart (<c>Herbail</c> / <c>Harvail</c>) —
    /// one substitution, an adjacent transposition, or a single inserted or
    /// deleted letter — when both are at least <see cref="TypoMinimumLength"/>
    /// letters long.
    /// </summary>
    private static bool OneTypoApart(string one, string other)
    {
        if (one.Length < TypoMinimumLength || other.Length < TypoMinimumLength) return false;
        if (Math.Abs(one.Length - other.Length) > 1) return false;
        if (one.Length == other.Length)
        {
            // One position at most; an adjacent pair swapped counts once.
            var mismatch = -1;
            for (var index = 0; index < one.Length; index++)
            {
                if (one[index] == other[index]) continue;
                // A second mismatch is allowed only as an adjacent swap with the rest equal:
                // "herbal"/"hrebal" passes, "herbal"/"hxrbxl" does not.
                if (mismatch >= 0)
                    return mismatch == index - 1 && one[mismatch] == other[index] && one[index] == other[mismatch]
                           && one.AsSpan(index + 1).SequenceEqual(other.AsSpan(index + 1));
                mismatch = index;
            }
            // Identical words return false here; equality is SameWord's job, not a typo.
            return mismatch >= 0;
        }
        var longer = one.Length > other.Length ? one : other;
        var shorter = ReferenceEquals(longer, one) ? other : one;
        // Insertion: the longer is the shorter with one letter spliced in.
        var firstDifference = 0;
        while (firstDifference < shorter.Length && longer[firstDifference] == shorter[firstDifference]) firstDifference++;
        // At the first difference, skipping one letter of the longer word must leave
        // the rest equal: "harvail"/"harvil" stops at 3 and compares "il" with "il".
        return longer.AsSpan(firstDifference + 1).SequenceEqual(shorter.AsSpan(firstDifference));
    }

    /// <summary>
    /// The words of one name: letter tokens, the exact written numbers, and the
    /// number/letter codes, plus all of them in name order.
    /// </summary>
    /// <remarks>
    /// Filler words (<c>and</c>, <c>the</c>, <c>with</c>, <c>of</c>, <c>for</c>,
    /// <c>a</c>, <c>an</c>, <c>in</c>, <c>by</c>) are not words here. A number
    /// followed by a known unit (<c>500mg</c>) is read as the number and the unit.
    /// </remarks>
    private static NameWords WordsOf(string? name)
    {
        var letters = new List<string>();
        var numbers = new HashSet<string>(StringComparer.Ordinal);
        var codes = new HashSet<string>(StringComparer.Ordinal);
        // The tokens in NAME ORDER, not sorted, so the preview can show them as
        // they were written.
        var order = new List<string>();
        var normalised = SearchNormaliser.Normalise(SpellOutPlus(name ?? string.Empty));
        foreach (var token in normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var hasDigit = token.Any(char.IsDigit);
            // Any non-digit counts as a letter, so after normalising a token is letters only,
            // digits only, or mixed.
            var hasLetter = token.Any(character => !char.IsDigit(character));
            if (!hasDigit)
            {
                if (Filler.Contains(token)) continue;
                letters.Add(token);
                order.Add(token);
                continue;
            }
            if (!hasLetter)
            {
                AddNumber(token, numbers, order);
                continue;
            }
            // "500mg" becomes number 500 plus the word "mg", so it matches "500 mg"; an unknown
            // suffix keeps the whole token as a code.
            if (TrySplitUnit(token, out var digits, out var unit))
            {
                // The unit goes to the letter words, where plural and short-form matching apply.
                AddNumber(digits, numbers, order);
                letters.Add(unit);
                order.Add(unit);
                continue;
            }
            codes.Add(token);
            order.Add(token);
        }
        return new NameWords(letters, numbers, codes, order);
    }

    /// <summary>
    /// An exact number, without its leading zeros (<c>01</c> is <c>1</c>).
    /// </summary>
    private static void AddNumber(string digits, HashSet<string> numbers, List<string> order)
    {
        // Leading zeros are removed so "05" and "5" are equal; all zeros become "0" rather than an
        // empty string.
        var trimmed = digits.TrimStart('0');
        // Numbers are kept as text, so "1.5" or "1,5" comes through as whatever tokens the
        // normaliser leaves.
        var canonical = trimmed.Length == 0 ? "0" : trimmed;
        numbers.Add(canonical);
        order.Add(canonical);
    }

    /// <summary>Digits immediately followed by letters that are a unit.</summary>
    private static bool TrySplitUnit(string piece, out string digits, out string unit)
    {
        var at = 0;
        while (at < piece.Length && char.IsDigit(piece[at])) at++;
        digits = piece[..at];
        unit = piece[at..];
        // Only digits then letters fit; "12ab3" fails here and is kept as a code.
        return at > 0 && unit.Length > 0 && !unit.Any(char.IsDigit) && Units.Contains(unit);
    }

    /// <summary>
    /// <c>+</c> becomes the word <c>plus</c> wherever it follows a letter or a
    /// digit (<c>Eno Sachets 5gm+2gm</c>).
    /// </summary>
    private static string SpellOutPlus(string name)
    {
        if (!name.Contains('+', StringComparison.Ordinal)) return name;
        var builder = new StringBuilder(name.Length + 8);
        for (var index = 0; index < name.Length; index++)
            if (name[index] == '+' && index > 0 && char.IsLetterOrDigit(name[index - 1]))
                builder.Append(" plus ");
            else
                builder.Append(name[index]);
        return builder.ToString();
    }

    /// <summary>
    /// Which writings name the same word: each word of <see cref="ShortForms"/>
    /// mapped to its group.
    /// </summary>
    private static Dictionary<string, int> BuildGroups()
    {
        // A word listed in two groups ends up in the later one, because later entries overwrite.
        var groups = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var form = 0; form < ShortForms.Length; form++)
            foreach (var word in ShortForms[form])
                groups[word] = form;
        return groups;
    }

    private sealed record NameWords(
        List<string> Letters,
        HashSet<string> Numbers,
        HashSet<string> Codes,
        List<string> Order)
    {
        public int Total => Order.Count;
    }

    /// <summary>The words that carry no product identity in a product name.</summary>
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "and", "of", "the", "with", "for", "a", "an", "in", "by",
    };

    /// <summary>
    /// Every writing a shop may use for one pack-size word, one group each.
    /// </summary>
    private static readonly string[][] ShortForms =
    [
        ["tab", "tabs", "tablet", "tablets"],
        ["cap", "caps", "capsule", "capsules"],
        ["inj", "injection", "injections"],
        ["syp", "syrup", "syrups"],
        ["susp", "suspension"],
        ["oint", "ointment"],
        ["pc", "pcs", "piece", "pieces"],
    ];

    /// <summary>
    /// A unit a digit attaches to.
    /// </summary>
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal)
    {
        "mg", "mcg", "g", "gm", "gms", "gram", "grams", "kg",
        "ml", "l", "ltr", "ltrs", "litre", "litres", "liter", "liters", "iu",
        "cm", "mm", "m", "oz", "lb", "lbs", "gb", "mb", "tb", "mah", "w", "v", "hz",
        "inch", "pk", "pack", "packs", "tab", "tabs", "tablet", "tablets",
        "cap", "caps", "capsule", "capsules", "pc", "pcs", "piece", "pieces",
    };

    /// <summary>
    /// Declared after ShortForms because static fields initialise in text order; moved above it,
    /// BuildGroups would read a null array.
    /// </summary>
    private static readonly Dictionary<string, int> GroupOf = BuildGroups();
}
