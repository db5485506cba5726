/*
 * Builds the business profile's settings layout: the list of tabs and an ordered list of setting
 * specs, each placed on a tab by its tab key. Tabs and For both take the showsType flag, so the
 * type tab and the business-type entry appear or vanish together. The other flags add or drop
 * optional entries through spreads of a one-item array or an empty array, so a missing entry
 * leaves no gap or null in the list. Entries that come from SettingsCatalog go through the private
 * For helper. The rest are built inline with the ids declared here.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
///     The business profile's preference specs, split over the shop, type and formats tabs.
/// </summary>
public static class BusinessProfileSpecs
{
    /// <summary>
    /// Tab keys that Tabs returns and that the specs use as their TabKey. Tabs(false) yields shop
    /// then formats, and Tabs(true) puts the type tab between them.
    /// </summary>
    public const string TabShop = "shop";
    public const string TabType = "type";
    public const string TabFormats = "formats";

    /// <summary>
    /// Ids for the settings built inline rather than taken from a SettingsCatalog definition. The
    /// shop contact ids share the business.shop prefix.
    /// </summary>
    public const string Name = "business.shop.name";
    public const string LegalName = "business.shop.legal_name";
    /// <summary>
    /// Phone is the only shop contact entry given a hint key; the other contact entries pass null
    /// as the explanation.
    /// </summary>
    public const string Phone = "business.shop.phone";
    public const string Email = "business.shop.email";
    public const string Website = "business.shop.website";
    public const string Address = "business.shop.address";
    public const string City = "business.shop.city";
    public const string Province = "business.shop.province";
    /// <summary>
    /// The logo id sits outside the business.shop prefix even though its entry goes on the shop
    /// tab. It is listed only when showsLogo is set, and it carries the UpdatedLogo feature.
    /// </summary>
    public const string Logo = "business.logo";
    /// <summary>
    /// Listed on the type tab only when showsType is set, and it carries the
    /// PharmaciesAndDrugStores feature.
    /// </summary>
    public const string Type = "business.type";
    /// <summary>
    /// The money entry is stored under the currency id. Its entry is the second one on the formats
    /// tab, after the catalog's country entry.
    /// </summary>
    public const string Money = "business.currency";
    /// <summary>
    /// Both rounding ids use the pos prefix yet show on the formats tab as its last two entries.
    /// They share one synonyms key, so a search that matches one also matches the other.
    /// </summary>
    public const string RoundStep = "pos.round_off_step";
    public const string RoundDirection = "pos.round_off_direction";

    /// <summary>The profile's tabs; the type tab appears only when the business type is shown.</summary>
    public static IReadOnlyList<SettingsTabSpec> Tabs(bool showsType) =>
    [
        new(TabShop, SetupBusinessStringKeys.TabShop),
        .. showsType ? new[] { new SettingsTabSpec(TabType, SetupBusinessStringKeys.TabType), } : Array.Empty<SettingsTabSpec>(),
        new(TabFormats, SetupBusinessStringKeys.TabFormats),
    ];

    /// <summary>
    ///     Name, contact details and registration numbers on the shop tab; the business type
    ///     and hidden pages on the type tab; the presentation preferences on the formats tab.
    /// </summary>
    public static IReadOnlyList<SettingSpec> For(
        bool showsType,
        bool showsLogo,
        bool showsSalesTax,
        bool showsDocumentLanguage,
        bool showsDrugLicence = false,
        bool showsPages = false) =>
    [
        new(
            Name,
            SettingsStringKeys.ShopTradingName,
            null,
            TabKey: TabShop,
            Synonyms: null),
        new(
            LegalName,
            SettingsStringKeys.ShopLegalName,
            null,
            TabKey: TabShop),
        new(
            Phone,
            SettingsStringKeys.ShopPhone,
            SetupBusinessStringKeys.PhoneHint,
            TabKey: TabShop),
        new(
            Email,
            SettingsStringKeys.ShopEmail,
            null,
            TabKey: TabShop),
        new(
            Website,
            SettingsStringKeys.ShopWebsite,
            null,
            TabKey: TabShop),
        new(
            Address,
            SettingsStringKeys.ShopAddress,
            null,
            TabKey: TabShop),
        new(
            City,
            SettingsStringKeys.ShopCity,
            null,
            TabKey: TabShop),
        new(
            Province,
            SettingsStringKeys.ShopProvince,
            null,
            TabKey: TabShop),
        .. showsLogo
            ? new[]
            {
                new SettingSpec(
                    Logo,
                    SettingsStringKeys.ShopLogoHeading,
                    SetupBusinessStringKeys.LogoCardNote,
                    TabKey: TabShop,
                    Feature: Feature.UpdatedLogo),
            }
            : Array.Empty<SettingSpec>(),
        For(SettingsCatalog.BusinessTaxRegistrationNumber, TabShop),
        .. showsSalesTax
            ? new[] { For(SettingsCatalog.BusinessSalesTaxNumber, TabShop), }
            : Array.Empty<SettingSpec>(),
        new SettingSpec(
            "tax.registration_status",
            SetupBusinessStringKeys.TaxChargesLabel,
            SetupBusinessStringKeys.TaxChargesHint,
            TabKey: TabShop,
            Synonyms: SetupBusinessStringKeys.TaxChargesSynonyms,
            Permission: Permissions.SettingsTax),
        .. showsDrugLicence
            ? new[]
            {
                For(SettingsCatalog.BusinessDrugLicenceNumber, TabShop),
                For(SettingsCatalog.BusinessPharmacistName, TabShop),
                For(SettingsCatalog.BusinessPharmacistRegistrationNumber, TabShop),
            }
            : Array.Empty<SettingSpec>(),
        .. showsType
            ? new[]
            {
                new SettingSpec(
                    Type,
                    SettingsStringKeys.BusinessTypeLabel,
                    SettingsStringKeys.BusinessTypeHint,
                    TabType,
                    Feature: Feature.PharmaciesAndDrugStores),
            }
            : Array.Empty<SettingSpec>(),
        .. showsPages
            ? new[] { For(SettingsCatalog.NavigationHiddenPages, TabType), }
            : Array.Empty<SettingSpec>(),
        For(SettingsCatalog.BusinessCountry, TabFormats),
        new SettingSpec(
            Money,
            SetupBusinessStringKeys.MoneyLabel,
            SetupBusinessStringKeys.MoneyHint,
            TabKey: TabFormats),
        For(SettingsCatalog.CurrencyPresentation, TabFormats),
        For(SettingsCatalog.DigitGrouping, TabFormats),
        .. showsDocumentLanguage ? new[] { For(SettingsCatalog.DocumentLanguage, TabFormats), } : Array.Empty<SettingSpec>(),
        For(SettingsCatalog.CurrencySymbol, TabFormats, SetupBusinessStringKeys.SynCurrencySymbol),
        For(SettingsCatalog.CurrencySymbolBefore, TabFormats, SetupBusinessStringKeys.SynSymbolBefore),
        For(SettingsCatalog.CurrencySymbolSpace, TabFormats, SetupBusinessStringKeys.SynSymbolSpace),
        For(SettingsCatalog.DecimalSeparator, TabFormats, SetupBusinessStringKeys.SynDecimalSeparator),
        For(SettingsCatalog.GroupSeparator, TabFormats, SetupBusinessStringKeys.SynGroupSeparator),
        For(SettingsCatalog.DateFormat, TabFormats),
        For(SettingsCatalog.TwelveHourClock, TabFormats),
        For(SettingsCatalog.BusinessTimeZoneId, TabFormats),
        For(SettingsCatalog.BusinessDayBoundaryMinutes, TabFormats),
        For(SettingsCatalog.FirstDayOfWeek, TabFormats),
        For(SettingsCatalog.DisplayDecimals, TabFormats),
        For(SettingsCatalog.NegativeAmountForm, TabFormats),
        For(SettingsCatalog.DocumentAmountInWords, TabFormats),
        new SettingSpec(
            RoundStep,
            SetupBusinessStringKeys.RoundLabel,
            SetupBusinessStringKeys.RoundHint,
            TabFormats,
            Synonyms: SetupBusinessStringKeys.RoundSynonyms),
        new SettingSpec(
            RoundDirection,
            SetupBusinessStringKeys.DirectionLabel,
            SetupBusinessStringKeys.DirectionHint,
            TabFormats,
            Synonyms: SetupBusinessStringKeys.RoundSynonyms),
    ];

    /// <summary>
    /// Builds a spec from a catalog definition. The id is taken from the definition, and the label
    /// and explanation are looked up from SettingsStringKeys by that definition. Synonyms stay null
    /// unless a key is passed, as the currency-symbol and separator entries do.
    /// </summary>
    private static SettingSpec For(SettingDefinition definition, string tab, ResourceKey? synonyms = null) => new(
        definition.Id,
        SettingsStringKeys.Label(definition),
        SettingsStringKeys.Explanation(definition),
        TabKey: tab,
        Synonyms: synonyms);
}
