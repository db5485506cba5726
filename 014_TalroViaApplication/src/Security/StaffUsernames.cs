using System.Globalization;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Works out the username a person's name would give, adding digits until it is free.</summary>
/// <remarks>
/// <para>
/// The stem is the person's name with everything but letters and digits dropped, its words joined by dots,
/// lower-cased and cut to <see cref="StemLength"/> characters. This only has to propose a sensible
/// candidate; <paramref name="isTaken"/> decides whether it is free.
/// </para>
/// </remarks>
[EditionFeature(Feature.Permissions)]
public static class StaffUsernames
{
    /// <summary>The stem when the name has no letter or digit in it at all.</summary>
    public const string Fallback = "staff";

    /// <summary>The most characters the stem may take.</summary>
    public const int StemLength = 56;

    /// <summary>The first free username this person's name gives.</summary>
    /// <param name="fullName">The name as it will be stored.</param>
    /// <param name="isTaken">Whether a normalised username is already taken.</param>
    /// <remarks>
    /// The bare stem is tried first, then the stem followed by 2, 3 and so on; past 100 000 candidates
    /// the search gives up and throws.
    /// </remarks>
    public static Username Generate(string fullName, Func<string, bool> isTaken)
    {
        ArgumentNullException.ThrowIfNull(fullName);
        ArgumentNullException.ThrowIfNull(isTaken);

        string stem = StemOf(fullName);

        // Suffix 1 stands for the bare stem, so the first numbered candidate is the stem followed
        // by 2.
        for (int suffix = 1; suffix <= 100000; suffix++)
        {
            // A candidate Username rejects is skipped rather than returned, so an unusable stem
            // simply moves on to the next suffix.
            if (Username.TryCreate(suffix == 1 ? stem : stem + suffix.ToString(CultureInfo.InvariantCulture), out Username candidate) == UsernameVerdict.Accepted
                && !isTaken(candidate.Normalised))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException(FormattableString.Invariant($"No free username could be made from a name whose stem is '{stem}'."));
    }

    internal static string StemOf(string fullName)
    {
        // Kept a run at a time, where a run is what the person wrote with no space between it.
        var runs = new List<string>();
        // A null separator splits on any whitespace, and empty entries are dropped so repeated
        // spaces never produce a double dot.
        foreach (string whitespaceRun in fullName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var kept = new StringBuilder(whitespaceRun.Length);
            // Walking text elements keeps a combined character together, and its first char
            // decides whether the whole element is kept.
            TextElementEnumerator characters = StringInfo.GetTextElementEnumerator(whitespaceRun);
            while (characters.MoveNext())
            {
                string character = characters.GetTextElement();
                if (char.IsLetterOrDigit(character, 0))
                {
                    kept.Append(character);
                }
            }

            // A run holding no letter or digit, such as a lone hyphen, adds no empty segment and
            // so no stray dot.
            if (kept.Length > 0)
            {
                runs.Add(kept.ToString());
            }
        }

        string stem = string.Join('.', runs).ToLower(CultureInfo.InvariantCulture);
        if (stem.Length > StemLength)
        {
            // Cutting may stop right after a dot; trimming it avoids a stem ending in a dot, so
            // the result may be shorter than 56.
            stem = stem[..StemLength].TrimEnd('.');
        }

        // A name of only punctuation or whitespace falls back to "staff", giving staff, staff2,
        // staff3 and so on.
        return stem.Length > 0 ? stem : Fallback;
    }
}
