namespace TalroVia.Core.Localisation;

/// <summary>
/// The reading that decides how one tax-labelled country's registration
/// fields present — their label and whether the document is a tax invoice —
/// distinct from the country's rate-and-invoice carrier <c>TaxPreset</c>,
/// which decides what the totals show. Pakistan keeps its NTN; every other
/// shipped country presents its own registration.
/// </summary>
public sealed record TaxDocumentPreset(
    string CountryCode,
    string? RegistrationLabel,
    bool IsTaxInvoice,
    bool UsesPakistanNumbers)
{
    private const string Pakistan = "PK";

    /// <summary>
    /// Presents the registration fields for a country. Pakistan's NTN is
    /// named whenever its shipped preset carries no label; any other country
    /// presents its shipped registration label — or, for one with no
    /// tax-number field at all, <c>null</c>. No country reads as Pakistan.
    /// </summary>
    public static TaxDocumentPreset For(string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            // A missing country keeps the Pakistan-number flag set but gives no label and no code.
            return new TaxDocumentPreset(string.Empty, null, false, true);
        }

        // The code is trimmed and upper-cased before lookup, so " pk" is treated the same as "PK".
        string code = countryCode.Trim().ToUpperInvariant();

        if (code == Pakistan)
        {
            // The preset's label wins; "NTN" when it carries none.
            string? ntn = CountryPresets.Shipped.Find(code)?.TaxRegistration?.Label;
            // Pakistan is never presented as a tax invoice, whatever its shipped preset says.
            return new TaxDocumentPreset(code, ntn ?? "NTN", false, true);
        }

        CountryPreset? country = CountryPresets.Shipped.Find(code);
        string? taxNumberLabel = country?.TaxRegistration?.Label;
        return new TaxDocumentPreset(
            code,
            string.IsNullOrWhiteSpace(taxNumberLabel) ? null : taxNumberLabel,
            country is { TaxInvoice: true } && !string.IsNullOrWhiteSpace(taxNumberLabel),
            false);
    }
}
