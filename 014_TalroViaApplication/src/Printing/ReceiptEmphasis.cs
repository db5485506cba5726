/*
 * The emphasis passed to ReceiptTextPainter. BoldDoubleHeight's 3 is Bold (1) OR DoubleHeight (2)
 * numerically.
 */
namespace TalroVia.Application.Printing;

public enum ReceiptEmphasis
{
    Normal = 0,
    Bold = 1,
    DoubleHeight = 2,
    BoldDoubleHeight = 3,
}
