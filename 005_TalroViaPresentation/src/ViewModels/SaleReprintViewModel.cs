using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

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
/// What opening one sale-history invoice action advanced to: the kind, the PDF
/// content, its file name and the copy number.
/// </summary>
public sealed record SaleInvoiceOutcome(
    SaleInvoiceKind Kind,
    byte[] Pdf = null,
    string FileName = "",
    int CopyNumber = 0);
