namespace TalroVia.Core.Search;

/// <summary>
/// Normalises typed phone numbers into comparable keys.
/// </summary>
/// <remarks>
/// The live search index is a domain adapter. This helper stays core.
/// Phone discovery is anchored at the start of a normalised key, never matched
/// as an arbitrary bounded substring, because suffix search over arbitrary
/// substrings would require an n-squared index.
/// </remarks>
public static class PakistaniPhone
{
	/// <summary>The +92 in every normalised number.</summary>
	public const string DiallingCode = "+92";

	/// <summary>The ten digits a national number carries.</summary>
	public const int NationalDigits = 10;

	/// <summary>
	/// Exactly ten national digits once a dialling prefix or trunk zero is
	/// dropped; anything else normalises to the empty string so a digit-only
	/// query can never silently widen.
	/// </summary>
	public static string Normalise(string typed)
	{
		// Null, empty and whitespace-only all give empty, so a caller never needs its own null
		// check.
		if (string.IsNullOrWhiteSpace(typed))
		{
			return string.Empty;
		}

		// Every non-digit is dropped, so "0300-123 4567" and "(0300) 1234567" collapse to the same
		// digits.
		var digits = new System.Text.StringBuilder(typed.Length);
		foreach (var character in typed)
		{
			if (char.IsAsciiDigit(character))
			{
				digits.Append(character);
			}
		}

		var national = digits.ToString();

		// Only the first matching prefix is removed; "00920300..." loses "0092" and keeps its
		// trunk zero, leaving eleven digits, which fails.
		if (national.StartsWith("0092", StringComparison.Ordinal))
		{
			national = national[4..];
		}
		else if (national.StartsWith("92", StringComparison.Ordinal) && national.Length > NationalDigits)
		{
			national = national[2..];
		}
		else if (national.StartsWith('0'))
		{
			national = national[1..];
		}

		// A partial number normalises to empty rather than to a shorter key that would match more
		// rows.
		if (national.Length != NationalDigits)
		{
			return string.Empty;
		}

		return string.Concat(DiallingCode, national);
	}
}
