/*
 * Why a print attempt failed, written through IPrintJobStore.Record beside a PrintJobState. None
 * is zero and so the default. Three separate members tell apart Bluetooth being off, unpaired or
 * not reached.
 */
namespace TalroVia.Application.Printing;

public enum PrintFailureReason
{
    None = 0,
    NoPrinterConfigured = 1,
    OutOfPaper = 2,
    PrinterOffline = 3,
    Unreachable = 4,
    TimedOut = 5,
    DeviceFault = 6,
    FallbackWriteFailed = 7,
    Unknown = 8,
    QueueUnavailable = 9,
    InUseByAnotherProgram = 10,
    HeldByWindows = 11,
    AmbiguousPrinter = 12,
    DriverRejectsRawCommands = 13,
    BluetoothOff = 14,
    BluetoothNotPaired = 15,
    BluetoothNotReached = 16,
}
