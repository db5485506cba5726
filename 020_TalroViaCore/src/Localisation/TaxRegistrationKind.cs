namespace TalroVia.Core.Localisation;

/// <summary>
/// What a country's invoice registration number names. The country table writes the member's
/// name exactly (<c>"Vat"</c>); the onboarding answer carries it in lower case (<c>"vat"</c>).
/// </summary>
public enum TaxRegistrationKind
{
    /// <summary>A national tax number (Pakistan's NTN).</summary>
    Ntn,

    /// <summary>A value-added tax registration.</summary>
    Vat,

    /// <summary>A goods and services tax registration.</summary>
    Gst,

    /// <summary>A taxpayer identification number.</summary>
    Tin,

    /// <summary>A tax registration number.</summary>
    Trn,

    /// <summary>A business identity number that is not a number of tax.</summary>
    BusinessId,
}
