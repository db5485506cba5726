/*
 * Maps the numbering settings screen's labels, document types, reset periods, series faults and
 * warnings onto resource keys, so the screen looks its text up by key instead of holding the words
 * itself. Plain labels are static readonly keys. The four switch methods turn a document type,
 * fault, warning or reset period into one of those keys. Each switch names every case it supports
 * and throws ArgumentOutOfRangeException for anything else, so an enum member added without a key
 * fails loudly at lookup instead of rendering blank.
 */
using System;
using TalroVia.Application.Numbering;
using TalroVia.Core.Localisation;
using TalroVia.Core.Numbering;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the numbering settings screen reads: its labels, the document
/// types, the reset periods, and the text for every fault and warning.
/// </summary>
public static class NumberingStringKeys
{
    /// <summary>
    /// Keys here share the settings.numbering prefix, which keeps the screen's text together. The
    /// exceptions are the account transfer and staff document types further down.
    /// </summary>
    public static readonly ResourceKey Title =
        ResourceKey.For("settings.numbering.title"); // "Numbering"

    /// <summary>
    /// The {0} slot receives the list of token names that the preview leaves out, so a translation
    /// must keep the slot for the list to still appear.
    /// </summary>
    public static readonly ResourceKey TokenHelp =
        ResourceKey.For("settings.numbering.token-help"); // "Tokens, written {TOKEN} and left out of the preview because they cannot be tested yet: {0}."

    /// <summary>
    /// {0} takes the name of the document type that has no series yet.
    /// </summary>
    public static readonly ResourceKey NotConfigured =
        ResourceKey.For("settings.numbering.not-configured"); // "{0}: no series has been set up for this."

    public static readonly ResourceKey NextNumberLabel =
        ResourceKey.For("settings.numbering.next-number"); // "The next number"

    /// <summary>
    /// ScopeLabel heads the choice. The two scope keys below are lower-case phrases beginning with
    /// "the", so they read as the end of that label's sentence rather than as headings.
    /// </summary>
    public static readonly ResourceKey ScopeLabel =
        ResourceKey.For("settings.numbering.scope"); // "Where the count runs from"

    public static readonly ResourceKey ScopeBranch =
        ResourceKey.For("settings.numbering.scope.branch"); // "the branch"

    public static readonly ResourceKey ScopeRegister =
        ResourceKey.For("settings.numbering.scope.register"); // "the register"

    // The six fields.
    public static readonly ResourceKey FieldPrefix =
        ResourceKey.For("settings.numbering.field.prefix"); // "Prefix"

    public static readonly ResourceKey FieldSuffix =
        ResourceKey.For("settings.numbering.field.suffix"); // "Suffix"

    /// <summary>
    /// Width, start and step are the fields named by the PaddedWidthOutOfRange,
    /// StartingNumberNegative and IncrementTooSmall faults, which Fault turns into FaultWidth,
    /// FaultStart and FaultIncrement.
    /// </summary>
    public static readonly ResourceKey FieldWidth =
        ResourceKey.For("settings.numbering.field.width"); // "Minimum width"

    public static readonly ResourceKey FieldStart =
        ResourceKey.For("settings.numbering.field.start"); // "Start at"

    public static readonly ResourceKey FieldIncrement =
        ResourceKey.For("settings.numbering.field.increment"); // "Step by"

    /// <summary>
    /// Labels the reset choice; the option texts come from Reset, which maps each
    /// NumberingResetPeriod to one of the five Reset keys in this class.
    /// </summary>
    public static readonly ResourceKey FieldReset =
        ResourceKey.For("settings.numbering.field.reset"); // "When it counts up again"

    public static readonly ResourceKey PreviewLabel =
        ResourceKey.For("settings.numbering.preview"); // "Preview"

    public static readonly ResourceKey Save =
        ResourceKey.For("settings.numbering.save"); // "Save"

    public static readonly ResourceKey Edit =
        ResourceKey.For("settings.numbering.edit"); // "Edit"

    public static readonly ResourceKey Cancel =
        ResourceKey.For("settings.numbering.cancel"); // "Cancel"

    public static readonly ResourceKey Confirm =
        ResourceKey.For("settings.numbering.confirm"); // "Confirm the change"

    /// <summary>
    /// {0} is filled with the next number as it will be issued; for a next number shown as
    /// INV-0042, the message reads that the next number is now INV-0042.
    /// </summary>
    public static readonly ResourceKey Saved =
        ResourceKey.For("settings.numbering.saved"); // "Saved. The next number is now {0}, and nothing already issued has changed."

    public static readonly ResourceKey NoChange =
        ResourceKey.For("settings.numbering.no-change"); // "Nothing has changed."

    // The reset period, in the form's own words.
    public static readonly ResourceKey ResetNever =
        ResourceKey.For("settings.numbering.reset.never"); // "Never -- the count carries on"

    public static readonly ResourceKey ResetDaily =
        ResourceKey.For("settings.numbering.reset.daily"); // "Every day"

    public static readonly ResourceKey ResetMonthly =
        ResourceKey.For("settings.numbering.reset.monthly"); // "Every month"

    public static readonly ResourceKey ResetAnnually =
        ResourceKey.For("settings.numbering.reset.annually"); // "Every year"

    /// <summary>
    /// Kept apart from ResetAnnually because the enum has both Annually and FinancialYear. A bad
    /// financial year start is reported through the FinancialYearStartInvalid fault instead, which
    /// Fault turns into FaultFinancialYear.
    /// </summary>
    public static readonly ResourceKey ResetFinancialYear =
        ResourceKey.For("settings.numbering.reset.financial-year"); // "Every financial year"

    /// <summary>
    /// Each listed document type maps to exactly one key, one arm per member. Any value not listed,
    /// including an integer cast to NumberedDocumentType that names no member, throws rather than
    /// returning a key, so a new member needs both an arm here and a field below. The arms read
    /// fields declared further down. That works because no field initializer in this class calls
    /// the method, so by the time it runs every static field has been set in declaration order.
    /// </summary>
    public static ResourceKey DocumentType(NumberedDocumentType documentType) => documentType switch
    {
        NumberedDocumentType.SalesInvoice => DocumentTypeSalesInvoice,
        NumberedDocumentType.Receipt => DocumentTypeReceipt,
        NumberedDocumentType.SalesReturn => DocumentTypeSalesReturn,
        NumberedDocumentType.Exchange => DocumentTypeExchange,
        NumberedDocumentType.CreditNote => DocumentTypeCreditNote,
        NumberedDocumentType.DebitNote => DocumentTypeDebitNote,
        NumberedDocumentType.Quotation => DocumentTypeQuotation,
        NumberedDocumentType.Estimate => DocumentTypeEstimate,
        NumberedDocumentType.SalesOrder => DocumentTypeSalesOrder,
        NumberedDocumentType.DeliveryNote => DocumentTypeDeliveryNote,
        NumberedDocumentType.PurchaseOrder => DocumentTypePurchaseOrder,
        NumberedDocumentType.GoodsReceipt => DocumentTypeGoodsReceipt,
        NumberedDocumentType.PurchaseBill => DocumentTypePurchaseBill,
        NumberedDocumentType.PurchaseReturn => DocumentTypePurchaseReturn,
        NumberedDocumentType.CustomerPayment => DocumentTypeCustomerPayment,
        NumberedDocumentType.SupplierPayment => DocumentTypeSupplierPayment,
        NumberedDocumentType.Expense => DocumentTypeExpense,
        NumberedDocumentType.StockAdjustment => DocumentTypeStockAdjustment,
        NumberedDocumentType.StockTransfer => DocumentTypeStockTransfer,
        NumberedDocumentType.StockCount => DocumentTypeStockCount,
        NumberedDocumentType.RegisterSession => DocumentTypeRegisterSession,
        NumberedDocumentType.GiftCard => DocumentTypeGiftCard,
        NumberedDocumentType.AccountTransfer => DocumentTypeAccountTransfer,
        NumberedDocumentType.Payslip => DocumentTypePayslip,
        NumberedDocumentType.StaffPayment => DocumentTypeStaffPayment,
        NumberedDocumentType.StaffAdvance => DocumentTypeStaffAdvance,
        NumberedDocumentType.StaffLoan => DocumentTypeStaffLoan,
        NumberedDocumentType.CustomerRefund => DocumentTypeCustomerRefund,
        _ => throw new ArgumentOutOfRangeException(nameof(documentType), documentType,
            "A document type was added to NumberedDocumentType without a catalog entry. CFG-NUM-001 fixes the list at twenty-two; a row with no name would render blank on the settings screen."),
    };

    /// <summary>
    /// Turns a series fault into its message key, and the names do not always match:
    /// RegisterTokenWithoutRegisterScope gives FaultRegisterToken, and ResetPeriodIndistinguishable
    /// gives FaultPeriodIndistinguishable. A value with no arm, such as one meaning no fault,
    /// throws ArgumentOutOfRangeException, so callers must ask only about an actual fault.
    /// </summary>
    public static ResourceKey Fault(NumberingSeriesFault fault) => fault switch
    {
        NumberingSeriesFault.BranchCodeMissing => FaultBranchCodeMissing,
        NumberingSeriesFault.MalformedPrefix => FaultMalformedPrefix,
        NumberingSeriesFault.MalformedSuffix => FaultMalformedSuffix,
        NumberingSeriesFault.RegisterTokenWithoutRegisterScope => FaultRegisterToken,
        NumberingSeriesFault.PaddedWidthOutOfRange => FaultWidth,
        NumberingSeriesFault.StartingNumberNegative => FaultStart,
        NumberingSeriesFault.IncrementTooSmall => FaultIncrement,
        NumberingSeriesFault.ResetPeriodIndistinguishable => FaultPeriodIndistinguishable,
        NumberingSeriesFault.FinancialYearStartInvalid => FaultFinancialYear,
        NumberingSeriesFault.UnknownDocumentType => FaultDocumentType,
        NumberingSeriesFault.RegisterScopeInconsistent => FaultRegisterScope,
        NumberingSeriesFault.UnknownSeries => FaultUnknownSeries,
        _ => throw new ArgumentOutOfRangeException(nameof(fault), fault,
            "A fault was added to NumberingSeriesFault without catalog text, or None was asked to explain itself. A refusal a shopkeeper cannot read is an X-ERR-01 failure."),
    };

    /// <summary>
    /// Three warnings map to three keys. An unmapped warning throws, so no warning can reach the
    /// screen without its text existing.
    /// </summary>
    public static ResourceKey Warning(NumberingWarning warning) => warning switch
    {
        NumberingWarning.BranchScopedWithSeveralRegisters => WarningBranchScoped,
        NumberingWarning.ScopeChangeStartsANewCounter => WarningNewCounter,
        NumberingWarning.TaxRegimeConflict => WarningTaxRegime,
        _ => throw new ArgumentOutOfRangeException(nameof(warning), warning,
            "A warning was added to NumberingWarning without catalog text. X-CFM-01 requires the consequence to be STATED before the change, which an unresolvable key cannot do."),
    };

    /// <summary>
    /// Maps each of the five reset periods to its wording. An unmapped period throws, so a new
    /// period must gain a key above before the screen can name it.
    /// </summary>
    public static ResourceKey Reset(NumberingResetPeriod period) => period switch
    {
        NumberingResetPeriod.Never => ResetNever,
        NumberingResetPeriod.Daily => ResetDaily,
        NumberingResetPeriod.Monthly => ResetMonthly,
        NumberingResetPeriod.Annually => ResetAnnually,
        NumberingResetPeriod.FinancialYear => ResetFinancialYear,
        _ => throw new ArgumentOutOfRangeException(nameof(period), period,
            "A rule was added to NumberingResetPeriod without a catalog entry. CFG-NUM-004 requires the rule to be EXPLICIT, and a rule the screen cannot name is not one a business can choose deliberately."),
    };

    // Fault patterns.
    public static readonly ResourceKey FaultBranchCodeMissing =
        ResourceKey.For("settings.numbering.fault.branch-code-missing");

    /// <summary>
    /// Keys in this block have no English text beside them; each is picked by Fault from the
    /// fault's enum member.
    /// </summary>
    public static readonly ResourceKey FaultMalformedPrefix =
        ResourceKey.For("settings.numbering.fault.malformed-prefix");

    public static readonly ResourceKey FaultMalformedSuffix =
        ResourceKey.For("settings.numbering.fault.malformed-suffix");

    public static readonly ResourceKey FaultRegisterToken =
        ResourceKey.For("settings.numbering.fault.register-token");

    public static readonly ResourceKey FaultWidth =
        ResourceKey.For("settings.numbering.fault.width");

    public static readonly ResourceKey FaultStart =
        ResourceKey.For("settings.numbering.fault.start");

    public static readonly ResourceKey FaultIncrement =
        ResourceKey.For("settings.numbering.fault.increment");

    /// <summary>
    /// Picked for ResetPeriodIndistinguishable.
    /// </summary>
    public static readonly ResourceKey FaultPeriodIndistinguishable =
        ResourceKey.For("settings.numbering.fault.period-indistinguishable");

    /// <summary>
    /// Picked for FinancialYearStartInvalid. This is separate from the reset choice itself, whose
    /// FinancialYear option has its own text in ResetFinancialYear.
    /// </summary>
    public static readonly ResourceKey FaultFinancialYear =
        ResourceKey.For("settings.numbering.fault.financial-year");

    /// <summary>
    /// Paired with UnknownDocumentType in Fault.
    /// </summary>
    public static readonly ResourceKey FaultDocumentType =
        ResourceKey.For("settings.numbering.fault.document-type");

    /// <summary>
    /// Paired with RegisterScopeInconsistent, while FaultRegisterToken above covers a register
    /// token used without register scope.
    /// </summary>
    public static readonly ResourceKey FaultRegisterScope =
        ResourceKey.For("settings.numbering.fault.register-scope");

    /// <summary>
    /// Paired with UnknownSeries, the last arm before Fault's throwing default.
    /// </summary>
    public static readonly ResourceKey FaultUnknownSeries =
        ResourceKey.For("settings.numbering.fault.unknown-series");

    // Warnings.
    public static readonly ResourceKey WarningBranchScoped =
        ResourceKey.For("settings.numbering.warning.branch-scoped");

    /// <summary>
    /// WarningNewCounter is chosen for ScopeChangeStartsANewCounter, and WarningBranchScoped for
    /// BranchScopedWithSeveralRegisters.
    /// </summary>
    public static readonly ResourceKey WarningNewCounter =
        ResourceKey.For("settings.numbering.warning.new-counter");

    /// <summary>
    /// Chosen for TaxRegimeConflict, the third and last warning that Warning maps.
    /// </summary>
    public static readonly ResourceKey WarningTaxRegime =
        ResourceKey.For("settings.numbering.warning.tax-regime");

    // The document types.
    public static readonly ResourceKey DocumentTypeSalesInvoice =
        ResourceKey.For("settings.numbering.document-type.sales-invoice");

    /// <summary>
    /// Each document type field below backs one arm of DocumentType and follows its order, from
    /// sales invoice through customer refund.
    /// </summary>
    public static readonly ResourceKey DocumentTypeReceipt =
        ResourceKey.For("settings.numbering.document-type.receipt");

    public static readonly ResourceKey DocumentTypeSalesReturn =
        ResourceKey.For("settings.numbering.document-type.sales-return");

    public static readonly ResourceKey DocumentTypeExchange =
        ResourceKey.For("settings.numbering.document-type.exchange");

    public static readonly ResourceKey DocumentTypeCreditNote =
        ResourceKey.For("settings.numbering.document-type.credit-note");

    public static readonly ResourceKey DocumentTypeDebitNote =
        ResourceKey.For("settings.numbering.document-type.debit-note");

    public static readonly ResourceKey DocumentTypeQuotation =
        ResourceKey.For("settings.numbering.document-type.quotation");

    public static readonly ResourceKey DocumentTypeEstimate =
        ResourceKey.For("settings.numbering.document-type.estimate");

    public static readonly ResourceKey DocumentTypeSalesOrder =
        ResourceKey.For("settings.numbering.document-type.sales-order");

    public static readonly ResourceKey DocumentTypeDeliveryNote =
        ResourceKey.For("settings.numbering.document-type.delivery-note");

    public static readonly ResourceKey DocumentTypePurchaseOrder =
        ResourceKey.For("settings.numbering.document-type.purchase-order");

    public static readonly ResourceKey DocumentTypeGoodsReceipt =
        ResourceKey.For("settings.numbering.document-type.goods-receipt");

    public static readonly ResourceKey DocumentTypePurchaseBill =
        ResourceKey.For("settings.numbering.document-type.purchase-bill");

    public static readonly ResourceKey DocumentTypePurchaseReturn =
        ResourceKey.For("settings.numbering.document-type.purchase-return");

    public static readonly ResourceKey DocumentTypeCustomerPayment =
        ResourceKey.For("settings.numbering.document-type.customer-payment");

    public static readonly ResourceKey DocumentTypeSupplierPayment =
        ResourceKey.For("settings.numbering.document-type.supplier-payment");

    public static readonly ResourceKey DocumentTypeExpense =
        ResourceKey.For("settings.numbering.document-type.expense");

    public static readonly ResourceKey DocumentTypeStockAdjustment =
        ResourceKey.For("settings.numbering.document-type.stock-adjustment");

    public static readonly ResourceKey DocumentTypeStockTransfer =
        ResourceKey.For("settings.numbering.document-type.stock-transfer");

    public static readonly ResourceKey DocumentTypeStockCount =
        ResourceKey.For("settings.numbering.document-type.stock-count");

    public static readonly ResourceKey DocumentTypeRegisterSession =
        ResourceKey.For("settings.numbering.document-type.register-session");

    public static readonly ResourceKey DocumentTypeGiftCard =
        ResourceKey.For("settings.numbering.document-type.gift-card");

    /// <summary>
    /// This key sits outside the settings.numbering prefix, under money.transfers, so it shares one
    /// text entry with any other reader of that key; renaming it there changes this label too.
    /// </summary>
    public static readonly ResourceKey DocumentTypeAccountTransfer =
        ResourceKey.For("money.transfers.document-type");

    // Staff documents are numbered streams now, so the setting
    // screen names their type rather than calling them out of range.
    public static readonly ResourceKey DocumentTypePayslip =
        ResourceKey.For("staff.menu.document-type.payslip");

    /// <summary>
    /// Like the payslip key above, the staff document keys live under staff.menu, so their wording
    /// is shared with anything else that reads those keys.
    /// </summary>
    public static readonly ResourceKey DocumentTypeStaffPayment =
        ResourceKey.For("staff.menu.document-type.payment");

    public static readonly ResourceKey DocumentTypeStaffAdvance =
        ResourceKey.For("staff.menu.document-type.advance");

    public static readonly ResourceKey DocumentTypeStaffLoan =
        ResourceKey.For("staff.menu.document-type.loan");

    /// <summary>
    /// Customer refund returns to the settings.numbering prefix and is the last arm of
    /// DocumentType. Adding a type means a field here and an arm there, or DocumentType throws.
    /// </summary>
    public static readonly ResourceKey DocumentTypeCustomerRefund =
        ResourceKey.For("settings.numbering.document-type.customer-refund");
}
