namespace TalroVia.Application.Onboarding.Access;

/// <summary>Suggests a login name from the person's own — a default the form starts on, never a rule the ledger enforces, so nothing here needs to be right in general.</summary>
/// <remarks>
/// The first word that is not a leading honorific wins, since the last word is often not the name a person goes by.
/// </remarks>
public static class UsernameSuggestion
{
	/// <summary>Words that introduce a name rather than being it. Ordinal, because the words compared against it are already lower-cased.</summary>
	public static IReadOnlySet<string> LeadingHonorifics { get; } = new HashSet<string>(StringComparer.Ordinal)
	{
		"muhammad", "mohammad", "muhammed", "mohammed", "mohamed", "mohd", "md", "syed", "sayyid", "sayed", "saiyid", "sheikh", "shaikh", "shaykh",
		"محمد", "سید", "شیخ",
	};

	/// <summary>The suggested username, or <see cref="string.Empty"/> when no word in the name survives normalisation.</summary>
	public static string From(string ownerName)
	{
		ArgumentNullException.ThrowIfNull(ownerName);

		// Words are cut at any whitespace, non-breaking spaces included.
		string[] words = ownerName.Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(Squeezed).Where(word => word.Length > 0).ToArray();

		// For "Md. Rahim Uddin" the words are md, rahim and uddin, and "md" is skipped, giving
		// "rahim". If every word is an honorific, the first word is used. If no words remain, the
		// result is empty.
		return words.SkipWhile(LeadingHonorifics.Contains).FirstOrDefault() ?? words.FirstOrDefault() ?? string.Empty;
	}

	/// <summary>The word's letters and digits only, lower-cased.</summary>
	private static string Squeezed(string word)
	{
		// Dots and hyphens are removed, so "Md." matches the honorific "md".
		return new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
	}
}
