using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What bringing up a sale-history reprint resolved to.
/// </summary>
public enum SaleReprintKind
{
    /// <summary>
    /// Zero is also the default value, so a default SaleReprintOutcome reports a missing sale.
    /// </summary>
    Missing = 0,
    Voided,
    NewVoucher,
    CreditReceipt,
    /// <summary>
    /// Members after the first take the next number in order, so inserting or reordering members
    /// here changes the stored values of the ones that follow.
    /// </summary>
    CreditSettled
}

/// <summary>
/// What bringing a sale-history reprint up resolved to: the kind, the copy
/// number and the printer the print would target.
/// </summary>
public readonly record struct SaleReprintOutcome(
    SaleReprintKind Kind,
    int CopyNumber = 0,
    string PrinterName = "");

/// <summary>
/// What starting a sale-history correction advanced to: the kind, and the
/// verdict the correction settled on.
/// </summary>
public readonly record struct SaleCorrectionStart(
    SaleCorrectionStartKind Kind,
    SaleCorrectionVerdict Verdict = default);

/// <summary>
/// How starting a sale-history correction ended.
/// </summary>
public enum SaleCorrectionStartKind
{
    /// <summary>
    /// Zero is also the default value, so a default SaleCorrectionStart asks for the void to run.
    /// </summary>
    RunVoid = 0,
    AlreadyVoided
}

/// <summary>
/// What one sale-history void advanced to: the kind, the verdict, the customer
/// and the credit involved, and a detail text.
/// </summary>
public readonly record struct SaleVoidResult(
    SaleVoidKind Kind,
    VoidVerdict Verdict = default,
    string CustomerName = "",
    TalroVia.Core.Monetary.Money? CreditHeld = null,
    string Detail = "");

/// <summary>
/// What one sale-history void advanced to.
/// </summary>
public enum SaleVoidKind
{
    /// <summary>
    /// Zero is also the default value, so a default SaleVoidResult reads as a completed void.
    /// </summary>
    Voided = 0,
    VoidedAndCreditReturned,
    DeletedVoucherLeftOnline,
    VoidNotAvailable,
    AlreadyVoided,
    Printed,
    ExpenseHasSettlements,
    SerialCaptureWorkflowNotAvailable,
    Refused,
}

/// <summary>
/// What opening one sale-history invoice action advanced to: the kind, the PDF
/// content, its file name and the copy number.
/// </summary>
public sealed record SaleInvoiceOutcome(
    SaleInvoiceKind Kind,
    byte[] Pdf = null,
    string FileName = "",
    int CopyNumber = 0);
