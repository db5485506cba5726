/*
 * Holds the localisation keys for the receipt design page under Setup. Each key is a static
 * readonly ResourceKey field made by ResourceKey.For from a dotted string that starts with
 * setup.receipt. and then a lowercase, underscored form close to the field name. Screens read a
 * field directly to look up one piece of text. The All property pairs field names, taken with
 * nameof, with those same key objects so the keys can also be walked as a list. The fields are set
 * once during type initialization and never reassigned, so All depends only on being initialized
 * after them.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>Setup → Design — the slip and its parts.</summary>
[EditionFeature(Feature.ReceiptDesign)]
public static class SetupReceiptStringKeys
{
    /// <summary>
    /// Only keys live here, not the displayed words. Changing a string literal points the field at
    /// a different resource entry rather than rewording it, so any text already stored under the
    /// old string stops being reached.
    /// </summary>
    public static readonly ResourceKey DesignHeading = ResourceKey.For("setup.receipt.design_heading");
    public static readonly ResourceKey PrintsNextSale = ResourceKey.For("setup.receipt.prints_next_sale");
    public static readonly ResourceKey SampleTag = ResourceKey.For("setup.receipt.sample_tag");

    // the text font
    public static readonly ResourceKey TextFontLabel = ResourceKey.For("setup.receipt.text_font_label");
    /// <summary>
    /// The text font has three separate notes beside its label. Because each is its own key, a
    /// screen can show any one of them alone, and their wording can change independently.
    /// </summary>
    public static readonly ResourceKey TextFontPrinterNote = ResourceKey.For("setup.receipt.text_font_printer_note");
    public static readonly ResourceKey TextFontPictureNote = ResourceKey.For("setup.receipt.text_font_picture_note");
    public static readonly ResourceKey TextFontNotBoxed = ResourceKey.For("setup.receipt.text_font_not_boxed");

    // the name line's font and how the name prints
    public static readonly ResourceKey NameFontLabel = ResourceKey.For("setup.receipt.name_font_label");
    /// <summary>
    /// NameFontLabel and NamePrintLabel are distinct keys, so the name line's font picker and its
    /// print choice carry separate labels even though they sit in one group.
    /// </summary>
    public static readonly ResourceKey NamePrintLabel = ResourceKey.For("setup.receipt.name_print_label");
    public static readonly ResourceKey NameEnglishOn = ResourceKey.For("setup.receipt.name_english_on");

    // the font choices, printer first
    public static readonly ResourceKey FontPrinter = ResourceKey.For("setup.receipt.font_printer");
    /// <summary>
    /// The font keys come after FontPrinter in declaration order, and All repeats that order. A
    /// list built by walking All therefore sees them in the same sequence.
    /// </summary>
    public static readonly ResourceKey FontJetBrainsMono = ResourceKey.For("setup.receipt.font_jetbrains_mono");
    public static readonly ResourceKey FontChivoMono = ResourceKey.For("setup.receipt.font_chivo_mono");
    public static readonly ResourceKey FontMartianMono = ResourceKey.For("setup.receipt.font_martian_mono");
    public static readonly ResourceKey FontGeistMono = ResourceKey.For("setup.receipt.font_geist_mono");
    public static readonly ResourceKey FontFragmentMono = ResourceKey.For("setup.receipt.font_fragment_mono");
    public static readonly ResourceKey FontPoppins = ResourceKey.For("setup.receipt.font_poppins");
    public static readonly ResourceKey FontMerriweather = ResourceKey.For("setup.receipt.font_merriweather");
    public static readonly ResourceKey FontLora = ResourceKey.For("setup.receipt.font_lora");
    public static readonly ResourceKey FontSourceSerif = ResourceKey.For("setup.receipt.font_source_serif");
    public static readonly ResourceKey FontMontserrat = ResourceKey.For("setup.receipt.font_montserrat");

    // the summary's readings of the name line
    public static readonly ResourceKey SumNameNone = ResourceKey.For("setup.receipt.sum_name_none");
    /// <summary>
    /// These two summary readings of the name line are declared apart from the main block of
    /// summary keys further down. They share its sum_ prefix but not its position.
    /// </summary>
    public static readonly ResourceKey SumUrduOnly = ResourceKey.For("setup.receipt.sum_urdu_only");

    // the layout styles, each with its one-line description
    public static readonly ResourceKey StyleHeading = ResourceKey.For("setup.receipt.style_heading");
    /// <summary>
    /// CompareLink sits among the style keys, while the panel it leads to has its own keys near the
    /// end (CompareHeading, CompareNote, CompareBack). Each StyleX key is followed by a StyleXLine
    /// key for the same five styles: Minimal, Compact, Standard, Boxed and TaxColumn.
    /// </summary>
    public static readonly ResourceKey CompareLink = ResourceKey.For("setup.receipt.compare_link");
    public static readonly ResourceKey StyleMinimal = ResourceKey.For("setup.receipt.style_minimal");
    public static readonly ResourceKey StyleMinimalLine = ResourceKey.For("setup.receipt.style_minimal_line");
    public static readonly ResourceKey StyleCompact = ResourceKey.For("setup.receipt.style_compact");
    public static readonly ResourceKey StyleCompactLine = ResourceKey.For("setup.receipt.style_compact_line");
    public static readonly ResourceKey StyleStandard = ResourceKey.For("setup.receipt.style_standard");
    public static readonly ResourceKey StyleStandardLine = ResourceKey.For("setup.receipt.style_standard_line");
    public static readonly ResourceKey StyleBoxed = ResourceKey.For("setup.receipt.style_boxed");
    public static readonly ResourceKey StyleBoxedLine = ResourceKey.For("setup.receipt.style_boxed_line");
    public static readonly ResourceKey StyleTaxColumn = ResourceKey.For("setup.receipt.style_tax_column");
    public static readonly ResourceKey StyleTaxColumnLine = ResourceKey.For("setup.receipt.style_tax_column_line");

    /// <summary>
    /// The Content keys name five kinds of shop: grocery, clothing, pharmacy, mobile and general.
    /// Yours and BusinessNote sit alongside them under BusinessHeading.
    /// </summary>
    public static readonly ResourceKey BusinessHeading = ResourceKey.For("setup.receipt.business_heading");
    public static readonly ResourceKey Yours = ResourceKey.For("setup.receipt.yours");
    public static readonly ResourceKey ContentGrocery = ResourceKey.For("setup.receipt.content_grocery");
    public static readonly ResourceKey ContentClothing = ResourceKey.For("setup.receipt.content_clothing");
    public static readonly ResourceKey ContentPharmacy = ResourceKey.For("setup.receipt.content_pharmacy");
    public static readonly ResourceKey ContentMobile = ResourceKey.For("setup.receipt.content_mobile");
    public static readonly ResourceKey ContentGeneral = ResourceKey.For("setup.receipt.content_general");
    public static readonly ResourceKey BusinessNote = ResourceKey.For("setup.receipt.business_note");
    public static readonly ResourceKey SwitchReceipt = ResourceKey.For("setup.receipt.switch_receipt");
    public static readonly ResourceKey SwitchKitchen = ResourceKey.For("setup.receipt.switch_kitchen");
    public static readonly ResourceKey SwitchName = ResourceKey.For("setup.receipt.switch_name");

    /// <summary>
    /// Preview and width keys. Width is the label, and Width80 and Width58 are the two choices. The
    /// digits appear in both the field names and the key strings as they stand.
    /// </summary>
    public static readonly ResourceKey PreviewHeading = ResourceKey.For("setup.receipt.preview_heading");
    public static readonly ResourceKey PreviewName = ResourceKey.For("setup.receipt.preview_name");
    public static readonly ResourceKey Width = ResourceKey.For("setup.receipt.width");
    /// <summary>
    /// The two width choices are separate keys, so adding a third width means a new field here and
    /// a new entry in All.
    /// </summary>
    public static readonly ResourceKey Width80 = ResourceKey.For("setup.receipt.width_80");
    public static readonly ResourceKey Width58 = ResourceKey.For("setup.receipt.width_58");
    public static readonly ResourceKey TestPrint = ResourceKey.For("setup.receipt.test_print");
    public static readonly ResourceKey PreviewNote = ResourceKey.For("setup.receipt.preview_note");
    public static readonly ResourceKey NoPrinter = ResourceKey.For("setup.receipt.no_printer");

    /// <summary>
    /// OrderFixed and BackToDefaults share the group headed by PrintsHeading, which introduces the
    /// block names that follow.
    /// </summary>
    public static readonly ResourceKey PrintsHeading = ResourceKey.For("setup.receipt.prints_heading");
    public static readonly ResourceKey OrderFixed = ResourceKey.For("setup.receipt.order_fixed");
    public static readonly ResourceKey BackToDefaults = ResourceKey.For("setup.receipt.back_to_defaults");

    // one name per block of the slip
    public static readonly ResourceKey SecLogo = ResourceKey.For("setup.receipt.sec_logo");
    /// <summary>
    /// Twelve block names run from SecLogo to SecCode in declaration order. NotInStyle, which
    /// follows them, is a single shared key rather than one per block.
    /// </summary>
    public static readonly ResourceKey SecName = ResourceKey.For("setup.receipt.sec_name");
    public static readonly ResourceKey SecAddress = ResourceKey.For("setup.receipt.sec_address");
    public static readonly ResourceKey SecTax = ResourceKey.For("setup.receipt.sec_tax");
    public static readonly ResourceKey SecDrugLicence = ResourceKey.For("setup.receipt.sec_drug_licence");
    public static readonly ResourceKey SecDetails = ResourceKey.For("setup.receipt.sec_details");
    public static readonly ResourceKey SecItems = ResourceKey.For("setup.receipt.sec_items");
    public static readonly ResourceKey SecTotals = ResourceKey.For("setup.receipt.sec_totals");
    public static readonly ResourceKey SecPayments = ResourceKey.For("setup.receipt.sec_payments");
    public static readonly ResourceKey SecTaxByRate = ResourceKey.For("setup.receipt.sec_tax_by_rate");
    public static readonly ResourceKey SecFooter = ResourceKey.For("setup.receipt.sec_footer");
    public static readonly ResourceKey SecCode = ResourceKey.For("setup.receipt.sec_code");
    public static readonly ResourceKey NotInStyle = ResourceKey.For("setup.receipt.not_in_style");

    // the summary's lines
    public static readonly ResourceKey SumOff = ResourceKey.For("setup.receipt.sum_off");
    /// <summary>
    /// Summary keys come in several shapes: single readings such as SumOff and SumPlain, one key
    /// per layout style for items and totals, and small/plain pairs such as SumCodeSmall and
    /// SumCode. SumItems has keys for all five styles, while SumTotals has four, with no TaxColumn
    /// key.
    /// </summary>
    public static readonly ResourceKey SumPlain = ResourceKey.For("setup.receipt.sum_plain");
    public static readonly ResourceKey SumNameCompact = ResourceKey.For("setup.receipt.sum_name_compact");
    public static readonly ResourceKey SumNameBoxed = ResourceKey.For("setup.receipt.sum_name_boxed");
    public static readonly ResourceKey SumBold = ResourceKey.For("setup.receipt.sum_bold");
    public static readonly ResourceKey SumUrdu = ResourceKey.For("setup.receipt.sum_urdu");
    public static readonly ResourceKey SumLine = ResourceKey.For("setup.receipt.sum_line");
    public static readonly ResourceKey SumAddress = ResourceKey.For("setup.receipt.sum_address");
    public static readonly ResourceKey SumAddressCompact = ResourceKey.For("setup.receipt.sum_address_compact");
    public static readonly ResourceKey SumTaxNone = ResourceKey.For("setup.receipt.sum_tax_none");
    public static readonly ResourceKey SumTaxCompact = ResourceKey.For("setup.receipt.sum_tax_compact");
    /// <summary>
    /// The Detail keys are the summary's words for the four slip details. A parallel set of four
    /// Check keys further down serves the toggles for the same details, so the two sets can be
    /// worded differently.
    /// </summary>
    public static readonly ResourceKey DetailNumber = ResourceKey.For("setup.receipt.detail_number");
    public static readonly ResourceKey DetailDate = ResourceKey.For("setup.receipt.detail_date");
    public static readonly ResourceKey DetailCashier = ResourceKey.For("setup.receipt.detail_cashier");
    public static readonly ResourceKey DetailCustomer = ResourceKey.For("setup.receipt.detail_customer");
    /// <summary>
    /// The items keys follow the five style names from the style group above. Adding a style means
    /// adding a key here as well as its StyleX and StyleXLine pair.
    /// </summary>
    public static readonly ResourceKey SumItemsMinimal = ResourceKey.For("setup.receipt.sum_items_minimal");
    public static readonly ResourceKey SumItemsCompact = ResourceKey.For("setup.receipt.sum_items_compact");
    public static readonly ResourceKey SumItemsBoxed = ResourceKey.For("setup.receipt.sum_items_boxed");
    public static readonly ResourceKey SumItemsStandard = ResourceKey.For("setup.receipt.sum_items_standard");
    public static readonly ResourceKey SumItemsTaxColumn = ResourceKey.For("setup.receipt.sum_items_tax_column");
    public static readonly ResourceKey SumTotalsMinimal = ResourceKey.For("setup.receipt.sum_totals_minimal");
    public static readonly ResourceKey SumTotalsCompact = ResourceKey.For("setup.receipt.sum_totals_compact");
    public static readonly ResourceKey SumTotalsBoxed = ResourceKey.For("setup.receipt.sum_totals_boxed");
    public static readonly ResourceKey SumTotalsStandard = ResourceKey.For("setup.receipt.sum_totals_standard");
    public static readonly ResourceKey SumTaxByRate = ResourceKey.For("setup.receipt.sum_tax_by_rate");
    public static readonly ResourceKey SumPaymentsOne = ResourceKey.For("setup.receipt.sum_payments_one");
    public static readonly ResourceKey SumPaymentsEach = ResourceKey.For("setup.receipt.sum_payments_each");
    public static readonly ResourceKey SumFooterFirst = ResourceKey.For("setup.receipt.sum_footer_first");
    public static readonly ResourceKey SumFooter = ResourceKey.For("setup.receipt.sum_footer");
    public static readonly ResourceKey SumCodeSmall = ResourceKey.For("setup.receipt.sum_code_small");
    public static readonly ResourceKey SumCode = ResourceKey.For("setup.receipt.sum_code");

    // the size levels
    public static readonly ResourceKey SizeLabel = ResourceKey.For("setup.receipt.size_label");
    /// <summary>
    /// Size and position keys are shared, generic names. The name line has its own NameNormal and
    /// NameLarge, and the footer has its own size keys, so the same word can be translated
    /// differently in each place.
    /// </summary>
    public static readonly ResourceKey SizeSmall = ResourceKey.For("setup.receipt.size_small");
    public static readonly ResourceKey SizeMedium = ResourceKey.For("setup.receipt.size_medium");
    public static readonly ResourceKey SizeLarge = ResourceKey.For("setup.receipt.size_large");
    // the position
    public static readonly ResourceKey PositionLabel = ResourceKey.For("setup.receipt.position_label");
    /// <summary>
    /// PosLeft and PosCentre are separate from AlignLeft and AlignCentre near the end of the class.
    /// The two pairs are distinct keys with distinct strings.
    /// </summary>
    public static readonly ResourceKey PosLeft = ResourceKey.For("setup.receipt.pos_left");
    public static readonly ResourceKey PosCentre = ResourceKey.For("setup.receipt.pos_centre");
    public static readonly ResourceKey LogoNote = ResourceKey.For("setup.receipt.logo_note");
    public static readonly ResourceKey NoLogoNote = ResourceKey.For("setup.receipt.no_logo_note");
    // the name's size and weight
    public static readonly ResourceKey NameNormal = ResourceKey.For("setup.receipt.name_normal");
    /// <summary>
    /// NameWeightLabel introduces NameBold. The size keys NameNormal and NameLarge come before it
    /// in the same group.
    /// </summary>
    public static readonly ResourceKey NameLarge = ResourceKey.For("setup.receipt.name_large");
    public static readonly ResourceKey NameWeightLabel = ResourceKey.For("setup.receipt.name_weight_label");
    public static readonly ResourceKey NameBold = ResourceKey.For("setup.receipt.name_bold");
    // the line under the name
    public static readonly ResourceKey LineLabel = ResourceKey.For("setup.receipt.line_label");
    /// <summary>
    /// The line under the name has three keys: its label, a placeholder, and LineName.
    /// </summary>
    public static readonly ResourceKey LinePlaceholder = ResourceKey.For("setup.receipt.line_placeholder");
    public static readonly ResourceKey LineName = ResourceKey.For("setup.receipt.line_name");
    // the Urdu line
    public static readonly ResourceKey UrduLabel = ResourceKey.For("setup.receipt.urdu_label");
    /// <summary>
    /// The Urdu line keys are followed by notes: NameNote, UrduNote, BoxedNoLarge and UrduNotHere.
    /// Each note is a separate key, so each can be shown or hidden on its own.
    /// </summary>
    public static readonly ResourceKey UrduOn = ResourceKey.For("setup.receipt.urdu_on");
    public static readonly ResourceKey UrduPlaceholder = ResourceKey.For("setup.receipt.urdu_placeholder");
    public static readonly ResourceKey NameNote = ResourceKey.For("setup.receipt.name_note");
    public static readonly ResourceKey UrduNote = ResourceKey.For("setup.receipt.urdu_note");
    public static readonly ResourceKey BoxedNoLarge = ResourceKey.For("setup.receipt.boxed_no_large");
    public static readonly ResourceKey UrduNotHere = ResourceKey.For("setup.receipt.urdu_not_here");

    /// <summary>
    /// PrintLabel heads the four Check toggles for number, date, cashier and customer, and
    /// DetailsNote follows them.
    /// </summary>
    public static readonly ResourceKey PrintLabel = ResourceKey.For("setup.receipt.print_label");
    public static readonly ResourceKey CheckNumber = ResourceKey.For("setup.receipt.check_number");
    public static readonly ResourceKey CheckDate = ResourceKey.For("setup.receipt.check_date");
    public static readonly ResourceKey CheckCashier = ResourceKey.For("setup.receipt.check_cashier");
    public static readonly ResourceKey CheckCustomer = ResourceKey.For("setup.receipt.check_customer");
    public static readonly ResourceKey DetailsNote = ResourceKey.For("setup.receipt.details_note");

    // long item names
    public static readonly ResourceKey LongNamesLabel = ResourceKey.For("setup.receipt.long_names_label");
    /// <summary>
    /// There are three choices for long item names (wrap, cut, short), each with its own key under
    /// LongNamesLabel.
    /// </summary>
    public static readonly ResourceKey NamesWrap = ResourceKey.For("setup.receipt.names_wrap");
    public static readonly ResourceKey NamesCut = ResourceKey.For("setup.receipt.names_cut");
    public static readonly ResourceKey NamesShort = ResourceKey.For("setup.receipt.names_short");
    // the details under each name
    public static readonly ResourceKey UnderNameLabel = ResourceKey.For("setup.receipt.under_name_label");
    /// <summary>
    /// The under-name checks and the discount column check are split across two labels,
    /// UnderNameLabel and ColumnsLabel, declared in that order.
    /// </summary>
    public static readonly ResourceKey CheckSku = ResourceKey.For("setup.receipt.check_sku");
    public static readonly ResourceKey CheckBarcode = ResourceKey.For("setup.receipt.check_barcode");
    public static readonly ResourceKey CheckMrpSavings = ResourceKey.For("setup.receipt.check_mrp_savings");
    public static readonly ResourceKey ColumnsLabel = ResourceKey.For("setup.receipt.columns_label");
    public static readonly ResourceKey CheckDiscountColumn = ResourceKey.For("setup.receipt.check_discount_column");
    // the device details
    public static readonly ResourceKey DeviceLabel = ResourceKey.For("setup.receipt.device_label");
    /// <summary>
    /// The device checks run from CheckImei to CheckWarranty under DeviceLabel. CheckBatch and
    /// ItemsNote follow them in the same group without a label of their own.
    /// </summary>
    public static readonly ResourceKey CheckImei = ResourceKey.For("setup.receipt.check_imei");
    public static readonly ResourceKey CheckSerial = ResourceKey.For("setup.receipt.check_serial");
    public static readonly ResourceKey CheckCondition = ResourceKey.For("setup.receipt.check_condition");
    public static readonly ResourceKey CheckPta = ResourceKey.For("setup.receipt.check_pta");
    public static readonly ResourceKey CheckCarrier = ResourceKey.For("setup.receipt.check_carrier");
    public static readonly ResourceKey CheckFaults = ResourceKey.For("setup.receipt.check_faults");
    public static readonly ResourceKey CheckWarranty = ResourceKey.For("setup.receipt.check_warranty");
    public static readonly ResourceKey CheckBatch = ResourceKey.For("setup.receipt.check_batch");
    public static readonly ResourceKey ItemsNote = ResourceKey.For("setup.receipt.items_note");
    // footer lines
    public static readonly ResourceKey FooterAdd = ResourceKey.For("setup.receipt.footer_add");
    /// <summary>
    /// The footer has separate add keys for a plain line and an Urdu line, and one shared remove
    /// key.
    /// </summary>
    public static readonly ResourceKey FooterAddUrdu = ResourceKey.For("setup.receipt.footer_add_urdu");
    public static readonly ResourceKey FooterRemove = ResourceKey.For("setup.receipt.footer_remove");
    // the code's kind and placement
    public static readonly ResourceKey CodeKindLabel = ResourceKey.For("setup.receipt.code_kind_label");
    /// <summary>
    /// Code kind and code placement each have a label key followed by two choice keys, and CodeNote
    /// closes the group.
    /// </summary>
    public static readonly ResourceKey CodeKindQr = ResourceKey.For("setup.receipt.code_kind_qr");
    public static readonly ResourceKey CodeKindBarcode = ResourceKey.For("setup.receipt.code_kind_barcode");
    public static readonly ResourceKey CodePlaceLabel = ResourceKey.For("setup.receipt.code_place_label");
    public static readonly ResourceKey CodePlaceEnd = ResourceKey.For("setup.receipt.code_place_end");
    public static readonly ResourceKey CodePlaceNumber = ResourceKey.For("setup.receipt.code_place_number");
    public static readonly ResourceKey CodeNote = ResourceKey.For("setup.receipt.code_note");
    // the footer's size
    public static readonly ResourceKey FooterSizeLabel = ResourceKey.For("setup.receipt.footer_size_label");
    /// <summary>
    /// SizeNormal keeps the generic size_ prefix even though it is declared in the footer size
    /// group. FooterSizeLarge and SizeLarger are two separate large-size keys.
    /// </summary>
    public static readonly ResourceKey SizeNormal = ResourceKey.For("setup.receipt.size_normal");
    public static readonly ResourceKey FooterSizeLarge = ResourceKey.For("setup.receipt.footer_size_large");
    public static readonly ResourceKey SizeLarger = ResourceKey.For("setup.receipt.size_larger");
    public static readonly ResourceKey FooterSizeNote = ResourceKey.For("setup.receipt.footer_size_note");
    // the entry names
    public static readonly ResourceKey FooterEntryName = ResourceKey.For("setup.receipt.footer_entry_name");
    /// <summary>
    /// FooterEntryName and UrduEntryName give the footer's two entry kinds separate keys, matching
    /// the separate add keys above.
    /// </summary>
    public static readonly ResourceKey UrduEntryName = ResourceKey.For("setup.receipt.urdu_entry_name");
    // alignment
    public static readonly ResourceKey AlignCentre = ResourceKey.For("setup.receipt.align_centre");
    public static readonly ResourceKey AlignLeft = ResourceKey.For("setup.receipt.align_left");
    public static readonly ResourceKey FooterNote = ResourceKey.For("setup.receipt.footer_note");
    // the footer's count and its last line
    public static readonly ResourceKey FooterCount = ResourceKey.For("setup.receipt.footer_count");
    /// <summary>
    /// LastLineName and LastLineWhy sit with FooterCount as their own pair, apart from the other
    /// footer notes.
    /// </summary>
    public static readonly ResourceKey LastLineName = ResourceKey.For("setup.receipt.last_line_name");
    public static readonly ResourceKey LastLineWhy = ResourceKey.For("setup.receipt.last_line_why");
    // test print results
    public static readonly ResourceKey TestPrinted = ResourceKey.For("setup.receipt.test_printed");
    /// <summary>
    /// Four outcome keys for a test print: printed, failed, no printer, refused. NoPrinter,
    /// declared earlier with the preview keys, is a different key from TestNoPrinter.
    /// </summary>
    public static readonly ResourceKey TestFailed = ResourceKey.For("setup.receipt.test_failed");
    public static readonly ResourceKey TestNoPrinter = ResourceKey.For("setup.receipt.test_no_printer");
    public static readonly ResourceKey TestRefused = ResourceKey.For("setup.receipt.test_refused");
    // the compare panel
    public static readonly ResourceKey CompareHeading = ResourceKey.For("setup.receipt.compare_heading");
    /// <summary>
    /// ExpandName closes the compare panel group and is the last field declared, so it is also the
    /// last pair in All.
    /// </summary>
    public static readonly ResourceKey CompareNote = ResourceKey.For("setup.receipt.compare_note");
    public static readonly ResourceKey CompareBack = ResourceKey.For("setup.receipt.compare_back");
    public static readonly ResourceKey ExpandName = ResourceKey.For("setup.receipt.expand_name");

    /// <summary>
    /// All pairs each listed field's nameof name with the same key object, in declaration order. It
    /// is a static auto-property initializer placed after every field, so C#'s textual-order static
    /// initialization sets the fields first; moving it above them would capture their unset default
    /// values. nameof is resolved at compile time, so renaming a field changes its Name entry. A
    /// new key appears here only if a pair is added by hand. IReadOnlyList hides the array's setter
    /// only through the interface.
    /// </summary>
    public static IReadOnlyList<(string Name, ResourceKey Key)> All { get; } = new[]
    {
        (nameof(DesignHeading), DesignHeading), (nameof(PrintsNextSale), PrintsNextSale), (nameof(SampleTag), SampleTag), (nameof(TextFontLabel), TextFontLabel), (nameof(TextFontPrinterNote), TextFontPrinterNote), (nameof(TextFontPictureNote), TextFontPictureNote), (nameof(TextFontNotBoxed), TextFontNotBoxed), (nameof(NameFontLabel), NameFontLabel), (nameof(NamePrintLabel), NamePrintLabel), (nameof(NameEnglishOn), NameEnglishOn), (nameof(FontPrinter), FontPrinter), (nameof(FontJetBrainsMono), FontJetBrainsMono), (nameof(FontChivoMono), FontChivoMono), (nameof(FontMartianMono), FontMartianMono), (nameof(FontGeistMono), FontGeistMono), (nameof(FontFragmentMono), FontFragmentMono), (nameof(FontPoppins), FontPoppins), (nameof(FontMerriweather), FontMerriweather), (nameof(FontLora), FontLora), (nameof(FontSourceSerif), FontSourceSerif), (nameof(FontMontserrat), FontMontserrat), (nameof(SumNameNone), SumNameNone), (nameof(SumUrduOnly), SumUrduOnly), (nameof(StyleHeading), StyleHeading), (nameof(CompareLink), CompareLink), (nameof(StyleMinimal), StyleMinimal), (nameof(StyleMinimalLine), StyleMinimalLine), (nameof(StyleCompact), StyleCompact), (nameof(StyleCompactLine), StyleCompactLine), (nameof(StyleStandard), StyleStandard), (nameof(StyleStandardLine), StyleStandardLine), (nameof(StyleBoxed), StyleBoxed), (nameof(StyleBoxedLine), StyleBoxedLine), (nameof(StyleTaxColumn), StyleTaxColumn), (nameof(StyleTaxColumnLine), StyleTaxColumnLine), (nameof(BusinessHeading), BusinessHeading), (nameof(Yours), Yours), (nameof(ContentGrocery), ContentGrocery), (nameof(ContentClothing), ContentClothing), (nameof(ContentPharmacy), ContentPharmacy), (nameof(ContentMobile), ContentMobile), (nameof(ContentGeneral), ContentGeneral), (nameof(BusinessNote), BusinessNote), (nameof(SwitchReceipt), SwitchReceipt), (nameof(SwitchKitchen), SwitchKitchen), (nameof(SwitchName), SwitchName), (nameof(PreviewHeading), PreviewHeading), (nameof(PreviewName), PreviewName), (nameof(Width), Width), (nameof(Width80), Width80), (nameof(Width58), Width58), (nameof(TestPrint), TestPrint), (nameof(PreviewNote), PreviewNote), (nameof(NoPrinter), NoPrinter), (nameof(PrintsHeading), PrintsHeading), (nameof(OrderFixed), OrderFixed), (nameof(BackToDefaults), BackToDefaults), (nameof(SecLogo), SecLogo), (nameof(SecName), SecName), (nameof(SecAddress), SecAddress), (nameof(SecTax), SecTax), (nameof(SecDrugLicence), SecDrugLicence), (nameof(SecDetails), SecDetails), (nameof(SecItems), SecItems), (nameof(SecTotals), SecTotals), (nameof(SecPayments), SecPayments), (nameof(SecTaxByRate), SecTaxByRate), (nameof(SecFooter), SecFooter), (nameof(SecCode), SecCode), (nameof(NotInStyle), NotInStyle), (nameof(SumOff), SumOff), (nameof(SumPlain), SumPlain), (nameof(SumNameCompact), SumNameCompact), (nameof(SumNameBoxed), SumNameBoxed), (nameof(SumBold), SumBold), (nameof(SumUrdu), SumUrdu), (nameof(SumLine), SumLine), (nameof(SumAddress), SumAddress), (nameof(SumAddressCompact), SumAddressCompact), (nameof(SumTaxNone), SumTaxNone), (nameof(SumTaxCompact), SumTaxCompact), (nameof(DetailNumber), DetailNumber), (nameof(DetailDate), DetailDate), (nameof(DetailCashier), DetailCashier), (nameof(DetailCustomer), DetailCustomer), (nameof(SumItemsMinimal), SumItemsMinimal), (nameof(SumItemsCompact), SumItemsCompact), (nameof(SumItemsBoxed), SumItemsBoxed), (nameof(SumItemsStandard), SumItemsStandard), (nameof(SumItemsTaxColumn), SumItemsTaxColumn), (nameof(SumTotalsMinimal), SumTotalsMinimal), (nameof(SumTotalsCompact), SumTotalsCompact), (nameof(SumTotalsBoxed), SumTotalsBoxed), (nameof(SumTotalsStandard), SumTotalsStandard), (nameof(SumTaxByRate), SumTaxByRate), (nameof(SumPaymentsOne), SumPaymentsOne), (nameof(SumPaymentsEach), SumPaymentsEach), (nameof(SumFooterFirst), SumFooterFirst), (nameof(SumCodeSmall), SumCodeSmall), (nameof(SumCode), SumCode), (nameof(SizeLabel), SizeLabel), (nameof(SizeSmall), SizeSmall), (nameof(SizeMedium), SizeMedium), (nameof(SizeLarge), SizeLarge), (nameof(PositionLabel), PositionLabel), (nameof(PosLeft), PosLeft), (nameof(PosCentre), PosCentre), (nameof(LogoNote), LogoNote), (nameof(NoLogoNote), NoLogoNote), (nameof(NameNormal), NameNormal), (nameof(NameLarge), NameLarge), (nameof(NameWeightLabel), NameWeightLabel), (nameof(NameBold), NameBold), (nameof(LineLabel), LineLabel), (nameof(LinePlaceholder), LinePlaceholder), (nameof(LineName), LineName), (nameof(UrduLabel), UrduLabel), (nameof(UrduOn), UrduOn), (nameof(UrduPlaceholder), UrduPlaceholder), (nameof(NameNote), NameNote), (nameof(UrduNote), UrduNote), (nameof(BoxedNoLarge), BoxedNoLarge), (nameof(UrduNotHere), UrduNotHere), (nameof(PrintLabel), PrintLabel), (nameof(CheckNumber), CheckNumber), (nameof(CheckDate), CheckDate), (nameof(CheckCashier), CheckCashier), (nameof(CheckCustomer), CheckCustomer), (nameof(DetailsNote), DetailsNote), (nameof(LongNamesLabel), LongNamesLabel), (nameof(NamesWrap), NamesWrap), (nameof(NamesCut), NamesCut), (nameof(NamesShort), NamesShort), (nameof(UnderNameLabel), UnderNameLabel), (nameof(CheckSku), CheckSku), (nameof(CheckBarcode), CheckBarcode), (nameof(CheckMrpSavings), CheckMrpSavings), (nameof(ColumnsLabel), ColumnsLabel), (nameof(CheckDiscountColumn), CheckDiscountColumn), (nameof(DeviceLabel), DeviceLabel), (nameof(CheckImei), CheckImei), (nameof(CheckSerial), CheckSerial), (nameof(CheckCondition), CheckCondition), (nameof(CheckPta), CheckPta), (nameof(CheckCarrier), CheckCarrier), (nameof(CheckFaults), CheckFaults), (nameof(CheckWarranty), CheckWarranty), (nameof(CheckBatch), CheckBatch), (nameof(ItemsNote), ItemsNote), (nameof(FooterAdd), FooterAdd), (nameof(FooterAddUrdu), FooterAddUrdu), (nameof(FooterRemove), FooterRemove), (nameof(CodeKindLabel), CodeKindLabel), (nameof(CodeKindQr), CodeKindQr), (nameof(CodeKindBarcode), CodeKindBarcode), (nameof(CodePlaceLabel), CodePlaceLabel), (nameof(CodePlaceEnd), CodePlaceEnd), (nameof(CodePlaceNumber), CodePlaceNumber), (nameof(CodeNote), CodeNote), (nameof(FooterSizeLabel), FooterSizeLabel), (nameof(SizeNormal), SizeNormal), (nameof(FooterSizeLarge), FooterSizeLarge), (nameof(SizeLarger), SizeLarger), (nameof(FooterSizeNote), FooterSizeNote), (nameof(FooterEntryName), FooterEntryName), (nameof(UrduEntryName), UrduEntryName), (nameof(AlignCentre), AlignCentre), (nameof(AlignLeft), AlignLeft), (nameof(FooterNote), FooterNote), (nameof(FooterCount), FooterCount), (nameof(LastLineName), LastLineName), (nameof(LastLineWhy), LastLineWhy), (nameof(TestPrinted), TestPrinted), (nameof(TestFailed), TestFailed), (nameof(TestNoPrinter), TestNoPrinter), (nameof(TestRefused), TestRefused), (nameof(CompareHeading), CompareHeading), (nameof(CompareNote), CompareNote), (nameof(CompareBack), CompareBack), (nameof(ExpandName), ExpandName),
    };
}
