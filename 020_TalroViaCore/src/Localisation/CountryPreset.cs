using TalroVia.Core.Formatting;
using TalroVia.Core.Input;

namespace TalroVia.Core.Localisation;

/// <summary>
/// A country's localisation bundle: currency and number formatting, dates and
/// times, phone numbers, tax and national identity, fiscalisation and privacy
/// notice settings for one market.
///
/// Built as a record with <c>init</c> members (rather than constructor
/// parameters) so catalogue entries read as sparse object initialisers.
/// </summary>
public sealed record CountryPreset
{
    /// <summary>
    /// Required, like every member marked required, so an entry that leaves it out fails to compile
    /// rather than carrying a null at run time.
    /// </summary>
    public required string Code { get; init; }
    /// <summary>
    /// Display name of the country, set alongside Code in each entry.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>ISO 4217 code the money serialises in.</summary>
    public required string CurrencyCode { get; init; }

    /// <summary>ISO 4217 display name (sentence case): <c>"Swazi lilangeni"</c>.</summary>
    public required string CurrencyName { get; init; }

    /// <summary>Minor units of the currency — 0, 2 or 3.</summary>
    public required int MinorUnits { get; init; }

    /// <summary>Display symbol, e.g. <c>R</c>, <c>KSh</c>, <c>FCFA</c>.</summary>
    public required string CurrencySymbol { get; init; }

    /// <summary>True when the symbol precedes the amount (<c>KSh 1500</c>).</summary>
    public required bool SymbolBefore { get; init; }

    /// <summary>True when the symbol is separated from the number by a space.</summary>
    public required bool SymbolSpace { get; init; }

    /// <summary>
    /// Optional; null means no cash rounding step is set for this market, and with a nullable
    /// decimal the value keeps an exact rounding increment.
    /// </summary>
    public System.Decimal? CashRounding { get; init; }

    /// <summary>Radix separator — <c>.</c> in the UK, <c>,</c> in France.</summary>
    public required string DecimalSeparator { get; init; }

    /// <summary>Digit-group separator — <c>,</c> in the UK, a space in France.</summary>
    public required string GroupSeparator { get; init; }

    /// <summary>
    /// Chosen separately from GroupSeparator: the separator is the character, while this style
    /// decides where the groups fall.
    /// </summary>
    public required GroupingStyle Grouping { get; init; }

    /// <summary>House .NET date pattern for UI rendering.</summary>
    public required string DatePattern { get; init; }

    /// <summary>Whether ordinary times are shown twelve-hour (<c>7:21 am</c>).</summary>
    public required bool TwelveHourClock { get; init; }

    /// <summary>First day of the working week.</summary>
    public required System.DayOfWeek FirstDayOfWeek { get; init; }

    /// <summary>IANA time zone ids, primary zone first.</summary>
    public required System.Collections.Generic.IReadOnlyList<System.String> TimeZones { get; init; }

    /// <summary>The first zone of <see cref="TimeZones"/>.</summary>
    public System.String PrimaryTimeZone => TimeZones[0];

    /// <summary>Dialling code, e.g. <c>+27</c>.</summary>
    public required System.String DiallingCode { get; init; }

    /// <summary>How a mobile number is recognised.</summary>
    public required MobileNumberPattern Mobile { get; init; }

    /// <summary>International example, e.g. <c>+27 82 345 6789</c> — illustrative
    /// only.</summary>
    public required System.String MobileExample { get; init; }

    /// <summary>National (domestic) example, e.g. <c>082 345 6789</c>.</summary>
    public required System.String MobileExampleNational { get; init; }

    /// <summary>Mobile number format pattern.</summary>
    public required System.String MobilePattern { get; init; }

    /// <summary>Default business tax-registration pairing.</summary>
    public TaxRegistrationPreset TaxRegistration { get; init; }

    /// <summary>
    /// True where the market expects a tax invoice; the shown code does not tie this to
    /// TaxInvoiceSource or FiscalisationRequired.
    /// </summary>
    public bool TaxInvoice { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so an entry may omit it and readers never have
    /// to handle null.
    /// </summary>
    public System.String TaxInvoiceSource { get; init; } = System.String.Empty;

    /// <summary>Default national-ID pairing, or null when none is known
    /// (see <see cref="NationalIdOrGeneric"/>).</summary>
    public NationalIdPreset? NationalId { get; init; }

    /// <summary>
    /// The national-ID preset, falling back to <see cref="NationalIdPreset.Generic"/>
    /// where <see cref="NationalId"/> is null.
    /// </summary>
    public NationalIdPreset NationalIdOrGeneric =>
        NationalId ?? NationalIdPreset.Generic;

    /// <summary>Demonym, e.g. <c>French</c>.</summary>
    public System.String Demonym { get; init; }

    /// <summary>Major city and district names.</summary>
    public required System.Collections.Generic.IReadOnlyList<System.String> Cities { get; init; }

    /// <summary>First month (1–12) of the financial year.</summary>
    public required int FinancialYearStartMonth { get; init; }

    /// <summary>
    /// True only where the country's tax authority requires a certified
    /// point-of-sale fiscalisation integration.
    /// </summary>
    public required bool FiscalisationRequired { get; init; }

    /// <summary>Note on fiscalisation. Only meaningful where
    /// <see cref="FiscalisationRequired"/>.</summary>
    public required System.String FiscalisationNote { get; init; }

    /// <summary>The authority's documents that determine
    /// <see cref="FiscalisationRequired"/>.</summary>
    public required System.Collections.Generic.IReadOnlyList<System.String> FiscalisationSources { get; init; }

    /// <summary>Whether this country's localisation has been confirmed by a
    /// named authority.</summary>
    public required System.Boolean Verified { get; init; }

    /// <summary>Source and review date of the verification.</summary>
    public required System.String VerificationSource { get; init; }

    /// <summary>Declared money defaults for a currency without price bands.</summary>
    public CurrencyMoneyDefaults? MoneyDefaults { get; init; }

    /// <summary>Which privacy-notice regime governs this market.</summary>
    public PrivacyNoticeRegion PrivacyNotice { get; init; }

    /// <summary>Whether published regime text is available for the privacy notice.</summary>
    public bool PrivacyNoticePublished { get; init; } = true;

    /// <summary>Catalogue version this preset was added in.</summary>
    public required System.Int32 Version { get; init; }
}
