using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The labels drawn by the sale page's trade-in block and by the assessment modal. There is one
/// per <c>trade_in.*</c> key in the shipped string patch, following the same rule as any
/// Presentation stem.
/// </summary>
[EditionFeature(Feature.SerialisedStock)]
public static class TradeInStringKeys
{
    // The catch — a scan box above the search, one reply either way.
    public static readonly ResourceKey ScanCaption = ResourceKey.For("trade_in.scan.caption");
    /// <summary>
    /// The scan box's placeholder and hint.
    /// </summary>
    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("trade_in.scan.placeholder");
    public static readonly ResourceKey ScanHint = ResourceKey.For("trade_in.scan.hint");
    /// <summary>The device's name under the headline — present only when one is on file.</summary>
    public static readonly ResourceKey ScanName = ResourceKey.For("trade_in.scan.name");
    /// <summary>
    /// The in-stock reply is split into a lead and the rest so that the two parts can be styled
    /// apart.
    /// </summary>
    public static readonly ResourceKey InStockLead = ResourceKey.For("trade_in.scan.in_stock_lead");
    public static readonly ResourceKey InStockRest = ResourceKey.For("trade_in.scan.in_stock_rest");
    /// <summary>
    /// The scanned device is of a kind that cannot be taken in.
    /// </summary>
    public static readonly ResourceKey WrongType = ResourceKey.For("trade_in.scan.wrong_type");
    /// <summary>
    /// The scan could not be read as a code.
    /// </summary>
    public static readonly ResourceKey CodeNotRead = ResourceKey.For("trade_in.scan.code_not_read");
    /// <summary>
    /// Failed and denied are separate: a check that could not run, and a check whose answer was no.
    /// </summary>
    public static readonly ResourceKey CheckFailed = ResourceKey.For("trade_in.scan.check_failed");
    public static readonly ResourceKey CheckDenied = ResourceKey.For("trade_in.scan.check_denied");

    // The modal.
    public static readonly ResourceKey ModalTitle = ResourceKey.For("trade_in.modal.title");
    /// <summary>
    /// The subtitle names the seller; the product form is used once a product is known.
    /// </summary>
    public static readonly ResourceKey SubtitleFrom = ResourceKey.For("trade_in.modal.subtitle_from");
    public static readonly ResourceKey SubtitleProductFrom = ResourceKey.For("trade_in.modal.subtitle_product_from");
    /// <summary>
    /// Headers for the modal's two columns.
    /// </summary>
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("trade_in.modal.what_it_is");
    public static readonly ResourceKey ColumnChecks = ResourceKey.For("trade_in.modal.condition_and_checks");

    // The what-it-is column's product picker.
    public static readonly ResourceKey ProductLabel = ResourceKey.For("trade_in.product.label");
    public static readonly ResourceKey ProductPlaceholder = ResourceKey.For("trade_in.product.placeholder");
    /// <summary>Names the column in a screen reader.</summary>
    public static readonly ResourceKey ProductName = ResourceKey.For("trade_in.product.name");
    public static readonly ResourceKey ProductNone = ResourceKey.For("trade_in.product.none");
    public static readonly ResourceKey ProductChange = ResourceKey.For("trade_in.product.change");
    /// <summary>The create-a-product shortcut.</summary>
    public static readonly ResourceKey ProductCreate = ResourceKey.For("trade_in.product.create");
    /// <summary>The same intent taken from the hits list.</summary>
    public static readonly ResourceKey ProductCreateOnMaster = ResourceKey.For("trade_in.product.create_on_master");
    /// <summary>
    /// Marks products this seller has traded in before.
    /// </summary>
    public static readonly ResourceKey HadBefore = ResourceKey.For("trade_in.product.had_before");
    /// <summary>
    /// Asks which variant is meant.
    /// </summary>
    public static readonly ResourceKey WhichOne = ResourceKey.For("trade_in.product.which_one");
    /// <summary>
    /// Goes back from the variants to the product list.
    /// </summary>
    public static readonly ResourceKey BackToProducts = ResourceKey.For("trade_in.product.back");
    /// <summary>Printed in place of the variant row when the chosen product has no variants.</summary>
    public static readonly ResourceKey VariantsNone = ResourceKey.For("trade_in.product.variants_none");
    /// <summary>Names the variant column in a screen reader — parallel to <see cref="ProductName"/>.</summary>
    public static readonly ResourceKey VariantName = ResourceKey.For("trade_in.product.variant_name");

    // The seller column's customer finder.
    public static readonly ResourceKey SellerLabel = ResourceKey.For("trade_in.seller.label");
    /// <summary>
    /// Changes the chosen seller.
    /// </summary>
    public static readonly ResourceKey SellerChange = ResourceKey.For("trade_in.seller.change");
    public static readonly ResourceKey SellerSearch = ResourceKey.For("trade_in.seller.search");
    /// <summary>
    /// The hint for the seller search.
    /// </summary>
    public static readonly ResourceKey SellerSearchHint = ResourceKey.For("trade_in.seller.search_hint");
    /// <summary>
    /// Chips marking a hit as a customer, and whether a CNIC is on file.
    /// </summary>
    public static readonly ResourceKey ChipCustomer = ResourceKey.For("trade_in.seller.chip_customer");
    public static readonly ResourceKey ChipCnic = ResourceKey.For("trade_in.seller.chip_cnic");
    public static readonly ResourceKey ChipNoCnic = ResourceKey.For("trade_in.seller.chip_no_cnic");
    /// <summary>
    /// Adds a new customer; opens the add-a-customer dialog below.
    /// </summary>
    public static readonly ResourceKey SellerAddNew = ResourceKey.For("trade_in.seller.add_new");
    /// <summary>
    /// Shown when the search finds no seller.
    /// </summary>
    public static readonly ResourceKey SellerNone = ResourceKey.For("trade_in.seller.none");
    /// <summary>
    /// One line describing the chosen seller.
    /// </summary>
    public static readonly ResourceKey SellerLine = ResourceKey.For("trade_in.seller.line");

    // The tendered CNIC.
    public static readonly ResourceKey CnicOnFile = ResourceKey.For("trade_in.cnic.on_file");
    /// <summary>
    /// The CNIC field. It is filled from the record when one is held, or typed otherwise.
    /// </summary>
    public static readonly ResourceKey CnicLabel = ResourceKey.For("trade_in.cnic.label");
    public static readonly ResourceKey CnicFromRecord = ResourceKey.For("trade_in.cnic.from_record");
    public static readonly ResourceKey CnicFillsIn = ResourceKey.For("trade_in.cnic.fills_in");
    /// <summary>
    /// A note shown when the CNIC was typed rather than taken from the record.
    /// </summary>
    public static readonly ResourceKey CnicTypedNote = ResourceKey.For("trade_in.cnic.typed_note");
    public static readonly ResourceKey CnicName = ResourceKey.For("trade_in.cnic.name");
    /// <summary>
    /// The value offered for the device; a value at or below zero is refused, see
    /// VerdictValueNotPositive.
    /// </summary>
    public static readonly ResourceKey ValueLabel = ResourceKey.For("trade_in.value.label");
    public static readonly ResourceKey ValueNote = ResourceKey.For("trade_in.value.note");
    /// <summary>
    /// The accept caption for a new trade-in; AcceptEdit replaces it on an edit.
    /// </summary>
    public static readonly ResourceKey Accept = ResourceKey.For("trade_in.accept");
    /// <summary>The modal's headline when it opens to edit rather than to open.</summary>
    public static readonly ResourceKey ModalTitleEdit = ResourceKey.For("trade_in.modal.title_edit");
    /// <summary>The accept button's caption on an edit.</summary>
    public static readonly ResourceKey AcceptEdit = ResourceKey.For("trade_in.accept_edit");

    // Why a decision would not take yet — one string per reason.
    public static readonly ResourceKey ReasonProduct = ResourceKey.For("trade_in.reason.product");
    /// <summary>Shown in place of <see cref="ReasonProduct"/> once a product is chosen but a
    /// variant still has to be picked.</summary>
    public static readonly ResourceKey ReasonVariant = ResourceKey.For("trade_in.reason.variant");
    /// <summary>
    /// The reasons still holding a decision back; the modal shows one until all are met.
    /// </summary>
    public static readonly ResourceKey ReasonSeller = ResourceKey.For("trade_in.reason.seller");
    public static readonly ResourceKey ReasonCnic = ResourceKey.For("trade_in.reason.cnic");
    public static readonly ResourceKey ReasonValue = ResourceKey.For("trade_in.reason.value");
    /// <summary>
    /// Codes still needed for the device.
    /// </summary>
    public static readonly ResourceKey ReasonCodes = ResourceKey.For("trade_in.reason.codes");
    /// <summary>
    /// Two devices are in play where only one is allowed.
    /// </summary>
    public static readonly ResourceKey ReasonTwoDevices = ResourceKey.For("trade_in.reason.two_devices");
    /// <summary>When the decision verdict lands with no reason text.</summary>
    public static readonly ResourceKey ReasonDecision = ResourceKey.For("trade_in.reason.decision");
    /// <summary>
    /// Shown once nothing holds the decision back.
    /// </summary>
    public static readonly ResourceKey ReasonReady = ResourceKey.For("trade_in.reason.ready");

    // Why a decision was refused.
    public static readonly ResourceKey VerdictValueNotPositive = ResourceKey.For("trade_in.verdict.value_not_positive");
    /// <summary>
    /// The device is not among the units.
    /// </summary>
    public static readonly ResourceKey VerdictNotInUnits = ResourceKey.For("trade_in.verdict.not_in_units");
    /// <summary>
    /// The trade-in has already been applied.
    /// </summary>
    public static readonly ResourceKey VerdictAlreadyApplied = ResourceKey.For("trade_in.verdict.already_applied");
    /// <summary>
    /// Nothing is due that the trade-in could go against.
    /// </summary>
    public static readonly ResourceKey VerdictNothingDue = ResourceKey.For("trade_in.verdict.nothing_due");
    /// <summary>
    /// Customer credit is blocking the decision.
    /// </summary>
    public static readonly ResourceKey VerdictCreditBlocks = ResourceKey.For("trade_in.verdict.credit_blocks");
    /// <summary>A decision step refused for want of approval.</summary>
    public static readonly ResourceKey ApprovalRefused = ResourceKey.For("trade_in.verdict.approval_refused");
    /// <summary>The safety-net word for anything without a sentence of its own.</summary>
    public static readonly ResourceKey VerdictFailed = ResourceKey.For("trade_in.verdict.failed");

    // The add-a-customer dialog.
    public static readonly ResourceKey CustomerTitle = ResourceKey.For("trade_in.customer.title");
    /// <summary>
    /// The dialog's fields. Each required field has its own -required message below.
    /// </summary>
    public static readonly ResourceKey CustomerName = ResourceKey.For("trade_in.customer.name");
    public static readonly ResourceKey CustomerPhone = ResourceKey.For("trade_in.customer.phone");
    public static readonly ResourceKey CustomerCnic = ResourceKey.For("trade_in.customer.cnic");
    public static readonly ResourceKey CustomerCnicNote = ResourceKey.For("trade_in.customer.cnic_note");
    public static readonly ResourceKey CustomerAdd = ResourceKey.For("trade_in.customer.add");
    public static readonly ResourceKey CustomerNameRequired = ResourceKey.For("trade_in.customer.name_required");
    public static readonly ResourceKey CustomerPhoneRequired = ResourceKey.For("trade_in.customer.phone_required");
    public static readonly ResourceKey CustomerCnicRequired = ResourceKey.For("trade_in.customer.cnic_required");
    /// <summary>
    /// A customer with that phone number already exists.
    /// </summary>
    public static readonly ResourceKey CustomerPhoneTaken = ResourceKey.For("trade_in.customer.phone_taken");
    /// <summary>
    /// The user may not add customers.
    /// </summary>
    public static readonly ResourceKey CustomerDenied = ResourceKey.For("trade_in.customer.denied");
    /// <summary>The safety-net word for an add refused without a word of its own.</summary>
    public static readonly ResourceKey CustomerFailed = ResourceKey.For("trade_in.customer.failed");

    // The new-product dialog, with its optional brand picker.
    public static readonly ResourceKey ProductDialogTitle = ResourceKey.For("trade_in.new_product.title");
    /// <summary>
    /// The new product's name; it is required, see ProductDialogNameRequired.
    /// </summary>
    public static readonly ResourceKey ProductDialogName = ResourceKey.For("trade_in.new_product.name");
    /// <summary>Above the near-matches.</summary>
    public static readonly ResourceKey DidYouMean = ResourceKey.For("trade_in.new_product.did_you_mean");
    /// <summary>
    /// Uses a suggested near-match instead of creating a duplicate.
    /// </summary>
    public static readonly ResourceKey UseProduct = ResourceKey.For("trade_in.new_product.use");
    /// <summary>
    /// Explanatory note in the dialog.
    /// </summary>
    public static readonly ResourceKey ProductDialogNote = ResourceKey.For("trade_in.new_product.note");
    /// <summary>
    /// The create caption, then the reasons a create may be refused.
    /// </summary>
    public static readonly ResourceKey ProductDialogAdd = ResourceKey.For("trade_in.new_product.add");
    public static readonly ResourceKey ProductDialogNameRequired = ResourceKey.For("trade_in.new_product.name_required");
    public static readonly ResourceKey ProductDialogDenied = ResourceKey.For("trade_in.new_product.denied");
    /// <summary>
    /// The create cannot proceed for want of a unit.
    /// </summary>
    public static readonly ResourceKey ProductDialogNoUnit = ResourceKey.For("trade_in.new_product.no_unit");
    /// <summary>
    /// The brand picker's label; BrandOptional and BrandNone keep a brand from being required.
    /// </summary>
    public static readonly ResourceKey ProductDialogBrand = ResourceKey.For("trade_in.new_product.brand");
    /// <summary>Hung beside the field's name — the brand stays optional.</summary>
    public static readonly ResourceKey ProductDialogBrandOptional = ResourceKey.For("trade_in.new_product.brand_optional");
    /// <summary>
    /// Placeholder shown in the brand picker.
    /// </summary>
    public static readonly ResourceKey ProductDialogBrandPlaceholder = ResourceKey.For("trade_in.new_product.brand_placeholder");
    /// <summary>The pick that chooses no brand at all.</summary>
    public static readonly ResourceKey ProductDialogBrandNone = ResourceKey.For("trade_in.new_product.brand_none");
    /// <summary>The safety-net word for a create refused without a word of its own.</summary>
    public static readonly ResourceKey ProductDialogFailed = ResourceKey.For("trade_in.new_product.failed");
    // Naming from the library.
    /// <summary>Over the library list once a device is picked.</summary>
    public static readonly ResourceKey ProductDialogLibraryNote = ResourceKey.For("trade_in.new_product.library_note");
    /// <summary>Leaves a library pick.</summary>
    public static readonly ResourceKey ProductDialogLibraryClear = ResourceKey.For("trade_in.new_product.library_clear");
    /// <summary>Names what a library search found instead of a device, so the counter sees why
    /// nothing was offered and may still type the name.</summary>
    public static readonly ResourceKey ProductDialogLibraryNotDevice = ResourceKey.For("trade_in.new_product.library_not_device");
}
