/*
 * Gathers every resource key the first-time setup wizard reads into one static class. Each key is
 * built once by ResourceKey.For from a dotted string of the form access.onboarding.<page>.<item>,
 * and every caller then shares that same static readonly value. The section markers follow the
 * wizard's pages in turn: business type with its preset summary, country and zone, business
 * details, administrator, and welcome. The fields do not depend on each other, so their order in
 * the file changes no value. Only the dotted string tells two keys apart: editing it changes what
 * gets looked up, while renaming a field only changes code.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys for first-time setup — the business-type and country choice, the business details, the
/// administrator and the welcome page.
/// </summary>
public static class AccessOnboardingStringKeys
{
    /// <summary>
    /// The button that moves on. One word, shared by every page of the wizard.
    /// </summary>
    public static readonly ResourceKey Continue = ResourceKey.For("access.onboarding.continue");

    // --- Business type ----------------------------------------------------------------------------

    public static readonly ResourceKey TypeHeading = ResourceKey.For("access.onboarding.type.heading");
    /// <summary>
    /// TypeLede shares the type. prefix with TypeHeading and with every other key on this page,
    /// which keeps the business-type strings together for anyone editing the resource entries.
    /// </summary>
    public static readonly ResourceKey TypeLede = ResourceKey.For("access.onboarding.type.lede");

    /// <summary>
    /// What the button says while no card is chosen — <i>Choose one first</i> — with <see cref="Continue"/>
    /// taking its place the moment one is.
    /// </summary>
    public static readonly ResourceKey TypeChooseFirst = ResourceKey.For("access.onboarding.type.choose_first");

    // Each card pairs the business type's name with one plain line.
    public static readonly ResourceKey TypeGrocery = ResourceKey.For("access.onboarding.type.grocery");
    /// <summary>
    /// Each line key is its card's key with .line added, so type.grocery goes with
    /// type.grocery.line. A new business type needs both keys, named this way, to keep the
    /// name-and-line pairing each card uses.
    /// </summary>
    public static readonly ResourceKey TypeGroceryLine = ResourceKey.For("access.onboarding.type.grocery.line");
    public static readonly ResourceKey TypeSupermarket = ResourceKey.For("access.onboarding.type.supermarket");
    public static readonly ResourceKey TypeSupermarketLine = ResourceKey.For("access.onboarding.type.supermarket.line");
    public static readonly ResourceKey TypeShoes = ResourceKey.For("access.onboarding.type.shoes");
    public static readonly ResourceKey TypeShoesLine = ResourceKey.For("access.onboarding.type.shoes.line");
    public static readonly ResourceKey TypeComputers = ResourceKey.For("access.onboarding.type.computers");
    public static readonly ResourceKey TypeComputersLine = ResourceKey.For("access.onboarding.type.computers.line");
    public static readonly ResourceKey TypeAppliances = ResourceKey.For("access.onboarding.type.appliances");
    public static readonly ResourceKey TypeAppliancesLine = ResourceKey.For("access.onboarding.type.appliances.line");
    public static readonly ResourceKey TypeStationery = ResourceKey.For("access.onboarding.type.stationery");
    public static readonly ResourceKey TypeStationeryLine = ResourceKey.For("access.onboarding.type.stationery.line");
    public static readonly ResourceKey TypeCosmetics = ResourceKey.For("access.onboarding.type.cosmetics");
    public static readonly ResourceKey TypeCosmeticsLine = ResourceKey.For("access.onboarding.type.cosmetics.line");

    /// <summary>
    /// TypeComingSoon splits the card keys into two runs: seven types above it, grocery to
    /// cosmetics, and eight below it, bakery to other. It is a single key with no .line partner,
    /// unlike every card key around it.
    /// </summary>
    public static readonly ResourceKey TypeComingSoon = ResourceKey.For("access.onboarding.type.coming_soon");

    public static readonly ResourceKey TypeBakery = ResourceKey.For("access.onboarding.type.bakery");
    public static readonly ResourceKey TypeBakeryLine = ResourceKey.For("access.onboarding.type.bakery.line");
    public static readonly ResourceKey TypePharmacy = ResourceKey.For("access.onboarding.type.pharmacy");
    public static readonly ResourceKey TypePharmacyLine = ResourceKey.For("access.onboarding.type.pharmacy.line");
    public static readonly ResourceKey TypeClothing = ResourceKey.For("access.onboarding.type.clothing");
    public static readonly ResourceKey TypeClothingLine = ResourceKey.For("access.onboarding.type.clothing.line");
    public static readonly ResourceKey TypeMobiles = ResourceKey.For("access.onboarding.type.mobiles");
    public static readonly ResourceKey TypeMobilesLine = ResourceKey.For("access.onboarding.type.mobiles.line");
    public static readonly ResourceKey TypeRestaurant = ResourceKey.For("access.onboarding.type.restaurant");
    public static readonly ResourceKey TypeRestaurantLine = ResourceKey.For("access.onboarding.type.restaurant.line");
    public static readonly ResourceKey TypeWholesale = ResourceKey.For("access.onboarding.type.wholesale");
    public static readonly ResourceKey TypeWholesaleLine = ResourceKey.For("access.onboarding.type.wholesale.line");
    public static readonly ResourceKey TypeServices = ResourceKey.For("access.onboarding.type.services");
    public static readonly ResourceKey TypeServicesLine = ResourceKey.For("access.onboarding.type.services.line");
    public static readonly ResourceKey TypeOther = ResourceKey.For("access.onboarding.type.other");
    public static readonly ResourceKey TypeOtherLine = ResourceKey.For("access.onboarding.type.other.line");

    /// <summary>
    /// The preset keys sit one level deeper, under type.preset., so they belong to the
    /// business-type page as a whole rather than to any single card. TypePresetPrompt goes with
    /// this heading.
    /// </summary>
    public static readonly ResourceKey TypePresetHeading = ResourceKey.For("access.onboarding.type.preset.heading");
    public static readonly ResourceKey TypePresetPrompt = ResourceKey.For("access.onboarding.type.preset.prompt");

    /// <summary>
    /// Three stock keys differ only in their last word: allowed, blocked and approval. Nothing in
    /// this class links them, so the code that reads them makes any choice among them, and a
    /// further stock rule would need its own key here.
    /// </summary>
    public static readonly ResourceKey TypePresetStockAllowed = ResourceKey.For("access.onboarding.type.preset.stock_allowed");
    public static readonly ResourceKey TypePresetStockBlocked = ResourceKey.For("access.onboarding.type.preset.stock_blocked");
    public static readonly ResourceKey TypePresetStockApproval = ResourceKey.For("access.onboarding.type.preset.stock_approval");
    /// <summary>
    /// hold_name, buy_from_customers, ask_quantity and discount_column each stand alone, one key
    /// per preset item, with no variants.
    /// </summary>
    public static readonly ResourceKey TypePresetHoldName = ResourceKey.For("access.onboarding.type.preset.hold_name");
    public static readonly ResourceKey TypePresetBuyFromCustomers = ResourceKey.For("access.onboarding.type.preset.buy_from_customers");
    public static readonly ResourceKey TypePresetAskQuantity = ResourceKey.For("access.onboarding.type.preset.ask_quantity");
    public static readonly ResourceKey TypePresetDiscountColumn = ResourceKey.For("access.onboarding.type.preset.discount_column");

    /// <summary>
    /// hidden_pages is a lone key set between the preset item keys and the return-window pair.
    /// </summary>
    public static readonly ResourceKey TypePresetHiddenPages = ResourceKey.For("access.onboarding.type.preset.hidden_pages");

    public static readonly ResourceKey TypePresetReturnWindow = ResourceKey.For("access.onboarding.type.preset.return_window");
    /// <summary>
    /// TypePresetReturnWindowOne is a second key beside TypePresetReturnWindow, ending in _one.
    /// Neither key refers to the other, so whatever reads them decides which one applies.
    /// </summary>
    public static readonly ResourceKey TypePresetReturnWindowOne = ResourceKey.For("access.onboarding.type.preset.return_window_one");

    public static readonly ResourceKey TypePresetVocabulary = ResourceKey.For("access.onboarding.type.preset.vocabulary");

    /// <summary>
    /// This string extends TypePresetVocabulary's with .many, the same suffix pattern the cards use
    /// for .line, so the pair stays together wherever keys are sorted by string.
    /// </summary>
    public static readonly ResourceKey TypePresetVocabularyMany = ResourceKey.For("access.onboarding.type.preset.vocabulary.many");

    // --- Country ----------------------------------------------------------------------------------

    public static readonly ResourceKey CountryHeading = ResourceKey.For("access.onboarding.country.heading");
    /// <summary>
    /// Every key on the country page uses the country. prefix, the preview and rounding keys below
    /// included.
    /// </summary>
    public static readonly ResourceKey CountryLede = ResourceKey.For("access.onboarding.country.lede");

    /// <summary>
    /// The box's prompt — it <i>searches</i>, so it says "Search for your country" rather than
    /// "Select…", which would claim it only chooses from a predefined list.
    /// </summary>
    public static readonly ResourceKey CountrySearchPlaceholder = ResourceKey.For("access.onboarding.country.search_placeholder");

    /// <summary>
    /// The box's accessible name.
    /// </summary>
    public static readonly ResourceKey CountrySearchName = ResourceKey.For("access.onboarding.country.search_name");

    /// <summary>
    /// The list's accessible name.
    /// </summary>
    public static readonly ResourceKey CountryListName = ResourceKey.For("access.onboarding.country.list_name");

    /// <summary>Shown in place of the list while the search matches nothing.</summary>
    public static readonly ResourceKey CountryNone = ResourceKey.For("access.onboarding.country.none");

    /// <summary>
    /// The preview keys group the parts of the country preview: this heading, the currency, three
    /// samples (price, large number and date), and rounding with its value.
    /// </summary>
    public static readonly ResourceKey CountryPreviewHeading = ResourceKey.For("access.onboarding.country.preview_heading");

    public static readonly ResourceKey CountryCurrency = ResourceKey.For("access.onboarding.country.currency");

    public static readonly ResourceKey CountryPriceSample = ResourceKey.For("access.onboarding.country.price_sample");
    public static readonly ResourceKey CountryLargeSample = ResourceKey.For("access.onboarding.country.large_sample");
    public static readonly ResourceKey CountryDateSample = ResourceKey.For("access.onboarding.country.date_sample");

    /// <summary>
    /// CountryRounding and CountryRoundingValue pair a label with its value; the value's string is
    /// the label's with _value added.
    /// </summary>
    public static readonly ResourceKey CountryRounding = ResourceKey.For("access.onboarding.country.rounding");
    public static readonly ResourceKey CountryRoundingValue = ResourceKey.For("access.onboarding.country.rounding_value");

    // --- Zone -------------------------------------------------------------------------------------

    public static readonly ResourceKey CountryZone = ResourceKey.For("access.onboarding.country.zone");
    /// <summary>
    /// The zone keys keep the country. prefix even though they have their own section marker, so
    /// moving them in the file leaves their strings unchanged. zone_single and zone_picker are two
    /// further zone keys beside CountryZone.
    /// </summary>
    public static readonly ResourceKey CountryZoneSingle = ResourceKey.For("access.onboarding.country.zone_single");
    public static readonly ResourceKey CountryZonePicker = ResourceKey.For("access.onboarding.country.zone_picker");

    /// <summary>
    /// RequiredLabel has no page segment in its string, just access.onboarding.required_label, so
    /// it is not tied to any one page of the wizard.
    /// </summary>
    public static readonly ResourceKey RequiredLabel = ResourceKey.For("access.onboarding.required_label");

    // --- Business details -------------------------------------------------------------------------

    public static readonly ResourceKey ProfileHeading = ResourceKey.For("access.onboarding.profile.heading");
    /// <summary>
    /// The business name comes with a separate hint key, business_name_hint; owner name, city and
    /// address have no hint key here.
    /// </summary>
    public static readonly ResourceKey ProfileBusinessName = ResourceKey.For("access.onboarding.profile.business_name");
    public static readonly ResourceKey ProfileBusinessNameHint = ResourceKey.For("access.onboarding.profile.business_name_hint");
    public static readonly ResourceKey ProfileOwnerName = ResourceKey.For("access.onboarding.profile.owner_name");
    public static readonly ResourceKey ProfileCity = ResourceKey.For("access.onboarding.profile.city");
    public static readonly ResourceKey ProfileAddress = ResourceKey.For("access.onboarding.profile.address");

    /// <summary>
    /// ComputerName and its placeholder also leave out the page segment, as
    /// access.onboarding.computer_name, even though they sit among the business-details keys. A
    /// search on the profile. prefix will not find them.
    /// </summary>
    public static readonly ResourceKey ComputerName = ResourceKey.For("access.onboarding.computer_name");
    public static readonly ResourceKey ComputerNamePlaceholder = ResourceKey.For("access.onboarding.computer_name_placeholder");

    /// <summary>
    /// The till's default name — what <see cref="ComputerName"/> falls back to.
    /// </summary>
    public static readonly ResourceKey ComputerNameDefault = ResourceKey.For("access.onboarding.computer_name_default");

    public static readonly ResourceKey ProfileMobile = ResourceKey.For("access.onboarding.profile.mobile");

    /// <summary>
    /// The mobile number has two hint keys, _two and _range, and three refusal keys: plain, _an and
    /// _country. Each is a separate entry, so which one appears is decided wherever they are used.
    /// </summary>
    public static readonly ResourceKey ProfileMobileHintTwo = ResourceKey.For("access.onboarding.profile.mobile_hint_two");
    public static readonly ResourceKey ProfileMobileHintRange = ResourceKey.For("access.onboarding.profile.mobile_hint_range");
    public static readonly ResourceKey ProfileMobileRefused = ResourceKey.For("access.onboarding.profile.mobile_refused");

    public static readonly ResourceKey ProfileMobileRefusedAn = ResourceKey.For("access.onboarding.profile.mobile_refused_an");

    public static readonly ResourceKey ProfileMobileRefusedCountry = ResourceKey.For("access.onboarding.profile.mobile_refused_country");

    // --- Remaining fields on Who are you --------------------------------------------------------------

    public static readonly ResourceKey ProfileTaxPlaceholder = ResourceKey.For("access.onboarding.profile.tax_placeholder");

    /// <summary>
    /// ProfileTaxRefused pairs with ProfileTaxPlaceholder above it. Both keep the profile. prefix,
    /// like the other keys for the Who are you page.
    /// </summary>
    public static readonly ResourceKey ProfileTaxRefused = ResourceKey.For("access.onboarding.profile.tax_refused");

    /// <summary>
    /// The city box's accessible name.
    /// </summary>
    public static readonly ResourceKey ProfileCityName = ResourceKey.For("access.onboarding.profile.city_name");

    // --- Administrator --------------------------------------------------------------------------------

    public static readonly ResourceKey AdminHeading = ResourceKey.For("access.onboarding.admin.heading");
    /// <summary>
    /// The heading and the lede each have a _kept twin, which gives the administrator page two sets
    /// of opening text. The keys themselves say nothing about when each set is used.
    /// </summary>
    public static readonly ResourceKey AdminHeadingKept = ResourceKey.For("access.onboarding.admin.heading_kept");
    public static readonly ResourceKey AdminLede = ResourceKey.For("access.onboarding.admin.lede");
    public static readonly ResourceKey AdminLedeKept = ResourceKey.For("access.onboarding.admin.lede_kept");

    /// <summary>
    /// The Google account key and the option to use another account sit together, ahead of the name
    /// field key.
    /// </summary>
    public static readonly ResourceKey AdminGoogleAccount = ResourceKey.For("access.onboarding.admin.google_account");
    public static readonly ResourceKey AdminUseOtherGoogle = ResourceKey.For("access.onboarding.admin.use_other_google");
    public static readonly ResourceKey AdminName = ResourceKey.For("access.onboarding.admin.name");

    public static readonly ResourceKey AdminChangePrevious = ResourceKey.For("access.onboarding.admin.change_previous");
    public static readonly ResourceKey AdminUsername = ResourceKey.For("access.onboarding.admin.username");

    public static readonly ResourceKey AdminUsernameReturningHint = ResourceKey.For("access.onboarding.admin.username_returning_hint");

    /// <summary>
    /// In the new and confirm keys, the string puts the qualifier last (password_new, pin_new)
    /// while the field name puts it first (AdminNewPassword). Search the resource entries by
    /// string, not by field name.
    /// </summary>
    public static readonly ResourceKey AdminCredentialsKept = ResourceKey.For("access.onboarding.admin.credentials_kept");
    public static readonly ResourceKey AdminPassword = ResourceKey.For("access.onboarding.admin.password");
    public static readonly ResourceKey AdminNewPassword = ResourceKey.For("access.onboarding.admin.password_new");
    public static readonly ResourceKey AdminPasswordConfirm = ResourceKey.For("access.onboarding.admin.password_confirm");
    public static readonly ResourceKey AdminPin = ResourceKey.For("access.onboarding.admin.pin");
    public static readonly ResourceKey AdminNewPin = ResourceKey.For("access.onboarding.admin.pin_new");
    public static readonly ResourceKey AdminPinConfirm = ResourceKey.For("access.onboarding.admin.pin_confirm");

    /// <summary>
    /// Why the PIN box is on this form at all.
    /// </summary>
    public static readonly ResourceKey AdminPinHint = ResourceKey.For("access.onboarding.admin.pin_hint");

    /// <summary>
    /// AdminPinDefault and AdminPinDefaultConsequence are separate keys, so the default PIN text
    /// and the line about keeping it unchanged can be edited independently.
    /// </summary>
    public static readonly ResourceKey AdminPinDefault = ResourceKey.For("access.onboarding.admin.pin_default");

    /// <summary>
    /// The PIN left to its default — and say what taking it unchanged <i>does</i>.
    /// </summary>
    public static readonly ResourceKey AdminPinDefaultConsequence = ResourceKey.For("access.onboarding.admin.pin_default_consequence");

    /// <summary>
    /// The last field carries the form's only commit, so its button is named for doing rather than
    /// moving.
    /// </summary>
    public static readonly ResourceKey AdminFinish = ResourceKey.For("access.onboarding.admin.finish");

    /// <summary>
    /// Two refusal keys: username_refused for the username alone, and refused for the form as a
    /// whole.
    /// </summary>
    public static readonly ResourceKey AdminUsernameRefused = ResourceKey.For("access.onboarding.admin.username_refused");
    public static readonly ResourceKey AdminRefused = ResourceKey.For("access.onboarding.admin.refused");

    // --- Welcome ------------------------------------------------------------------------------------

    public static readonly ResourceKey WelcomeHeading = ResourceKey.For("access.onboarding.welcome.heading");
    /// <summary>
    /// The status_ keys form a set of alternatives: active, trial, trial_today, trial_ended,
    /// other_computer, trial_starts, registered and blocked. WelcomeSupportMessage sits among them.
    /// A new status needs its own key here.
    /// </summary>
    public static readonly ResourceKey WelcomeSignedIn = ResourceKey.For("access.onboarding.welcome.signed_in");
    public static readonly ResourceKey WelcomeStatusActive = ResourceKey.For("access.onboarding.welcome.status_active");
    public static readonly ResourceKey WelcomeStatusTrial = ResourceKey.For("access.onboarding.welcome.status_trial");
    public static readonly ResourceKey WelcomeStatusTrialToday = ResourceKey.For("access.onboarding.welcome.status_trial_today");
    public static readonly ResourceKey WelcomeStatusTrialEnded = ResourceKey.For("access.onboarding.welcome.status_trial_ended");
    public static readonly ResourceKey WelcomeStatusOtherComputer = ResourceKey.For("access.onboarding.welcome.status_other_computer");
    public static readonly ResourceKey WelcomeStatusTrialStarts = ResourceKey.For("access.onboarding.welcome.status_trial_starts");
    public static readonly ResourceKey WelcomeStatusRegistered = ResourceKey.For("access.onboarding.welcome.status_registered");
    public static readonly ResourceKey WelcomeSupportMessage = ResourceKey.For("access.onboarding.welcome.support_message");
    public static readonly ResourceKey WelcomeStatusBlocked = ResourceKey.For("access.onboarding.welcome.status_blocked");

    /// <summary>
    /// The set-up keys pair a heading with two versions of its line, set_up_line and
    /// set_up_line_lite.
    /// </summary>
    public static readonly ResourceKey WelcomeSetUpThisComputer = ResourceKey.For("access.onboarding.welcome.set_up_this_computer");
    public static readonly ResourceKey WelcomeSetUpLine = ResourceKey.For("access.onboarding.welcome.set_up_line");
    public static readonly ResourceKey WelcomeSetUpLineLite = ResourceKey.For("access.onboarding.welcome.set_up_line_lite");

    /// <summary>
    /// WelcomeChoicesName ends in _name, like the accessible-name keys earlier in this class
    /// (search_name, list_name, city_name).
    /// </summary>
    public static readonly ResourceKey WelcomeChoicesName = ResourceKey.For("access.onboarding.welcome.choices_name");
}
