/*
 * Hardware setup flows are None 0, the default, then AddPrinter 1 and Printer 2.
 */
namespace TalroVia.Presentation.Setup;

public enum HardwareFlow
{
    None = 0,

    AddPrinter,

    Printer
}
