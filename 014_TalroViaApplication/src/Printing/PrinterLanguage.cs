/*
 * The printer command languages ESC/POS, TSPL and ZPL, numbered one to three.
 */
namespace TalroVia.Application.Printing;

public enum PrinterLanguage
{
    EscPos = 1,
    Tspl = 2,
    Zpl = 3,
}
