using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The plain words a page does not contain but that still ought to find its setting — keyed to the setting itself, not
/// to a page (editing policy S, section 5.24.5).
/// </summary>
/// <remarks>
/// These words live in the language files, so a translation can add its own and is never short.
/// </remarks>
public static class SettingsSynonyms
{
    // Printing
    /// <summary>The synonyms found for the printing policy.</summary>
    public static readonly ResourceKey PrintPolicy = ResourceKey.For("setup.search.syn.pos.print_policy");

    /// <summary>The synonyms found for the printing threshold.</summary>
    public static readonly ResourceKey PrintThreshold = ResourceKey.For("setup.search.syn.pos.print_policy_threshold_e4");

    /// <summary>The synonyms found for receipt copies.</summary>
    public static readonly ResourceKey ReceiptCopies = ResourceKey.For("setup.search.syn.pos.receipt_copies");

    /// <summary>The synonyms found for free reprint copies.</summary>
    public static readonly ResourceKey ReprintFreeCopies = ResourceKey.For("setup.search.syn.pos.reprint_free_copies");

    /// <summary>The synonyms found for sharing the receipt printer.</summary>
    public static readonly ResourceKey PrinterShared = ResourceKey.For("setup.search.syn.printing.receipt_printer_shared");

    // Scanning
    /// <summary>The synonyms found for scan sounds.</summary>
    public static readonly ResourceKey ScanSound = ResourceKey.For("setup.search.syn.pos.scan_sound");

    /// <summary>The synonyms found for stripping a barcode's prefix.</summary>
    public static readonly ResourceKey ScanPrefixStrip = ResourceKey.For("setup.search.syn.pos.scan_prefix_strip");

    /// <summary>The synonyms found for stripping a barcode's suffix.</summary>
    public static readonly ResourceKey ScanSuffixStrip = ResourceKey.For("setup.search.syn.pos.scan_suffix_strip");

    /// <summary>The synonyms found for repeat scans increasing quantity.</summary>
    public static readonly ResourceKey RepeatScan = ResourceKey.For("setup.search.syn.pos.repeat_scan_increments");

    // Tender
    /// <summary>The synonyms found for pre-filling the tendered amount.</summary>
    public static readonly ResourceKey TenderPrefilled = ResourceKey.For("setup.search.syn.pos.tender_prefilled");

    /// <summary>The synonyms found for touch mode.</summary>
    public static readonly ResourceKey TouchMode = ResourceKey.For("setup.search.syn.pos.touch_mode");

    /// <summary>The synonyms found for rounding the total.</summary>
    public static readonly ResourceKey RoundOff = ResourceKey.For("setup.search.syn.pos.round_off_enabled");

    /// <summary>The synonyms found for the rounding step.</summary>
    public static readonly ResourceKey RoundOffStep = ResourceKey.For("setup.search.syn.pos.round_off_step");

    /// <summary>The synonyms found for the quick tender buttons.</summary>
    public static readonly ResourceKey QuickTender = ResourceKey.For("setup.search.syn.pos.quick_tender_steps");

    /// <summary>The synonyms found for naming a held bill.</summary>
    public static readonly ResourceKey HoldName = ResourceKey.For("setup.search.syn.pos.hold_name_required");

    // Stock and credit
    /// <summary>The synonyms found for selling below zero stock.</summary>
    public static readonly ResourceKey NegativeStock = ResourceKey.For("setup.search.syn.inventory.negative_stock_policy");

    /// <summary>The synonyms found for going over a customer's credit.</summary>
    public static readonly ResourceKey CreditBreach = ResourceKey.For("setup.search.syn.customer.credit_breach_policy");

    // Cash and returns
    /// <summary>The synonyms found for requiring an open register.</summary>
    public static readonly ResourceKey RegisterSession = ResourceKey.For("setup.search.syn.pos.register_session_required");

    /// <summary>The synonyms found for counting the drawer's notes.</summary>
    public static readonly ResourceKey DrawerCountNotes = ResourceKey.For("setup.search.syn.pos.drawer_count_notes");

    /// <summary>The synonyms found for return reasons.</summary>
    public static readonly ResourceKey ReturnReasons = ResourceKey.For("setup.search.syn.sales.return_reasons");

    /// <summary>The synonyms found for allowing a refund in cash.</summary>
    public static readonly ResourceKey AllowMoneyBack = ResourceKey.For("setup.search.syn.returns.allow_money_back");

    /// <summary>The synonyms found for allowing store credit.</summary>
    public static readonly ResourceKey AllowStoreCredit = ResourceKey.For("setup.search.syn.returns.allow_store_credit");

    /// <summary>The synonyms found for how long store credit lasts.</summary>
    public static readonly ResourceKey StoreCreditExpiry = ResourceKey.For("setup.search.syn.returns.default_expiry");

    // Clock
    /// <summary>The synonyms found for the date format.</summary>
    public static readonly ResourceKey DateFormat = ResourceKey.For("setup.search.syn.business.date_format");

    /// <summary>The synonyms found for the 12 hour clock.</summary>
    public static readonly ResourceKey TwelveHourClock = ResourceKey.For("setup.search.syn.business.twelve_hour_clock");

    /// <summary>The synonyms found for the time zone.</summary>
    public static readonly ResourceKey TimeZone = ResourceKey.For("setup.search.syn.business.timezone");

    /// <summary>The synonyms found for the day boundary.</summary>
    public static readonly ResourceKey DayBoundary = ResourceKey.For("setup.search.syn.business.day_boundary_minutes");

    /// <summary>The synonyms found for the first day of the week.</summary>
    public static readonly ResourceKey FirstDayOfWeek = ResourceKey.For("setup.search.syn.business.first_day_of_week");

    // Business identity
    /// <summary>The synonyms found for the tax registration number.</summary>
    public static readonly ResourceKey TaxRegistrationNumber = ResourceKey.For("setup.search.syn.business.tax_registration_number");

    /// <summary>The synonyms found for the drug licence number.</summary>
    public static readonly ResourceKey DrugLicenceNumber = ResourceKey.For("setup.search.syn.business.drug_licence_number");

    /// <summary>The synonyms found for the pharmacist name.</summary>
    public static readonly ResourceKey PharmacistName = ResourceKey.For("setup.search.syn.business.pharmacist_name");

    /// <summary>The synonyms found for the pharmacist registration number.</summary>
    public static readonly ResourceKey PharmacistRegistrationNumber = ResourceKey.For("setup.search.syn.business.pharmacist_registration_number");

    /// <summary>The synonyms found for the currency.</summary>
    public static readonly ResourceKey Currency = ResourceKey.For("setup.search.syn.business.currency");

    /// <summary>The synonyms found for the country.</summary>
    public static readonly ResourceKey Country = ResourceKey.For("setup.search.syn.business.country");

    /// <summary>The synonyms found for the digit grouping.</summary>
    public static readonly ResourceKey DigitGrouping = ResourceKey.For("setup.search.syn.business.digit_grouping");

    // Language and documents
    /// <summary>The synonyms found for the interface language.</summary>
    public static readonly ResourceKey InterfaceLanguage = ResourceKey.For("setup.search.syn.user.interface_language");

    /// <summary>The synonyms found for the document language.</summary>
    public static readonly ResourceKey DocumentLanguage = ResourceKey.For("setup.search.syn.documents.language");

    /// <summary>The synonyms found for printing the amount in words.</summary>
    public static readonly ResourceKey AmountInWords = ResourceKey.For("setup.search.syn.documents.amount_in_words");

    // What the receipt shows, and stock and the network
    /// <summary>The synonyms found for the savings note on a receipt.</summary>
    public static readonly ResourceKey MrpSavings = ResourceKey.For("setup.search.syn.receipt.design.mrp_savings");

    /// <summary>The synonyms found for the valuation method.</summary>
    public static readonly ResourceKey ValuationMethod = ResourceKey.For("setup.search.syn.inventory.valuation_method");

    /// <summary>The synonyms found for turning on the network.</summary>
    public static readonly ResourceKey Network = ResourceKey.For("setup.search.syn.network.enabled");

    // The More page, which lists every page — its rows find themselves through their own names.
    /// <summary>The synonyms found for the training tab.</summary>
    public static readonly ResourceKey TabTraining = ResourceKey.For("setup.search.syn.more.tab.training");

    /// <summary>
    /// Maps a setting's identifier to the resource key holding its extra search words. Each key is
    /// the identifier prefixed with "setup.search.syn.", so a new setting needs a matching field,
    /// an entry here and a matching string in the language files. The comparer is ordinal, so
    /// lookups are case-sensitive and an identifier must match its entry here character for
    /// character. Settings not listed here get no extra words and are found only by their own
    /// names. Listing an identifier twice throws when the type initialises, since the collection
    /// initialiser calls Add; this would fail the first use of any member of the class. The words
    /// are resolved by the caller through the localiser, so a language change picks up that
    /// translation's own words once the search index is rebuilt. The keys themselves never change
    /// with language; only the text behind them does.
    /// </summary>
    private static readonly Dictionary<string, ResourceKey> ById = new(StringComparer.Ordinal)
    {
        ["pos.print_policy"] = PrintPolicy,
        ["pos.print_policy_threshold_e4"] = PrintThreshold,
        ["pos.receipt_copies"] = ReceiptCopies,
        ["pos.reprint_free_copies"] = ReprintFreeCopies,
        ["printing.receipt_printer_shared"] = PrinterShared,
        ["pos.scan_sound"] = ScanSound,
        ["pos.scan_prefix_strip"] = ScanPrefixStrip,
        ["pos.scan_suffix_strip"] = ScanSuffixStrip,
        ["pos.repeat_scan_increments"] = RepeatScan,
        ["pos.tender_prefilled"] = TenderPrefilled,
        ["pos.touch_mode"] = TouchMode,
        ["pos.round_off_enabled"] = RoundOff,
        ["pos.round_off_step"] = RoundOffStep,
        ["pos.quick_tender_steps"] = QuickTender,
        ["pos.hold_name_required"] = HoldName,
        ["inventory.negative_stock_policy"] = NegativeStock,
        ["customer.credit_breach_policy"] = CreditBreach,
        ["pos.register_session_required"] = RegisterSession,
        ["pos.drawer_count_notes"] = DrawerCountNotes,
        ["sales.return_reasons"] = ReturnReasons,
        ["returns.allow_money_back"] = AllowMoneyBack,
        ["returns.allow_store_credit"] = AllowStoreCredit,
        ["returns.default_expiry"] = StoreCreditExpiry,
        ["business.date_format"] = DateFormat,
        ["business.twelve_hour_clock"] = TwelveHourClock,
        ["business.timezone"] = TimeZone,
        ["business.day_boundary_minutes"] = DayBoundary,
        ["business.first_day_of_week"] = FirstDayOfWeek,
        ["business.tax_registration_number"] = TaxRegistrationNumber,
        ["business.drug_licence_number"] = DrugLicenceNumber,
        ["business.pharmacist_name"] = PharmacistName,
        ["business.pharmacist_registration_number"] = PharmacistRegistrationNumber,
        ["business.currency"] = Currency,
        ["business.country"] = Country,
        ["business.digit_grouping"] = DigitGrouping,
        ["user.interface_language"] = InterfaceLanguage,
        ["documents.language"] = DocumentLanguage,
        ["documents.amount_in_words"] = AmountInWords,
        ["receipt.design.mrp_savings"] = MrpSavings,
        ["inventory.valuation_method"] = ValuationMethod,
        ["network.enabled"] = Network
    };

    /// <summary>Gets the key of the words kept for one setting, when there are any.</summary>
    /// <param name="settingId">The setting's identifier.</param>
    /// <returns>The key, or <c>null</c> when this setting keeps none.</returns>
    public static ResourceKey? For(string settingId)
    {
        // A null identifier is rejected here rather than passed on, because Dictionary.TryGetValue
        // would throw on a null key anyway, and the error is clearer at this call.
        ArgumentNullException.ThrowIfNull(settingId);
        // An unknown or empty identifier returns null, not an exception, so callers can ask about
        // every setting they index and skip the ones that keep no words.
        return ById.TryGetValue(settingId, out var key) ? key : null;
    }
}
