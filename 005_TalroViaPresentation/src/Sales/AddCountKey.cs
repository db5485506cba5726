/*
 * Key classes are Other 0, the default, then Printable 1 and Terminator 2.
 */
namespace TalroVia.Presentation.Sales;

public enum AddCountKey
{
    Other = 0,

    Printable,

    Terminator
}
