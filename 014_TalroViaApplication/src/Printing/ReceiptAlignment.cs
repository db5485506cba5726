/*
 * The line alignment passed to ReceiptTextPainter. It is numbered from one, so zero names none.
 */
namespace TalroVia.Application.Printing;

public enum ReceiptAlignment
{
    Left = 1,
    Centre = 2,
    Right = 3,
}
