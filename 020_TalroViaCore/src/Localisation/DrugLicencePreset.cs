using System.Collections.Generic;

namespace TalroVia.Core.Localisation;

/// <summary>
/// The pharmacy's statutory trading licence, named the way the authority that issues it names it: a Drug
/// Control licence in Pakistan, a Drug Licence in India, a Poisons Licence in Australia, a Pharmacy
/// Licence elsewhere. Re-seeded when the business's country changes, the same way the money defaults are:
/// a local key, because a different term is a different field asking for a different document number.
/// </summary>
/// <remarks>
/// Modelled on <see cref="TaxRegistrationPreset"/>, deliberately: both are a statutory number stamped on
/// documents, both are labelled by the issuing authority rather than by a generic word, and both are
/// fields the owner enters rather than something to compute.
///
/// Not collapsed into the one "licence / registration number": a statutory document number does not fit
/// under a generic slot, and "licence" is a word neither a patient nor a regulator reads as that number.
/// </remarks>
public sealed record DrugLicencePreset(string CountryCode, string LicenceLabelKey, string HintKey, string RegistrationLabelKey)
{
    /// <summary>
    /// The fallback the documents read when a licence is not set and the country has no preset — the
    /// same plain label the document showed before licences were labelled by the authority.
    /// </summary>
    public static DrugLicencePreset Generic { get; } = Row(string.Empty, "generic");

    /// <summary>Every preset, the <see cref="Generic"/> fallback included.</summary>
    public static IReadOnlyList<DrugLicencePreset> All { get; } =
    [
        Row("PK", "pk"),
        Row("IN", "in"),
        Row("BD", "bd"),
        Row("NP", "np"),
        Row("ID", "id"),
        Row("MY", "my"),
        Row("SG", "sg"),
        Row("AU", "au"),
        Row("NZ", "nz"),
        Row("CA", "ca"),
        Row("US", "us"),
        Row("AE", "ae"),
        Row("SA", "sa"),
        Row("KW", "kw"),
        Row("BH", "bh"),
        Row("CM", "cm"),
        Generic
    ];

    /// <summary>
    /// The preset for a country; the generic one when the country names no preset.
    /// </summary>
    /// <remarks>
    /// The code is matched after trimming and regardless of case.
    /// </remarks>
    public static DrugLicencePreset For(string? countryCode)
    {
        // A null or blank code goes straight to the generic preset rather than being matched
        // against anything.
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return Generic;
        }

        // Trimmed here, and compared ignoring case below, so " pk" and "PK" find the same row.
        var wanted = countryCode.Trim();
        foreach (var preset in All)
        {
            // The generic row has an empty code and is skipped here, so it is never matched by
            // code and is reached only as the fallback. The first match in All wins.
            if (preset.CountryCode.Length > 0
                && string.Equals(preset.CountryCode, wanted, System.StringComparison.OrdinalIgnoreCase))
            {
                return preset;
            }
        }

        return Generic;
    }

    /// <summary>
    /// Each row's three keys share one token under the one prefix. A country added here needs a
    /// label, hint and registration text under that token, or the lookup finds nothing for it.
    /// </summary>
    private static DrugLicencePreset Row(string code, string token) => new(
        code,
        $"{KeyPrefix}label.{token}",
        $"{KeyPrefix}hint.{token}",
        $"{KeyPrefix}registration.{token}");

    /// <summary>
    /// Re-declared so the positional parameters keep plain init properties that the registration
    /// remarks below can document. The values are still the constructor's.
    /// </summary>
    public string CountryCode { get; init; } = CountryCode;

    public string LicenceLabelKey { get; init; } = LicenceLabelKey;

    public string HintKey { get; init; } = HintKey;

    /// <summary>
    /// The licensing authority's own registration number for the business, where the trading licence
    /// is issued under one.
    /// </summary>
    /// <remarks>
    /// Beside the licence, not in place of it: the two are different figures, and neither is satisfied by
    /// withholding the other.
    /// </remarks>
    public string RegistrationLabelKey { get; init; } = RegistrationLabelKey;

    /// <summary>The longest licence number the licence-number field takes.</summary>
    public const int LicenceNumberMaxLength = 60;

    /// <summary>
    /// A registered professional's name, the longest figure carried on a sale row; the same cap as the
    /// other free-text personal fields.
    /// </summary>
    public const int PharmacistNameMaxLength = 80;

    /// <summary>
    /// The regulator's own registration number for the business. Wide enough for a country whose
    /// registration figures run longer than a licence number does.
    /// </summary>
    public const int RegistrationNumberMaxLength = 40;

    /// <summary>
    /// Shared by every key built in Row. Changing it moves all the licence labels, hints and
    /// registration keys at once.
    /// </summary>
    private const string KeyPrefix = "setup.business.drug_licence.";
}
