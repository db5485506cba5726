/*
 * Holds the resource keys for the quick purchase screen as static readonly fields, each built once
 * during type initialisation by ResourceKey.For, plus a Labels table mapping short label names to
 * some of those fields. Every string begins "purchases.quick.", but the rest mixes dotted segments
 * such as "card.what" with flat names such as "credit_tick", and some strings differ from their
 * field, as NpTitleCreate with "np.title_new". Labels is declared last because C# runs static
 * initialisers in textual order, so it reads each field after it is set. Its entries use indexer
 * assignment, so a repeated label name would overwrite rather than throw.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resource keys for the quick purchase screen: the bill, the supplier,
/// the plain sentence, the new-product and new-customer layers, the
/// refusals and the done screen.
/// </summary>
[EditionFeature(Feature.Returns)]
public static class QuickPurchaseStringKeys
{
    // ----- The bill -----

    public static readonly ResourceKey Title = ResourceKey.For("purchases.quick.title");
    /// <summary>
    /// The class carries the same EditionFeature value, Feature.Returns, as
    /// PurchaseReturnsStringKeys, so both key classes are tagged alike.
    /// </summary>
    public static readonly ResourceKey Aside = ResourceKey.For("purchases.quick.aside");
    public static readonly ResourceKey CardWhat = ResourceKey.For("purchases.quick.card.what");
    /// <summary>
    /// For most fields listed in Labels the label name is the string after "purchases.quick." with
    /// dots turned into underscores, as "card.what_hint" becomes "card_what_hint"; a few, such as
    /// picker_clear or np_optional, break that pattern.
    /// </summary>
    public static readonly ResourceKey CardWhatHint = ResourceKey.For("purchases.quick.card.what_hint");
    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("purchases.quick.scan.placeholder");
    public static readonly ResourceKey ScanName = ResourceKey.For("purchases.quick.scan.name");
    public static readonly ResourceKey ScanClear = ResourceKey.For("purchases.quick.scan.clear");
    public static readonly ResourceKey ScanChoose = ResourceKey.For("purchases.quick.scan.choose");
    /// <summary>
    /// ScanTruncated and ScanChoose are in Labels as "scan_truncated" and "scan_choose", while
    /// ScanNone just below is not.
    /// </summary>
    public static readonly ResourceKey ScanTruncated = ResourceKey.For("purchases.quick.scan.truncated");
    /// <summary>
    /// ScanNone has no Labels entry, so looking up "scan_none" there finds nothing; only the field
    /// reaches this key.
    /// </summary>
    public static readonly ResourceKey ScanNone = ResourceKey.For("purchases.quick.scan.none");
    public static readonly ResourceKey HeadProduct = ResourceKey.For("purchases.quick.head.product");
    public static readonly ResourceKey HeadMany = ResourceKey.For("purchases.quick.head.many");
    public static readonly ResourceKey HeadCost = ResourceKey.For("purchases.quick.head.cost");
    public static readonly ResourceKey HeadTotal = ResourceKey.For("purchases.quick.head.total");
    public static readonly ResourceKey Remove = ResourceKey.For("purchases.quick.remove");
    public static readonly ResourceKey GridEmpty = ResourceKey.For("purchases.quick.grid.empty");
    public static readonly ResourceKey SummaryLines = ResourceKey.For("purchases.quick.summary.lines");
    public static readonly ResourceKey SummaryPieces = ResourceKey.For("purchases.quick.summary.pieces");
    public static readonly ResourceKey SummaryTotal = ResourceKey.For("purchases.quick.summary.total");
    public static readonly ResourceKey BadgeNew = ResourceKey.For("purchases.quick.badge.new");
    /// <summary>
    /// None of the four "line." keys from here to VariantsNoneLeft appears in Labels.
    /// </summary>
    public static readonly ResourceKey LineSerial = ResourceKey.For("purchases.quick.line.serial");
    public static readonly ResourceKey LineNotStocked = ResourceKey.For("purchases.quick.line.not_stocked");
    public static readonly ResourceKey LineHasVariants = ResourceKey.For("purchases.quick.line.has_variants");
    /// <summary>
    /// VariantsNoneLeft drops the Line prefix from its field name, but its string still sits under
    /// "line.", as "line.variants_none_left".
    /// </summary>
    public static readonly ResourceKey VariantsNoneLeft = ResourceKey.For("purchases.quick.line.variants_none_left");

    /// <summary>
    /// CardWho's string uses the same "card." segment as CardWhat, and Labels names it "card_who".
    /// </summary>
    public static readonly ResourceKey CardWho = ResourceKey.For("purchases.quick.card.who");
    public static readonly ResourceKey FieldFrom = ResourceKey.For("purchases.quick.field.from");
    /// <summary>
    /// Differs from PurchaseReturnsStringKeys.FieldSupplierPlaceholder in both field name and
    /// string; the two screens hold separate supplier placeholder keys.
    /// </summary>
    public static readonly ResourceKey SupplierPlaceholder = ResourceKey.For("purchases.quick.supplier.placeholder");
    public static readonly ResourceKey SupplierNoResults = ResourceKey.For("purchases.quick.supplier.no_results");
    /// <summary>
    /// PickerClear's string lives under "supplier." as "supplier.clear", and Labels lists it as
    /// "picker_clear", so field, string and label name all differ.
    /// </summary>
    public static readonly ResourceKey PickerClear = ResourceKey.For("purchases.quick.supplier.clear");
    /// <summary>
    /// SupplierTerms and AccountBalance below have no Labels entries, unlike the field keys around
    /// them.
    /// </summary>
    public static readonly ResourceKey SupplierTerms = ResourceKey.For("purchases.quick.supplier.terms");
    /// <summary>
    /// FieldBill shares its name with a returns key built from "purchases.returns.field_bill"; here
    /// the string is "purchases.quick.field.bill".
    /// </summary>
    public static readonly ResourceKey FieldBill = ResourceKey.For("purchases.quick.field.bill");
    public static readonly ResourceKey FieldPaid = ResourceKey.For("purchases.quick.field.paid");
    public static readonly ResourceKey PaidHint = ResourceKey.For("purchases.quick.paid.hint");
    public static readonly ResourceKey FieldHow = ResourceKey.For("purchases.quick.field.how");
    public static readonly ResourceKey FieldAccount = ResourceKey.For("purchases.quick.field.account");
    public static readonly ResourceKey AccountBalance = ResourceKey.For("purchases.quick.account.balance");
    /// <summary>
    /// NoMethod's string is the flat "no_method" directly under the prefix, with no segment such as
    /// "field." or "v.".
    /// </summary>
    public static readonly ResourceKey NoMethod = ResourceKey.For("purchases.quick.no_method");
    public static readonly ResourceKey Save = ResourceKey.For("purchases.quick.save");
    public static readonly ResourceKey Cancel = ResourceKey.For("purchases.quick.cancel");
    /// <summary>
    /// KeyEscape, like Save and Cancel above, repeats a field name from PurchaseReturnsStringKeys
    /// with a different string, so a bare name depends on which class is in scope.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("purchases.quick.key.escape");
    /// <summary>
    /// KeyEnter has no counterpart in the returns keys; it and KeyEscape both appear in Labels as
    /// "key_enter" and "key_escape".
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("purchases.quick.key.enter");

    // ----- The plain sentence -----

    public static readonly ResourceKey SupplierFallback = ResourceKey.For("purchases.quick.sentence.supplier_fallback");
    /// <summary>
    /// None of the sentence keys, from SupplierFallback down to SentenceBasicPaid, has a Labels
    /// entry.
    /// </summary>
    public static readonly ResourceKey AddsProducts = ResourceKey.For("purchases.quick.sentence.adds_products");
    public static readonly ResourceKey HowCash = ResourceKey.For("purchases.quick.sentence.how_cash");
    /// <summary>
    /// Each How key has a Plain partner whose string adds "_plain"; HowCash and HowOther each come
    /// in both forms, making four separate keys.
    /// </summary>
    public static readonly ResourceKey HowCashPlain = ResourceKey.For("purchases.quick.sentence.how_cash_plain");
    public static readonly ResourceKey HowOther = ResourceKey.For("purchases.quick.sentence.how_other");
    public static readonly ResourceKey HowOtherPlain = ResourceKey.For("purchases.quick.sentence.how_other_plain");
    public static readonly ResourceKey SentencePaidAll = ResourceKey.For("purchases.quick.sentence.paid_all");
    public static readonly ResourceKey SentencePaidPart = ResourceKey.For("purchases.quick.sentence.paid_part");
    /// <summary>
    /// SentencePaidAll, SentencePaidPart and SentencePaidNone are three distinct keys sharing the
    /// "sentence.paid_" stem.
    /// </summary>
    public static readonly ResourceKey SentencePaidNone = ResourceKey.For("purchases.quick.sentence.paid_none");
    public static readonly ResourceKey SentenceBasic = ResourceKey.For("purchases.quick.sentence.basic");
    public static readonly ResourceKey SentenceBasicPaid = ResourceKey.For("purchases.quick.sentence.basic_paid");

    // ----- The new-product layer -----

    public static readonly ResourceKey NpTitle = ResourceKey.For("purchases.quick.np.title");
    /// <summary>
    /// NpIntro is left out of Labels although NcIntro, the matching key of the new-customer layer,
    /// is listed as "nc_intro".
    /// </summary>
    public static readonly ResourceKey NpIntro = ResourceKey.For("purchases.quick.np.intro");
    public static readonly ResourceKey NpName = ResourceKey.For("purchases.quick.np.name");
    public static readonly ResourceKey NpUnit = ResourceKey.For("purchases.quick.np.unit");
    public static readonly ResourceKey NpPrice = ResourceKey.For("purchases.quick.np.price");
    public static readonly ResourceKey NpNote = ResourceKey.For("purchases.quick.np.note");
    public static readonly ResourceKey NpAdd = ResourceKey.For("purchases.quick.np.add");
    /// <summary>
    /// The "np.v_" keys, NpVName through NpVFailed, have no Labels entries; the same holds for the
    /// "nc.v_" keys further down.
    /// </summary>
    public static readonly ResourceKey NpVName = ResourceKey.For("purchases.quick.np.v_name");
    public static readonly ResourceKey NpVPrice = ResourceKey.For("purchases.quick.np.v_price");
    public static readonly ResourceKey NpVTaken = ResourceKey.For("purchases.quick.np.v_taken");
    public static readonly ResourceKey NpVDenied = ResourceKey.For("purchases.quick.np.v_denied");
    public static readonly ResourceKey NpVUnit = ResourceKey.For("purchases.quick.np.v_unit");
    public static readonly ResourceKey NpVFailed = ResourceKey.For("purchases.quick.np.v_failed");

    // ----- The new-product layer: create mode -----

    public static readonly ResourceKey NpTitleCreate = ResourceKey.For("purchases.quick.np.title_new");
    /// <summary>
    /// Like NpTitleCreate above, whose string is "np.title_new", NpIntroCreate says Create in the
    /// field but "new" in the string; neither is in Labels.
    /// </summary>
    public static readonly ResourceKey NpIntroCreate = ResourceKey.For("purchases.quick.np.intro_new");
    public static readonly ResourceKey NpKind = ResourceKey.For("purchases.quick.np.kind");
    /// <summary>
    /// NpKindStocked and NpKindNonStocked nest one dot below NpKind's "np.kind"; Labels lists
    /// NpKind as "np_kind" but neither of these two.
    /// </summary>
    public static readonly ResourceKey NpKindStocked = ResourceKey.For("purchases.quick.np.kind.stocked");
    public static readonly ResourceKey NpKindNonStocked = ResourceKey.For("purchases.quick.np.kind.non_stocked");
    public static readonly ResourceKey NpSerial = ResourceKey.For("purchases.quick.np.serial");
    /// <summary>
    /// NpSerialHint uses a dot, "np.serial.hint", while its Labels name is "np_serial_hint".
    /// </summary>
    public static readonly ResourceKey NpSerialHint = ResourceKey.For("purchases.quick.np.serial.hint");
    public static readonly ResourceKey NpWarranty = ResourceKey.For("purchases.quick.np.warranty");
    /// <summary>
    /// NpWarrantyOptional's string keeps the warranty segment, "np.warranty.optional", but its
    /// Labels name is the shorter "np_optional".
    /// </summary>
    public static readonly ResourceKey NpWarrantyOptional = ResourceKey.For("purchases.quick.np.warranty.optional");
    public static readonly ResourceKey NpWarrantyAdd = ResourceKey.For("purchases.quick.np.warranty.add");
    public static readonly ResourceKey NpWarrantyNote = ResourceKey.For("purchases.quick.np.warranty.note");

    // ----- Creating a product on the spot -----

    public static readonly ResourceKey AddProduct = ResourceKey.For("purchases.quick.product.add");
    /// <summary>
    /// CreateProduct's string reverses the field's word order, "product.create", as AddProduct does
    /// with "product.add"; Labels uses the field order, "create_product" and "add_product".
    /// </summary>
    public static readonly ResourceKey CreateProduct = ResourceKey.For("purchases.quick.product.create");
    public static readonly ResourceKey CreateProductHint = ResourceKey.For("purchases.quick.product.create.hint");
    /// <summary>
    /// AddCustomer's string sits under "supplier." as "supplier.add_customer", not under the "nc."
    /// segment used by the new-customer keys below.
    /// </summary>
    public static readonly ResourceKey AddCustomer = ResourceKey.For("purchases.quick.supplier.add_customer");

    // ----- Creating a customer on the spot (the seller-is-a-customer catch) -----

    public static readonly ResourceKey NcTitle = ResourceKey.For("purchases.quick.nc.title");
    public static readonly ResourceKey NcIntro = ResourceKey.For("purchases.quick.nc.intro");
    public static readonly ResourceKey NcName = ResourceKey.For("purchases.quick.nc.name");
    public static readonly ResourceKey NcPhone = ResourceKey.For("purchases.quick.nc.phone");
    public static readonly ResourceKey NcNote = ResourceKey.For("purchases.quick.nc.note");
    public static readonly ResourceKey NcAdd = ResourceKey.For("purchases.quick.nc.add");
    public static readonly ResourceKey NcVName = ResourceKey.For("purchases.quick.nc.v_name");
    public static readonly ResourceKey NcVPhoneTaken = ResourceKey.For("purchases.quick.nc.v_phone_taken");
    public static readonly ResourceKey NcVDenied = ResourceKey.For("purchases.quick.nc.v_denied");
    public static readonly ResourceKey NcVFailed = ResourceKey.For("purchases.quick.nc.v_failed");

    // ----- Validation and refusals -----

    public static readonly ResourceKey VDenied = ResourceKey.For("purchases.quick.v.denied");
    /// <summary>
    /// None of the "v." validation keys from VDenied to VOther, nor the VCnic and VSeller keys
    /// further down, appears in Labels.
    /// </summary>
    public static readonly ResourceKey VSupplierRequired = ResourceKey.For("purchases.quick.v.supplier_required");
    public static readonly ResourceKey VUnknownSupplier = ResourceKey.For("purchases.quick.v.unknown_supplier");
    public static readonly ResourceKey VNoLines = ResourceKey.For("purchases.quick.v.no_lines");
    public static readonly ResourceKey VFixLines = ResourceKey.For("purchases.quick.v.fix_lines");
    public static readonly ResourceKey VQuantity = ResourceKey.For("purchases.quick.v.quantity");
    public static readonly ResourceKey VPaidInvalid = ResourceKey.For("purchases.quick.v.paid_invalid");
    public static readonly ResourceKey VPaidExceeds = ResourceKey.For("purchases.quick.v.paid_exceeds");
    public static readonly ResourceKey VExceedsDrawer = ResourceKey.For("purchases.quick.v.exceeds_drawer");
    public static readonly ResourceKey VInsufficient = ResourceKey.For("purchases.quick.v.insufficient");
    public static readonly ResourceKey VDrawer = ResourceKey.For("purchases.quick.v.drawer");
    public static readonly ResourceKey VNoSeries = ResourceKey.For("purchases.quick.v.no_series");
    public static readonly ResourceKey VSerial = ResourceKey.For("purchases.quick.v.serial");
    public static readonly ResourceKey VNotStocked = ResourceKey.For("purchases.quick.v.not_stocked");
    public static readonly ResourceKey VLotExpiry = ResourceKey.For("purchases.quick.v.lot_expiry");
    public static readonly ResourceKey VUnknownProduct = ResourceKey.For("purchases.quick.v.unknown_product");
    public static readonly ResourceKey VNotCoordinator = ResourceKey.For("purchases.quick.v.not_coordinator");
    /// <summary>
    /// VOther is the last validation key, under "v.other"; PurchaseReturnsStringKeys likewise ends
    /// its refusal set with an Other key, RefusedOther.
    /// </summary>
    public static readonly ResourceKey VOther = ResourceKey.For("purchases.quick.v.other");

    // ----- Done -----

    public static readonly ResourceKey DoneTitle = ResourceKey.For("purchases.quick.done.title");
    /// <summary>
    /// DoneWritten is in Labels as "done_written", together with the title, the three Label keys
    /// and DoneAnother, DoneOpenBill and DoneOpenReceipt.
    /// </summary>
    public static readonly ResourceKey DoneWritten = ResourceKey.For("purchases.quick.done.written");
    public static readonly ResourceKey DoneReceiptLabel = ResourceKey.For("purchases.quick.done.receipt_label");
    public static readonly ResourceKey DoneBillLabel = ResourceKey.For("purchases.quick.done.bill_label");
    public static readonly ResourceKey DonePaymentLabel = ResourceKey.For("purchases.quick.done.payment_label");
    /// <summary>
    /// DoneAdded, DoneOwe, DoneClear and DoneTheyOwe have no Labels entries, nor do the credit,
    /// duplicate and replayed keys.
    /// </summary>
    public static readonly ResourceKey DoneAdded = ResourceKey.For("purchases.quick.done.added");
    public static readonly ResourceKey DoneOwe = ResourceKey.For("purchases.quick.done.owe");
    public static readonly ResourceKey DoneClear = ResourceKey.For("purchases.quick.done.clear");
    public static readonly ResourceKey DoneTheyOwe = ResourceKey.For("purchases.quick.done.they_owe");
    /// <summary>
    /// CreditTick sits among the done keys, but its string is the flat "credit_tick" with no
    /// "done." segment, unlike CreditNotApplied below with "done.credit_not_applied".
    /// </summary>
    public static readonly ResourceKey CreditTick = ResourceKey.For("purchases.quick.credit_tick");
    public static readonly ResourceKey DoneCredit = ResourceKey.For("purchases.quick.done.credit");
    public static readonly ResourceKey CreditNotApplied = ResourceKey.For("purchases.quick.done.credit_not_applied");
    public static readonly ResourceKey DoneDuplicate = ResourceKey.For("purchases.quick.done.duplicate");
    public static readonly ResourceKey DoneAnother = ResourceKey.For("purchases.quick.done.another");
    public static readonly ResourceKey DoneOpenBill = ResourceKey.For("purchases.quick.done.open_bill");
    /// <summary>
    /// DoneOpenReceipt is the last done key that Labels lists; DoneReplayed, declared later, is not
    /// listed.
    /// </summary>
    public static readonly ResourceKey DoneOpenReceipt = ResourceKey.For("purchases.quick.done.open_receipt");

    // ----- The seller-is-a-customer catch -----

    public static readonly ResourceKey SellerCustomer = ResourceKey.For("purchases.quick.seller.customer");
    /// <summary>
    /// SellerSupplier has no Labels entry, while SellerCustomer above and SellerBecomes below are
    /// listed as "seller_customer" and "seller_becomes".
    /// </summary>
    public static readonly ResourceKey SellerSupplier = ResourceKey.For("purchases.quick.seller.supplier");
    public static readonly ResourceKey SellerBecomes = ResourceKey.For("purchases.quick.seller.becomes");
    /// <summary>
    /// FieldCnic's string reuses the "field." segment shared with FieldFrom, FieldBill and the
    /// others, and its hint key CnicHint uses "cnic.hint".
    /// </summary>
    public static readonly ResourceKey FieldCnic = ResourceKey.For("purchases.quick.field.cnic");
    public static readonly ResourceKey CnicHint = ResourceKey.For("purchases.quick.cnic.hint");
    public static readonly ResourceKey VCnic = ResourceKey.For("purchases.quick.v.cnic");
    public static readonly ResourceKey VSeller = ResourceKey.For("purchases.quick.v.seller");
    public static readonly ResourceKey FieldAddress = ResourceKey.For("purchases.quick.field.address");
    public static readonly ResourceKey AddressHint = ResourceKey.For("purchases.quick.address.hint");
    /// <summary>
    /// SellerOwns is flat, "seller_owns", rather than dotted like "seller.customer", and so is
    /// SellerOwnsNote with "seller_owns_note".
    /// </summary>
    public static readonly ResourceKey SellerOwns = ResourceKey.For("purchases.quick.seller_owns");
    /// <summary>
    /// SellerDevicesNote is also flat, "seller_devices_note"; it is in Labels, while SellerOwnsNote
    /// is not.
    /// </summary>
    public static readonly ResourceKey SellerDevicesNote = ResourceKey.For("purchases.quick.seller_devices_note");
    public static readonly ResourceKey VCnicRequired = ResourceKey.For("purchases.quick.v.cnic_required");
    public static readonly ResourceKey VSellerPhone = ResourceKey.For("purchases.quick.v.seller_phone");
    public static readonly ResourceKey VSellerOwns = ResourceKey.For("purchases.quick.v.seller_owns");
    public static readonly ResourceKey VSellerDetails = ResourceKey.For("purchases.quick.v.seller_details");
    public static readonly ResourceKey SellerOwnsNote = ResourceKey.For("purchases.quick.seller_owns_note");
    /// <summary>
    /// KnownHeld and KnownOnPurchase sit under "known." and have no Labels entries.
    /// </summary>
    public static readonly ResourceKey KnownHeld = ResourceKey.For("purchases.quick.known.held");
    public static readonly ResourceKey KnownOnPurchase = ResourceKey.For("purchases.quick.known.on_purchase");

    /// <summary>
    /// DoneReplayed is declared apart from the other done keys yet its string, "done.replayed",
    /// uses the same "done." segment; a field's position matters only relative to Labels.
    /// </summary>
    public static readonly ResourceKey DoneReplayed = ResourceKey.For("purchases.quick.done.replayed");

    /// <summary>
    /// PayOption's string is flat, "pay_option", directly under the prefix, and it has no Labels
    /// entry.
    /// </summary>
    public static readonly ResourceKey PayOption = ResourceKey.For("purchases.quick.pay_option");

    // ----- The scan flows -----

    public static readonly ResourceKey ScanModeLabel = ResourceKey.For("purchases.quick.scan_mode.label");
    /// <summary>
    /// Of the five scan_mode keys only ScanModeLabel is in Labels; Steps, Keep and their two Hint
    /// keys are not.
    /// </summary>
    public static readonly ResourceKey ScanModeSteps = ResourceKey.For("purchases.quick.scan_mode.steps");
    public static readonly ResourceKey ScanModeKeep = ResourceKey.For("purchases.quick.scan_mode.keep");
    public static readonly ResourceKey ScanModeStepsHint = ResourceKey.For("purchases.quick.scan_mode.steps_hint");
    /// <summary>
    /// ScanModeKeepHint is the last field before Labels; any new field that Labels is to read must
    /// be declared above it, because a static initialiser placed later has not run when Labels is
    /// built and Labels would store the field's default value instead (null if ResourceKey is a
    /// reference type).
    /// </summary>
    public static readonly ResourceKey ScanModeKeepHint = ResourceKey.For("purchases.quick.scan_mode.keep_hint");

    /// <summary>The label keys this screen's view uses, looked up by the
    /// string name the view gives each label.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["title"] = Title,
        ["aside"] = Aside,
        ["card_what"] = CardWhat,
        ["card_what_hint"] = CardWhatHint,
        ["scan_placeholder"] = ScanPlaceholder,
        ["scan_name"] = ScanName,
        ["scan_clear"] = ScanClear,
        ["scan_choose"] = ScanChoose,
        ["scan_mode_label"] = ScanModeLabel,
        ["scan_truncated"] = ScanTruncated,
        ["head_product"] = HeadProduct,
        ["head_many"] = HeadMany,
        ["head_cost"] = HeadCost,
        ["head_total"] = HeadTotal,
        ["remove"] = Remove,
        ["grid_empty"] = GridEmpty,
        ["summary_lines"] = SummaryLines,
        ["summary_pieces"] = SummaryPieces,
        ["summary_total"] = SummaryTotal,
        ["badge_new"] = BadgeNew,
        ["card_who"] = CardWho,
        ["field_from"] = FieldFrom,
        ["supplier_placeholder"] = SupplierPlaceholder,
        ["supplier_no_results"] = SupplierNoResults,
        ["picker_clear"] = PickerClear,
        ["seller_customer"] = SellerCustomer,
        ["seller_becomes"] = SellerBecomes,
        ["field_cnic"] = FieldCnic,
        ["cnic_hint"] = CnicHint,
        ["field_address"] = FieldAddress,
        ["address_hint"] = AddressHint,
        ["seller_owns"] = SellerOwns,
        ["seller_devices_note"] = SellerDevicesNote,
        ["field_bill"] = FieldBill,
        ["field_paid"] = FieldPaid,
        ["paid_hint"] = PaidHint,
        ["field_how"] = FieldHow,
        ["field_account"] = FieldAccount,
        ["no_method"] = NoMethod,
        ["save"] = Save,
        ["cancel"] = Cancel,
        ["key_escape"] = KeyEscape,
        ["key_enter"] = KeyEnter,
        ["np_title"] = NpTitle,
        ["np_name"] = NpName,
        ["np_unit"] = NpUnit,
        ["np_price"] = NpPrice,
        ["np_note"] = NpNote,
        ["np_add"] = NpAdd,
        ["np_kind"] = NpKind,
        ["np_serial"] = NpSerial,
        ["np_serial_hint"] = NpSerialHint,
        ["np_warranty"] = NpWarranty,
        ["np_optional"] = NpWarrantyOptional,
        ["np_warranty_add"] = NpWarrantyAdd,
        ["np_warranty_note"] = NpWarrantyNote,
        ["add_product"] = AddProduct,
        ["create_product"] = CreateProduct,
        ["create_product_hint"] = CreateProductHint,
        ["add_customer"] = AddCustomer,
        ["nc_title"] = NcTitle,
        ["nc_intro"] = NcIntro,
        ["nc_name"] = NcName,
        ["nc_phone"] = NcPhone,
        ["nc_note"] = NcNote,
        ["nc_add"] = NcAdd,
        ["done_title"] = DoneTitle,
        ["done_written"] = DoneWritten,
        ["done_receipt_label"] = DoneReceiptLabel,
        ["done_bill_label"] = DoneBillLabel,
        ["done_payment_label"] = DonePaymentLabel,
        ["done_another"] = DoneAnother,
        ["done_open_bill"] = DoneOpenBill,
        ["done_open_receipt"] = DoneOpenReceipt,
    };
}
