/*
 * The kind of code on a receipt. Qr is zero, so an unset value reads as a QR code.
 */
namespace TalroVia.Application.Printing;

public enum ReceiptCodeKind
{
    Qr = 0,
    Barcode = 1,
}
