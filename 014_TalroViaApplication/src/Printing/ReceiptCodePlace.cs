/*
 * Where the receipt code is placed. End is zero and therefore the default.
 */
namespace TalroVia.Application.Printing;

public enum ReceiptCodePlace
{
    End = 0,
    WithNumber = 1,
}
