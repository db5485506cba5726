namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

/// <summary>
/// Decides which draft librarysource key refers to which stored key. Draft GTIN keys are
/// b:{gtin}#{n} with an ordinal that rises down the file, so two catalogues listing the
/// same GTIN in a different order assign different ordinals — a plain ordinal comparison
/// then stages a duplicate. GTINs can also be written in different lengths (12-digit
/// written 13-digit), so keys are matched here on their canonical GTIN form.
/// </summary>
[EditionFeature(Feature.ImportStaging)]
public static class LibraryKeyMatcher
{
    /// <summary>
    /// Maps draft keys to the stored key of the same product; keys of new products are
    /// left out of the result:
    /// 1. A key already stored exactly matches itself.
    /// 2. A draft key with no exact counterpart is matched on its canonical GTIN when that
    ///    GTIN appears exactly once among the unmatched draft keys AND exactly once among
    ///    the unmatched stored keys.
    /// 3. Anything still unmatched passes through to the caller's new-product path.
    /// Only the single-pair case matches, never an ambiguous one. Key shapes other than
    /// b:-keys simply never match on their GTIN.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Match(
        IEnumerable<string> draftKeys,
        IEnumerable<string> storedKeys)
    {
        ArgumentNullException.ThrowIfNull(draftKeys);
        ArgumentNullException.ThrowIfNull(storedKeys);

        var exact = new HashSet<string>(storedKeys, StringComparer.Ordinal);
        var matched = new Dictionary<string, string>(StringComparer.Ordinal);

        var unmatched = new List<string>();
        // Draft keys are de-duplicated first, because a repeated key would otherwise count twice
        // in its GTIN group and block the single-pair match below.
        foreach (var key in draftKeys.Distinct(StringComparer.Ordinal))
        {
            if (exact.Contains(key))
            {
                matched[key] = key;
            }
            else
            {
                unmatched.Add(key);
            }
        }

        var unmatchedDraftsByGtin = ByGtin(unmatched);
        // Stored keys already claimed by an exact match are left out, so one stored key never
        // receives both an exact and a GTIN match.
        var unmatchedStoredByGtin = ByGtin(exact.Where(key => !matched.ContainsKey(key)));

        foreach (var (gtinKey, draftKeysThatGtin) in unmatchedDraftsByGtin)
        {
            // Both sides must hold exactly one key for this canonical form; a group of two or more
            // on either side stays unmatched and goes to the new-product path.
            if (draftKeysThatGtin.Count == 1
                && unmatchedStoredByGtin.TryGetValue(gtinKey, out var storedKeysThatGtin)
                && storedKeysThatGtin.Count == 1)
            {
                // Each stored group belongs to one canonical form, so a stored key is assigned to
                // at most one draft key.
                matched[draftKeysThatGtin[0]] = storedKeysThatGtin[0];
            }
        }

        return matched;
    }

    /// <summary>
    /// The canonical form of a draft b:-key (b:{gtin}#{n}) as b:{canonical}#{n}, or null
    /// when the key is not a canonicalisable draft key.
    /// </summary>
    public static string? GtinKeyOf(string key)
    {
        // A null key returns null instead of throwing.
        if (key is null || !key.StartsWith("b:", StringComparison.Ordinal))
        {
            return null;
        }

        var body = key[2..];
        var ordinalAt = body.IndexOf('#', StringComparison.Ordinal);
        var gtin = ordinalAt < 0 ? body : body[..ordinalAt];
        // The ordinal keeps its '#', so "b:{gtin}#3" becomes "b:{canonical}#3"; a key without '#'
        // gets no suffix.
        var ordinal = ordinalAt < 0 ? string.Empty : body[ordinalAt..];

        var canonical = GtinForms.Canonical(gtin);
        // Keys whose GTIN has no canonical form return null and are skipped by ByGtin.
        return canonical is null ? null : "b:" + canonical + ordinal;
    }

    private static Dictionary<string, List<string>> ByGtin(IEnumerable<string> keys)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            var gtinKey = GtinKeyOf(key);
            if (gtinKey is null)
            {
                continue;
            }

            if (!result.TryGetValue(gtinKey, out var list))
            {
                list = [];
                result[gtinKey] = list;
            }

            list.Add(key);
        }

        return result;
    }
}
