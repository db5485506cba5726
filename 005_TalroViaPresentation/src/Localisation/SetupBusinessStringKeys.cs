/*
 * Holds one static readonly ResourceKey for each piece of text in the business part of set-up,
 * each built by ResourceKey.For from a dotted string that begins setup.business. The class has no
 * methods and no state beyond these fields, and it never picks between keys. It only names them,
 * and whoever holds a key decides what to show. All fields are set together, in the order written,
 * the first time the class is touched. If ResourceKey.For throws on any one string, the whole
 * class fails to initialise, not just that field. The string passed in, not the field name, is
 * what ResourceKey.For receives, so renaming a field leaves its key unchanged, while editing a
 * string gives a different key.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The <see cref="ResourceKey"/> constants for the business part of the
/// set-up section: its tabs and cards, the business type and the dialog
/// that changes it, the formats, rounding, and the client's own words.
/// </summary>
public static class SetupBusinessStringKeys
{
    // ---------------------------------------------------------------
    // Tabs and section cards
    // ---------------------------------------------------------------

    public static readonly ResourceKey TabShop = ResourceKey.For("setup.business.tab.shop");
    /// <summary>
    /// The tabs share the setup.business.tab. prefix and the cards use setup.business.card., so a
    /// tab and a card with the same last word, such as tab.type and card.type, are still two
    /// different strings.
    /// </summary>
    public static readonly ResourceKey TabType = ResourceKey.For("setup.business.tab.type");
    public static readonly ResourceKey TabFormats = ResourceKey.For("setup.business.tab.formats");
    public static readonly ResourceKey CardAbout = ResourceKey.For("setup.business.card.about");
    public static readonly ResourceKey CardLogo = ResourceKey.For("setup.business.card.logo");
    public static readonly ResourceKey CardTax = ResourceKey.For("setup.business.card.tax");
    public static readonly ResourceKey CardLicence = ResourceKey.For("setup.business.card.licence");
    public static readonly ResourceKey CardType = ResourceKey.For("setup.business.card.type");
    public static readonly ResourceKey CardIncludes = ResourceKey.For("setup.business.card.includes");
    public static readonly ResourceKey CardNever = ResourceKey.For("setup.business.card.never");
    public static readonly ResourceKey CardPages = ResourceKey.For("setup.business.card.pages");
    /// <summary>
    /// PagesIntro and PagesStoreCreditOn sit among the card keys, but their strings start
    /// setup.business.pages., not setup.business.card. Where a field sits in the class has no
    /// effect on its string.
    /// </summary>
    public static readonly ResourceKey PagesIntro = ResourceKey.For("setup.business.pages.intro");
    public static readonly ResourceKey PagesStoreCreditOn = ResourceKey.For("setup.business.pages.store_credit_on");
    public static readonly ResourceKey CardCountry = ResourceKey.For("setup.business.card.country");
    public static readonly ResourceKey CardDates = ResourceKey.For("setup.business.card.dates");
    public static readonly ResourceKey CardMore = ResourceKey.For("setup.business.card.more");
    /// <summary>
    /// CountryFixed has no group segment: its string is setup.business.country_fixed, directly
    /// under the business prefix, unlike its neighbours.
    /// </summary>
    public static readonly ResourceKey CountryFixed = ResourceKey.For("setup.business.country_fixed");
    /// <summary>
    /// PhoneHint's string sits under setup.business.shop., a segment no other key in this class
    /// uses, even though the tab key is tab.shop.
    /// </summary>
    public static readonly ResourceKey PhoneHint = ResourceKey.For("setup.business.shop.phone_hint");

    // ---------------------------------------------------------------
    // Logo
    // ---------------------------------------------------------------

    public static readonly ResourceKey LogoCardNote = ResourceKey.For("setup.business.logo.note");
    public static readonly ResourceKey LogoAdd = ResourceKey.For("setup.business.logo.add");
    public static readonly ResourceKey LogoChange = ResourceKey.For("setup.business.logo.change");
    public static readonly ResourceKey LogoUse = ResourceKey.For("setup.business.logo.use");
    /// <summary>
    /// The logo has two note keys. LogoCardNote maps to logo.note, without the word card, and this
    /// one maps to logo.dialog_note, so the card/dialog split is clearer in the field names than in
    /// the strings.
    /// </summary>
    public static readonly ResourceKey LogoDialogNote = ResourceKey.For("setup.business.logo.dialog_note");
    /// <summary>
    /// LogoCaptionWide and LogoCaptionNarrow are a pair under setup.business.logo. The class holds
    /// both and chooses neither.
    /// </summary>
    public static readonly ResourceKey LogoCaptionWide = ResourceKey.For("setup.business.logo.caption_wide");
    public static readonly ResourceKey LogoCaptionNarrow = ResourceKey.For("setup.business.logo.caption_narrow");
    public static readonly ResourceKey LogoFileDetail = ResourceKey.For("setup.business.logo.file_detail");

    // ---------------------------------------------------------------
    // Tax and licence
    // ---------------------------------------------------------------

    public static readonly ResourceKey TaxNote = ResourceKey.For("setup.business.tax.note");
    /// <summary>
    /// The tax charges keys go one level deeper than TaxNote, under setup.business.tax.charges.
    /// Their label, hint and synonyms endings are the same three that RoundLabel, RoundHint and
    /// RoundSynonyms use under setup.business.round.
    /// </summary>
    public static readonly ResourceKey TaxChargesLabel = ResourceKey.For("setup.business.tax.charges.label");
    public static readonly ResourceKey TaxChargesHint = ResourceKey.For("setup.business.tax.charges.hint");
    public static readonly ResourceKey TaxChargesSynonyms = ResourceKey.For("setup.business.tax.charges.synonyms");
    public static readonly ResourceKey LicenceNote = ResourceKey.For("setup.business.licence.note");

    // ---------------------------------------------------------------
    // Business type, and the dialog that asks whether to switch it
    // ---------------------------------------------------------------

    public static readonly ResourceKey TypeCurrent = ResourceKey.For("setup.business.type.current");
    public static readonly ResourceKey TypeNotChosen = ResourceKey.For("setup.business.type.not_chosen");
    public static readonly ResourceKey TypeNotChosenNote = ResourceKey.For("setup.business.type.not_chosen_note");
    public static readonly ResourceKey TypeIntro = ResourceKey.For("setup.business.type.intro");
    public static readonly ResourceKey TypeNeverIntro = ResourceKey.For("setup.business.type.never_intro");
    /// <summary>
    /// TypeKeepsProducts, TypeKeepsSales and TypeKeepsOwn share the type.keeps_ stem with
    /// TypeKeepsAdded, which sits further down after the confirm keys but belongs to the same
    /// family of strings.
    /// </summary>
    public static readonly ResourceKey TypeKeepsProducts = ResourceKey.For("setup.business.type.keeps_products");
    public static readonly ResourceKey TypeKeepsSales = ResourceKey.For("setup.business.type.keeps_sales");
    public static readonly ResourceKey TypeKeepsOwn = ResourceKey.For("setup.business.type.keeps_own");
    public static readonly ResourceKey TypeChange = ResourceKey.For("setup.business.type.change");
    /// <summary>
    /// The chooser and confirm keys stay directly under setup.business.type. Here chooser_ and
    /// confirm_ are the start of the last segment rather than segments of their own, so the dotted
    /// path has no separate chooser or confirm level.
    /// </summary>
    public static readonly ResourceKey ChooserTitle = ResourceKey.For("setup.business.type.chooser_title");
    public static readonly ResourceKey ChooserPrompt = ResourceKey.For("setup.business.type.chooser_prompt");
    public static readonly ResourceKey ChooserContinue = ResourceKey.For("setup.business.type.chooser_continue");
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("setup.business.type.confirm_title");
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("setup.business.type.confirm_note");
    public static readonly ResourceKey ConfirmAcknowledge = ResourceKey.For("setup.business.type.confirm_acknowledge");
    public static readonly ResourceKey ConfirmWord = ResourceKey.For("setup.business.type.confirm_word");
    public static readonly ResourceKey ConfirmGo = ResourceKey.For("setup.business.type.confirm_go");
    public static readonly ResourceKey ConfirmKeep = ResourceKey.For("setup.business.type.confirm_keep");
    /// <summary>
    /// TypeRefused, ConfirmTitleFrom and TypeKeepsAdded come after the confirm keys in the class,
    /// yet their strings are type.refused, type.confirm_title_from and type.keeps_added.
    /// ConfirmTitleFrom and ConfirmTitle are two separate title keys, and both are kept.
    /// </summary>
    public static readonly ResourceKey TypeRefused = ResourceKey.For("setup.business.type.refused");
    public static readonly ResourceKey ConfirmTitleFrom = ResourceKey.For("setup.business.type.confirm_title_from");
    public static readonly ResourceKey TypeKeepsAdded = ResourceKey.For("setup.business.type.keeps_added");
    /// <summary>
    /// The diff keys go one level deeper, under setup.business.type.diff. The six DiffLead keys
    /// (menu, counter, form, new, labels, added) share the lead_ stem.
    /// </summary>
    public static readonly ResourceKey DiffLeadMenu = ResourceKey.For("setup.business.type.diff.lead_menu");
    public static readonly ResourceKey DiffLeadCounter = ResourceKey.For("setup.business.type.diff.lead_counter");
    public static readonly ResourceKey DiffLeadForm = ResourceKey.For("setup.business.type.diff.lead_form");
    public static readonly ResourceKey DiffLeadNew = ResourceKey.For("setup.business.type.diff.lead_new");
    public static readonly ResourceKey DiffLeadLabels = ResourceKey.For("setup.business.type.diff.lead_labels");
    public static readonly ResourceKey DiffLeadAdded = ResourceKey.For("setup.business.type.diff.lead_added");
    /// <summary>
    /// From here most diff keys come in pairs: pages_tucked/pages_back,
    /// medicine_shown/medicine_hidden, expiry_on/expiry_off, serials_on/serials_off,
    /// categories/categories_many and brands/brands_many. DiffRulesBack, DiffLabels and DiffUnits
    /// have no partner, and this class stores both sides of each pair without choosing.
    /// </summary>
    public static readonly ResourceKey DiffPagesTucked = ResourceKey.For("setup.business.type.diff.pages_tucked");
    public static readonly ResourceKey DiffPagesBack = ResourceKey.For("setup.business.type.diff.pages_back");
    public static readonly ResourceKey DiffRulesBack = ResourceKey.For("setup.business.type.diff.rules_back");
    public static readonly ResourceKey DiffMedicineShown = ResourceKey.For("setup.business.type.diff.medicine_shown");
    public static readonly ResourceKey DiffMedicineHidden = ResourceKey.For("setup.business.type.diff.medicine_hidden");
    public static readonly ResourceKey DiffExpiryOn = ResourceKey.For("setup.business.type.diff.expiry_on");
    public static readonly ResourceKey DiffExpiryOff = ResourceKey.For("setup.business.type.diff.expiry_off");
    public static readonly ResourceKey DiffSerialsOn = ResourceKey.For("setup.business.type.diff.serials_on");
    public static readonly ResourceKey DiffSerialsOff = ResourceKey.For("setup.business.type.diff.serials_off");
    public static readonly ResourceKey DiffLabels = ResourceKey.For("setup.business.type.diff.labels");
    public static readonly ResourceKey DiffCategories = ResourceKey.For("setup.business.type.diff.categories");
    public static readonly ResourceKey DiffCategoriesMany = ResourceKey.For("setup.business.type.diff.categories_many");
    public static readonly ResourceKey DiffBrands = ResourceKey.For("setup.business.type.diff.brands");
    public static readonly ResourceKey DiffBrandsMany = ResourceKey.For("setup.business.type.diff.brands_many");
    public static readonly ResourceKey DiffUnits = ResourceKey.For("setup.business.type.diff.units");

    // ---------------------------------------------------------------
    // Formats — money, clock, currency symbol and separators
    // ---------------------------------------------------------------

    public static readonly ResourceKey MoneyLabel = ResourceKey.For("setup.business.formats.money_label");
    /// <summary>
    /// MoneyLabel, MoneyHint and MoneyValue share the formats.money_ stem, a label, hint and value
    /// trio for the money format.
    /// </summary>
    public static readonly ResourceKey MoneyHint = ResourceKey.For("setup.business.formats.money_hint");
    public static readonly ResourceKey MoneyValue = ResourceKey.For("setup.business.formats.money_value");
    /// <summary>
    /// ClockTwelve and ClockTwentyFour are the two clock keys, ending clock_twelve and
    /// clock_twenty_four.
    /// </summary>
    public static readonly ResourceKey ClockTwelve = ResourceKey.For("setup.business.formats.clock_twelve");
    public static readonly ResourceKey ClockTwentyFour = ResourceKey.For("setup.business.formats.clock_twenty_four");
    /// <summary>
    /// The field name drops a word that its string keeps: FormatsNever maps to
    /// setup.business.formats.never_rewrites.
    /// </summary>
    public static readonly ResourceKey FormatsNever = ResourceKey.For("setup.business.formats.never_rewrites");
    public static readonly ResourceKey LooksLike = ResourceKey.For("setup.business.formats.looks_like");
    public static readonly ResourceKey Midnight = ResourceKey.For("setup.business.formats.midnight");
    /// <summary>
    /// CardSymbol sits among the format keys, but its string is setup.business.card.symbol, in the
    /// same card group as CardAbout and CardRounding.
    /// </summary>
    public static readonly ResourceKey CardSymbol = ResourceKey.For("setup.business.card.symbol");
    public static readonly ResourceKey SymbolRefused = ResourceKey.For("setup.business.formats.symbol_refused");
    /// <summary>
    /// SymbolOnlyWithSymbolForm's string is shorter than its name: formats.symbol_only_with_form.
    /// </summary>
    public static readonly ResourceKey SymbolOnlyWithSymbolForm = ResourceKey.For("setup.business.formats.symbol_only_with_form");
    public static readonly ResourceKey SeparatorsClash = ResourceKey.For("setup.business.formats.separators_clash");
    /// <summary>
    /// The nine separator keys sit one level deeper, under setup.business.formats.separator.
    /// SeparatorsClash is not one of them, since its string is formats.separators_clash.
    /// </summary>
    public static readonly ResourceKey SeparatorFullStop = ResourceKey.For("setup.business.formats.separator.full_stop");
    public static readonly ResourceKey SeparatorComma = ResourceKey.For("setup.business.formats.separator.comma");
    public static readonly ResourceKey SeparatorArabicDecimal = ResourceKey.For("setup.business.formats.separator.arabic_decimal");
    public static readonly ResourceKey SeparatorSpace = ResourceKey.For("setup.business.formats.separator.space");
    public static readonly ResourceKey SeparatorNoBreakSpace = ResourceKey.For("setup.business.formats.separator.no_break_space");
    public static readonly ResourceKey SeparatorNarrowNoBreakSpace = ResourceKey.For("setup.business.formats.separator.narrow_no_break_space");
    public static readonly ResourceKey SeparatorApostrophe = ResourceKey.For("setup.business.formats.separator.apostrophe");
    public static readonly ResourceKey SeparatorRightQuote = ResourceKey.For("setup.business.formats.separator.right_quote");
    public static readonly ResourceKey SeparatorArabicThousands = ResourceKey.For("setup.business.formats.separator.arabic_thousands");
    /// <summary>
    /// The synonym keys have their own setup.business.syn. group. SynSymbolBefore and
    /// SynSymbolSpace map to currency_symbol_before and currency_symbol_space, so the strings keep
    /// the currency_ word that the field names drop.
    /// </summary>
    public static readonly ResourceKey SynCurrencySymbol = ResourceKey.For("setup.business.syn.currency_symbol");
    public static readonly ResourceKey SynSymbolBefore = ResourceKey.For("setup.business.syn.currency_symbol_before");
    public static readonly ResourceKey SynSymbolSpace = ResourceKey.For("setup.business.syn.currency_symbol_space");
    public static readonly ResourceKey SynDecimalSeparator = ResourceKey.For("setup.business.syn.decimal_separator");
    public static readonly ResourceKey SynGroupSeparator = ResourceKey.For("setup.business.syn.group_separator");

    // ---------------------------------------------------------------
    // Rounding
    // ---------------------------------------------------------------

    public static readonly ResourceKey CardRounding = ResourceKey.For("setup.business.card.rounding");
    public static readonly ResourceKey RoundLabel = ResourceKey.For("setup.business.round.label");
    public static readonly ResourceKey RoundHint = ResourceKey.For("setup.business.round.hint");
    public static readonly ResourceKey RoundSynonyms = ResourceKey.For("setup.business.round.synonyms");
    /// <summary>
    /// RoundNone is the only key under round.option.; the direction choices sit under a separate
    /// direction.option. path.
    /// </summary>
    public static readonly ResourceKey RoundNone = ResourceKey.For("setup.business.round.option.none");
    /// <summary>
    /// DirectionLabel and DirectionHint have their own setup.business.direction. group, apart from
    /// round. Its three options are nearest, down and up.
    /// </summary>
    public static readonly ResourceKey DirectionLabel = ResourceKey.For("setup.business.direction.label");
    public static readonly ResourceKey DirectionHint = ResourceKey.For("setup.business.direction.hint");
    public static readonly ResourceKey DirectionNearest = ResourceKey.For("setup.business.direction.option.nearest");
    public static readonly ResourceKey DirectionDown = ResourceKey.For("setup.business.direction.option.down");
    public static readonly ResourceKey DirectionUp = ResourceKey.For("setup.business.direction.option.up");
    /// <summary>
    /// The round_apply keys form a separate group. RoundApplyOn, RoundApplyDown and RoundApplyUp
    /// map to round_on, direction_down and direction_up, so the words in the strings differ from
    /// the field names.
    /// </summary>
    public static readonly ResourceKey RoundApplyTitle = ResourceKey.For("setup.business.round_apply.title");
    public static readonly ResourceKey RoundApplyIntro = ResourceKey.For("setup.business.round_apply.intro");
    public static readonly ResourceKey RoundApplyKeeps = ResourceKey.For("setup.business.round_apply.keeps");
    public static readonly ResourceKey RoundApplyOn = ResourceKey.For("setup.business.round_apply.round_on");
    public static readonly ResourceKey RoundApplyDown = ResourceKey.For("setup.business.round_apply.direction_down");
    public static readonly ResourceKey RoundApplyUp = ResourceKey.For("setup.business.round_apply.direction_up");
    public static readonly ResourceKey RoundApplyConfirm = ResourceKey.For("setup.business.round_apply.confirm");
    public static readonly ResourceKey RoundApplyCancel = ResourceKey.For("setup.business.round_apply.cancel");

    // ---------------------------------------------------------------
    // The ask dialog
    // ---------------------------------------------------------------

    public static readonly ResourceKey AskTitle = ResourceKey.For("setup.business.ask.title");
    /// <summary>
    /// AskAcknowledge, AskGo and AskKeep end like ConfirmAcknowledge, ConfirmGo and ConfirmKeep but
    /// live under setup.business.ask., so the two sets are distinct keys.
    /// </summary>
    public static readonly ResourceKey AskAcknowledge = ResourceKey.For("setup.business.ask.acknowledge");
    public static readonly ResourceKey AskGo = ResourceKey.For("setup.business.ask.go");
    public static readonly ResourceKey AskKeep = ResourceKey.For("setup.business.ask.keep");

    // ---------------------------------------------------------------
    // The client's own words
    // ---------------------------------------------------------------

    public static readonly ResourceKey ClientTitle = ResourceKey.For("setup.business.client.title");
    /// <summary>
    /// ClientTitle and ClientText are the only two keys under setup.business.client.
    /// </summary>
    public static readonly ResourceKey ClientText = ResourceKey.For("setup.business.client.text");
}
