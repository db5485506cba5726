/*
 * The transport an IReceiptPrinter reports as its Target. The numbers differ from
 * DetectedPrinterRoute, so convert by meaning, never by value.
 */
namespace TalroVia.Application.Printing;

public enum PrintTargetKind
{
    EscPosNetwork = 1,
    PdfFile = 2,
    EscPosUsb = 3,
    EscPosWindowsQueue = 4,
    EscPosBluetooth = 5,
}
