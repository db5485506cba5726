using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace TalroVia.Core.Search;

/// <summary>
/// Puts searchable text into the single representation the domain search
/// adapters depend on (this neutral helper never owns live indexes,
/// field weights, or per-domain ranking, and never throws at arbitrary input —
/// anything it cannot make searchable normalises to empty text instead).
/// </summary>
public static class SearchNormaliser
{
	/// <summary>
	/// Stored at <c>terms.normaliser_version</c>. Bumping this is what tells an
	/// upgraded database which rows it must rebuild (a release
	/// preserves user data, so no later change can simply drop old caches).
	/// <para>
	/// History: 1 = lower-cased short keys; 2 = NFKC + full case folding;
	/// 3 = Arabic variants, Latin diacritics and symbol-less rejoining;
	/// 4 = document local parts and compact contact words; 5 = reversed
	/// suffix keys for contact local-parts, born here rather than migrated.
	/// </para>
	/// </summary>
	public const int Version = 5;

	/// <summary>The longest term a version-5 index holds, in code units.</summary>
	public const int MaximumTermLength = 64;

	/// <summary>Separates canonical tokens. Never occurs inside a normalised term.</summary>
	private const char Separator = ' ';

	/// <summary>
	/// Dropped: navigation characters and rendering controls are how display
	/// text and keyboard layouts diverge.
	/// </summary>
	private const char ZeroWidthNonJoiner = '\u200C';
	/// <summary>
	/// Joiners only shape how letters connect when rendered, so typed text with and without them
	/// must compare equal.
	/// </summary>
	private const char ZeroWidthJoiner = '\u200D';

	/// <summary>
	/// Prepended to every reversed suffix key so a row
	/// whose whole key a user happens to supply can never share a band with
	/// the key itself: U+0001 is in no lexical class any database uses,
	/// which keeps join bands apart in both the forward and the reverse
	/// direction.
	/// </summary>
	public const char SuffixSentinel = '\u0001';

	/// <summary>
	/// The shortest query, after normalisation, that a reversed key is
	/// trusted with. The optimiser learns the band's selectivity from its
	/// predecessor's statistics, so tightness tracks length and a three
	/// character key is the longest a shared class reliably survives — the
	/// same bound the parallel prefix search already respects.
	/// </summary>
	public const int MinimumSuffixQueryLength = 3;

	/// <summary>
	/// The form stored in a reversed suffix band: the whole normalised key
	/// read back to front, behind its sentinel. Querying it with the
	/// sentinel plus a query's reversal is therefore a left-anchored prefix
	/// range, which is the one join an ICU collation performs in time
	/// proportional to the terms it returns.
	/// </summary>
	public static string SuffixKey(string term)
	{
		// Null throws here, unlike Normalise's lenient handling of odd text; an empty term gives
		// empty with no sentinel.
		ArgumentNullException.ThrowIfNull(term);

		if (term.Length == 0)
		{
			return string.Empty;
		}

		return string.Create(
			term.Length + 1,
			term,
			static (span, source) =>
			{
				span[0] = SuffixSentinel;
				for (var i = 0; i < source.Length; i++)
				{
					// Reverses by UTF-16 code unit, so a surrogate pair comes out in swapped
					// order; it stays consistent because queries are reversed the same way.
					span[i + 1] = source[^(i + 1)];
				}
			});
	}

	/// <summary>
	/// The reversed prefix a suffix request is answered with, or
	/// <see langword="null"/> when the normalised query is too short for the
	/// reverse band to be sound rather than merely fast — the caller then
	/// runs the version-2 scan, which is exact at any length.
	/// </summary>
	public static string? SuffixQueryPrefix(string query)
	{
		ArgumentNullException.ThrowIfNull(query);

		// The query is normalised before the length test, so "a-b" counts as three characters and
		// qualifies.
		var canonical = Normalise(query);
		return canonical.Length >= MinimumSuffixQueryLength
			? SuffixKey(canonical)
			: null;
	}

	/// <summary>
	/// The canonical form: NFKC, full Unicode case folding, Arabic and Persian
	/// variants unified, Latin diacritics stripped, and every run of anything
	/// that is neither a letter nor a number collapsed to one separator, edges
	/// excluded. Empty input, empty output.
	/// </summary>
	/// <remarks>
	/// Upper-cased Urdu/Arabic forms and Persian-only and Arabic-only
	/// codepoints over the same characters must agree with what the cashier
	/// typed. Bare Latin marks further collapse (cafe/cafè), because the
	/// split is one-directional: a shorthand cannot recover the mark, so
	/// that direction is the lesser loss.
	/// </remarks>
	public static string Normalise(string value)
	{
		// Null throws; every other string yields a result, empty at worst.
		ArgumentNullException.ThrowIfNull(value);

		if (value.Length == 0)
		{
			return string.Empty;
		}

		// NFKC runs first so compatibility forms such as full-width letters and presentation forms
		// reach Fold already in their plain shape.
		var folded = value.Normalize(NormalizationForm.FormKC);
		var canonical = new System.Text.StringBuilder(folded.Length);
		var pendingSeparator = false;

		foreach (var character in folded)
		{
			// Arabic marks vanish with no separator, so a vowelled and an unvowelled spelling join
			// into the same word.
			if (IsArabicCombiningMark(character))
			{
				// A diacritic inside a word is not a word break: it is
				// dropped rather than letting accent marks split or
				// separate otherwise identical words.
				continue;
			}

			if (character is ZeroWidthNonJoiner or ZeroWidthJoiner)
			{
				continue;
			}

			// Fold maps every non-letter, non-digit to the separator, so punctuation, symbols and
			// spaces all split words the same way.
			var @fixed = Fold(character);
			if (@fixed == Separator)
			{
				// Leading separators and consecutive separators are dropped
				// at the source, so a term never has edges or double space.
				pendingSeparator = canonical.Length > 0;
				continue;
			}

			if (pendingSeparator)
			{
				canonical.Append(Separator);
				pendingSeparator = false;
			}

			canonical.Append(@fixed);
		}

		// Truncation is by code unit and can cut a surrogate pair or leave a trailing space when
		// position 64 falls on a separator.
		var term = canonical.ToString();
		return term.Length > MaximumTermLength
			? term[..MaximumTermLength]
			: term;
	}

	/// <summary>
	/// The canonical tokens of a value, followed by the whole canonical text
	/// when there is more than one token.
	/// </summary>
	public static IReadOnlyList<string> Tokenise(string value)
	{
		// Normalise throws on null, so Tokenise does too.
		var canonical = Normalise(value);
		if (canonical.Length == 0)
		{
			return [];
		}

		// Normalise emits no double or edge separators, so RemoveEmptyEntries is only a precaution
		// here.
		var tokens = canonical.Split(Separator, StringSplitOptions.RemoveEmptyEntries);

		// The whole-text entry lets one index answer both whole-term and
		// token-boundary questions without joining two result sets.
		if (tokens.Length > 1)
		{
			// "red tea cup" yields "red", "tea", "cup" and then "red tea cup".
			var indexed = new string[tokens.Length + 1];
			Array.Copy(tokens, indexed, tokens.Length);
			indexed[^1] = canonical;
			return indexed.ToImmutableArray();
		}

		return canonical.Length == 0
			? System.Array.Empty<string>()
			: [canonical];
	}

	/// <summary>
	/// The exclusive upper bound for a prefix range scan, or <see langword="null"/>
	/// when there is none (empty prefix, or nothing above it). The indexed
	/// column's collation makes this comparison locale-correct either way.
	/// </summary>
	public static string? PrefixUpperBound(string prefix)
	{
		ArgumentNullException.ThrowIfNull(prefix);

		// Characters at char.MaxValue are dropped from the end and the one before is raised; "ab"
		// gives "ac".
		for (var position = prefix.Length - 1; position >= 0; position--)
		{
			if (prefix[position] < char.MaxValue)
			{
				return string.Concat(
					prefix.AsSpan(0, position),
					((char)(prefix[position] + 1)).ToString());
			}
		}

		// Empty prefix, or one made entirely of U+FFFF: there is no upper bound and the scan runs
		// to the end.
		return null;
	}

	/// <summary>
	/// Combining marks that are written over a host letter, namely the Arabic
	/// tanween and fatha/kasra/damma family, superscript alef, and the Quranic
	/// annotation marks. Removing them from a canonical term does
	/// not restore short vowels; an operator must type the written form to
	/// reach a catalogue entry.
	/// </summary>
	private static bool IsArabicCombiningMark(char character) =>
		character is >= '\u064B' and <= '\u065F' or '\u0670' or >= '\u06D6' and <= '\u06ED';

	/// <summary>
	/// Arabic and Persian variants unified to the in-use catalogue spelling,
	/// Arabic-Indic and Extended Arabic-Indic digits to the ordinary ones,
	/// Latin upper case to lower case, and Latin diacritics to their base so
	/// that an unstressed-mark difference cannot split otherwise identical
	/// words. Other characters pass through untouched rather than
	/// being blanket-folded.
	/// </summary>
	private static char Fold(char character) => character switch
	{
		>= '\u0660' and <= '\u0669' => (char)('0' + (character - '\u0660')),
		>= '\u06F0' and <= '\u06F9' => (char)('0' + (character - '\u06F0')),

		// Alef with madda or hamza, and alef wasla, compare equal to the bare alef.
		'\u0622' or '\u0623' or '\u0625' or '\u0671' => '\u0627',
		'\u0626' or '\u0649' or '\u064A' => '\u06CC',

		// The Arabic kaf becomes keheh, and the heh forms become heh goal.
		'\u0643' => '\u06A9',
		'\u0629' or '\u0647' or '\u06BE' or '\u06C0' => '\u06C1',

		>= 'A' and <= 'Z' => (char)(character + ('a' - 'A')),
		_ => FoldOther(character),
	};

	/// <param name="character">
	/// Not an upper-case Latin letter, Arabic-Indic digit, or folded Arabic
	/// form — all of which the caller has already returned.
	/// </param>
	private static char FoldOther(char character) => character switch
	{
		>= 'a' and <= 'z' or >= '0' and <= '9' => character,
		_ when char.IsLetterOrDigit(character) => StripLatinDiacritic(character),
		_ => Separator,
	};

	/// <summary>
	/// Latin characters carrying an accent decompose to their base letter plus
	/// a combining mark, so matching away the mark yields exactly the unaccented
	/// Latin letter for any diacritic. Characters with no
	/// decomposition come back unchanged.
	/// </summary>
	private static char StripLatinDiacritic(char character)
	{
		// Everything below U+00C0 has no decomposed accent, and ASCII never reaches here anyway.
		if (character < 'À')
		{
			return character;
		}

		// FormD splits "é" into "e" plus a combining acute, and the first non-mark is kept.
		var decomposed = character.ToString().Normalize(NormalizationForm.FormD);

		for (var position = 0; position < decomposed.Length; position++)
		{
			var distinct = decomposed[position];
			if (char.GetUnicodeCategory(distinct) != UnicodeCategory.NonSpacingMark)
			{
				// Upper-case ASCII bases are lowered, so "É" folds to "e"; non-ASCII bases are
				// returned in their own case.
				return char.IsAsciiLetterUpper(distinct)
					? (char)(distinct + ('a' - 'A'))
					: distinct;
			}
		}

		// Reached only when every code unit is a non-spacing mark, which leaves the character
		// unchanged.
		return character;
	}
}
