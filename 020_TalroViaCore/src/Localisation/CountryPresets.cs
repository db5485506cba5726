using System.Text;

namespace TalroVia.Core.Localisation;

/// <summary>A read-only, country-code-indexed view over the country preset
/// table. There is no ambient instance behind it — callers construct it from
/// the shipped or a test-supplied JSON pair.</summary>
#pragma warning disable CA1307, CA1310 // ISO 3166 alpha-2 codes and the
// Gregorian month entries are ASCII by construction. The SortKey below
// upper-cases under the invariant culture (CA1308): a setup list read aloud
// must not break on the reader's locale. Accent-stripping (CA1311) uses
// CharUnicodeInfo.GetUnicodeCategory, which is culture-free.
public sealed class CountryPresets
{
    /// <summary>The ISO 3166 alpha-2 code of the preset used when neither the
    /// region nor the time zone picks a listed one.</summary>
    public const string FallbackCode = "PK";

    private const string DataResource = "TalroVia.Core.Localisation.CountryPresets.data.json";
    private const string OverlayResource = "TalroVia.Core.Localisation.CountryPresets.overlay.json";

    /// <summary>
    /// The lazy value uses the default thread-safe mode, so the resources are read and parsed at
    /// most once even under concurrent first access. If parsing throws, the same exception is
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CountryPresets> ShippedTable = new(LoadShipped);

    private readonly Dictionary<string, CountryPreset> _byCode;
    private readonly Dictionary<string, CurrencyMoneyDefaults> _moneyByCurrency;

    /// <summary>Builds a table over <paramref name="all"/> presets.
    /// <paramref name="isCurrencySupported"/> (defaulting to
    /// <see cref="DefaultCurrencySupport"/>) decides which presets are listed;
    /// every supplied preset is kept regardless, so explicit lookups and the
    /// regional index stay complete.</summary>
    public CountryPresets(
        IEnumerable<CountryPreset> all,
        Func<CountryPreset, bool>? isCurrencySupported = null)
    {
        ArgumentNullException.ThrowIfNull(all);
        // Copying into a list materialises the sequence once, so a lazy or one-shot enumerable is
        // not enumerated again by the index and listing passes below.
        var list = new List<CountryPreset>();
        list.AddRange(all);
        All = list.AsReadOnly();
        IsCurrencySupported = isCurrencySupported ?? DefaultCurrencySupport;

        _moneyByCurrency =
            new Dictionary<string, CurrencyMoneyDefaults>(StringComparer.Ordinal);
        _byCode = new Dictionary<string, CountryPreset>(
            capacity: All.Count, StringComparer.Ordinal);
        foreach (var preset in All)
        {
            // A duplicate code is rejected instead of overwritten, so a lookup can never silently
            // return the later of two rows.
            if (!_byCode.TryAdd(preset.Code, preset))
            {
                throw new ArgumentException(
                    FormattableString.Invariant(
                        $"Two country presets share the code {preset.Code}."),
                    nameof(all));
            }
            if (preset.MoneyDefaults is { } monetary)
            {
                // TryAdd keeps the first preset's defaults for a currency shared by several
                // countries. Later presets with the same currency never replace them, so supply
                // order decides which convention MoneyDefaultsFor returns.
                _moneyByCurrency.TryAdd(preset.CurrencyCode, monetary);
            }
        }

        // The setup picker's list, once: country presets in ascending name
        // order '(Pakistan first unless it fails the filter)'.
        var listed = new List<CountryPreset>();
        // Pakistan goes first only if it passes IsListed, because the Where runs before the
        // OrderBy. Every other preset sorts by its accent-folded key with an ordinal comparer.
        // OrderBy is stable, so presets with equal keys keep the order they were supplied in.
        listed.AddRange(All
            .Where(IsListed)
            .OrderBy(preset => preset.Code == FallbackCode ? 0 : 1)
            .ThenBy(SortKey, StringComparer.Ordinal));
        Listed = listed.AsReadOnly();
    }

    /// <summary>The table shipped inside the core assembly, parsed once on
    /// first use — the data is a build input, not a mutable setting.</summary>
    public static CountryPresets Shipped => ShippedTable.Value;

    /// <summary>Every preset supplied, in the order supplied — including the
    /// ones the selectable list excludes. Read-only; a copy, not a view over
    /// the index.</summary>
    public IReadOnlyList<CountryPreset> All { get; }

    /// <summary>The presets the setup wizard offers: the filter
    /// (<see cref="DefaultCurrencySupport"/> or the supplied one) and
    /// <see cref="IsListed"/> must both hold, Pakistan first when it does
    /// ('it fails the filter' puts it wherever the name sort puts it), the
    /// rest in ascending name order (accent-folded, ordinal).</summary>
    public IReadOnlyList<CountryPreset> Listed { get; }

    /// <summary>The listing rule the table was built with — the caller's own,
    /// or <see cref="DefaultCurrencySupport"/>.</summary>
    public Func<CountryPreset, bool> IsCurrencySupported { get; }

    /// <summary>The default listing rule: the currency is an ISO code and its
    /// minor units are
    /// '<see cref="Monetary.Currency.IsTradeableMinorUnits"/>'.</summary>
    public static bool DefaultCurrencySupport(CountryPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        return Monetary.Currency.IsIsoCode(preset.CurrencyCode)
            && Monetary.Currency.IsTradeableMinorUnits(preset.MinorUnits);
    }

    /// <summary>Parses a base table and an overlay into a table listed by the
    /// supplied rule (or the default) — the test seam.</summary>
    public static CountryPresets FromJson(
        string dataJson,
        string overlayJson,
        Func<CountryPreset, bool>? isCurrencySupported = null)
    {
        ArgumentNullException.ThrowIfNull(dataJson);
        ArgumentNullException.ThrowIfNull(overlayJson);
        return new CountryPresets(
            CountryPresetTable.Read(dataJson, overlayJson), isCurrencySupported);
    }

    /// <summary>The preset for an ISO 3166 alpha-2 code ('PK', in any case;
    /// anything else — including null — is <see langword="null"/>).</summary>
    public CountryPreset? Find(string? code) =>
        code is { Length: 2 }
            && _byCode.TryGetValue(code.ToUpperInvariant(), out var preset)
            ? preset
            : null;

    /// <summary>The monetary convention recorded with the first preset using
    /// <paramref name="currencyCode"/> (ISO 4217, in any case, surrounding
    /// whitespace ignored; anything else — including null — is
    /// <see langword="null"/>). It is for pickers and display — the
    /// application's rounding policy is untouched by it.</summary>
    public CurrencyMoneyDefaults? MoneyDefaultsFor(string? currencyCode)
    {
        // Whitespace is trimmed and the text upper-cased before the length check. So " usd "
        // becomes "USD" (length 3) and is looked up. Null and any other length return null without
        // touching the dictionary.
        string? key = currencyCode?.Trim().ToUpperInvariant();
        return key is { Length: 3 }
            && _moneyByCurrency.TryGetValue(key, out var defaults)
            ? defaults
            : null;
    }

    /// <summary>True when the setup wizard offers the preset — every gate
    /// holds:
    /// '<see cref="CountryPreset.Verified"/>';
    /// '<see cref="CountryPreset.FiscalisationRequired"/>' false; the
    /// currency passes <see cref="IsCurrencySupported"/>;
    /// '<see cref="CountryPreset.MoneyDefaults"/>' present; and
    /// '<see cref="CountryPreset.PrivacyNoticePublished"/>'.</summary>
    public bool IsListed(CountryPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        return preset.Verified
            && !preset.FiscalisationRequired
            && IsCurrencySupported(preset)
            && preset.MoneyDefaults is not null
            && preset.PrivacyNoticePublished;
    }

    /// <summary>Picks the listed preset matching the OS's region code (ISO
    /// 3166-1 alpha-2). When a time zone is given that the region's preset
    /// does not carry (or the region gave nothing listed), the first listed
    /// preset whose primary zone, then whose zone list, matches it wins; the
    /// <see cref="FallbackCode">fallback</see> otherwise.</summary>
    public CountryPreset DefaultFor(string? osRegion, string? osTimeZone = null)
    {
        var byRegion = Find(osRegion);
        var suggested = byRegion is not null && IsListed(byRegion) ? byRegion : null;
        if (osTimeZone is { Length: > 0 } zone)
        {
            // This path is taken when the region gave no listed preset, or gave one whose zone
            // list lacks the OS zone. In the second case a zone match overrides the region. If
            // nothing matches the zone, the region's preset still stands.
            if (suggested is null
                || !suggested.TimeZones.Contains(zone, StringComparer.Ordinal))
            {
                // An exact primary-zone match beats a mere listing. Among presets of equal
                // standing, the earlier one in Listed wins. For example, a zone shared by two
                // countries goes to the one whose primary zone it is, even if the other sorts
                // first.
                var byZone = Listed
                    .FirstOrDefault(each => string.Equals(
                        each.PrimaryTimeZone, zone, StringComparison.Ordinal))
                    ?? Listed.FirstOrDefault(each => each.TimeZones.Contains(
                        zone, StringComparer.Ordinal));
                if (byZone is not null)
                {
                    return byZone;
                }
            }
        }
        // The fallback is looked up with Find, not taken from Listed, so it may be returned even
        // when it fails the listing gates. The exception is thrown only when the table has no row
        // with that code at all.
        return suggested
            ?? Find(FallbackCode)
            ?? throw new InvalidOperationException(
                "The country preset table has no Pakistan row.");
    }

    private static CountryPresets LoadShipped()
    {
        return FromJson(ReadResource(DataResource), ReadResource(OverlayResource));
    }

    private static string ReadResource(string name)
    {
        // A missing resource stops the build of the shipped table with the resource name, rather
        // than producing an empty table.
        using var stream = typeof(CountryPresets).Assembly
            .GetManifestResourceStream(name)
            ?? throw new System.IO.InvalidDataException(
                FormattableString.Invariant(
                    $"The build carries no embedded {name}."));
        using var reader = new System.IO.StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>An accent-folded upper-case reading key: NFD, stripping
    /// nonspacing marks, upper-cased under the invariant culture — so the
    /// order does not depend on the machine's locale.</summary>
    private static string SortKey(CountryPreset preset)
    {
        var folded = new StringBuilder(preset.Name.Length);
        // Decomposing first splits a letter like "Å" into "A" plus a combining ring. Dropping the
        // nonspacing mark then leaves "A", so accented names sort beside their plain spellings.
        string decomposed = preset.Name.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < decomposed.Length; i++)
        {
            char character = decomposed[i];
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                // Each remaining char is upper-cased on its own, so the key never depends on the
                // machine's culture.
                folded.Append(char.ToUpperInvariant(character));
            }
        }
        return folded.ToString();
    }
}
