namespace TalroVia.Core.Security;

/// <summary>
/// The Crockford base-32 alphabet, which is what device codes are spoken in.
/// </summary>
/// <remarks>
/// Crockford's alphabet omits I, L, O and U. Decoding is case-insensitive,
/// and O, I and L are accepted as 0 and 1, so that reading a device code off
/// a small device over a phone line does not fail on a glyph somebody had to
/// guess.
/// </remarks>
public static class CrockfordBase32
{
	/// <summary>The thirty-two symbols, in value order.</summary>
	public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	/// <summary>
	/// Must stay equal to Alphabet.Length; Encode bounds-checks against this constant, not the
	/// string.
	/// </summary>
	public const int AlphabetSize = 32;

	/// <summary>Each symbol carries exactly five bits.</summary>
	public const int BitsPerSymbol = 5;

	public static char Encode(int value)
	{
		// Only 0 to 31 is valid, one five-bit symbol.
		ArgumentOutOfRangeException.ThrowIfNegative(value);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(value, AlphabetSize);

		return Alphabet[value];
	}

	/// <summary>
	/// Decodes a single symbol, returning false for anything outside the
	/// alphabet including grouping marks. Callers that are accepting human
	/// input strip the grouping marks first so that "XmpL-4Yz1" still parses.
	/// </summary>
	public static bool TryDecode(char symbol, out int value)
	{
		// Folding comes before lookup: i, I, l and L read as 1, o and O as 0, and other ASCII
		// lower case is upper-cased. Non-ASCII letters pass unchanged and then fail the lookup.
		char normalised = symbol switch
		{
			'i' or 'I' or 'l' or 'L' => '1',
			'o' or 'O' => '0',
			_ when symbol >= 'a' && symbol <= 'z' => (char)(symbol - ('a' - 'A')),
			_ => symbol,
		};

		// U is not in the alphabet and is not folded, so it is rejected.
		value = Alphabet.IndexOf(normalised, StringComparison.Ordinal);
		return value >= 0;
	}

	/// <summary>
	/// Hyphens and spaces group a code for reading aloud and back, so they
	/// are stripped before decoding rather than being rejected.
	/// </summary>
	public static bool IsSeparator(char candidate) =>
		candidate is ' ' or '-';

	/// <summary>
	/// Normalises a typed code into <paramref name="destination"/>: separators
	/// dropped, the misleading glyphs folded, letters upper-cased.
	/// </summary>
	/// <returns>
	/// False when the text contains anything that is not a symbol or a
	/// separator, or is too long for the destination.
	/// </returns>
	public static bool TryNormalise(ReadOnlySpan<char> text, Span<char> destination, out int written)
	{
		// On a false return, written holds only the count up to the failure and the destination
		// may be partly filled.
		written = 0;

		foreach (var current in text)
		{
			if (IsSeparator(current))
			{
				continue;
			}

			// Overflow is detected only when another symbol arrives, so text that ends in
			// separators after filling the destination still succeeds.
			if (!TryDecode(current, out var value) || written == destination.Length)
			{
				return false;
			}

			// The canonical symbol is written, so "xmpL-4Yz1" comes out as "XMP14YZ1".
			destination[written] = Alphabet[value];
			written++;
		}

		return true;
	}
}
