using TalroVia.Application.Printing;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Words for a failed print. A sale that printed is done; one that did not is a fact the cashier has to see without the slip
/// becoming a modal (the sale is complete, the slip can be reprinted from its screen), so this is the line the workspace shows and nothing else.
/// </summary>
public static class PrintFailureText
{
    /// <summary>The business number the payment screen gives an order-to-kitchen ticket.</summary>
    public const string KitchenNumberPrefix = "KOT ";

    /// <summary>The line for a document whose paper came out wrong (the reason is a device fact; the subject is a sale or a void).</summary>
    public static string ForPrint(ILocaliser localiser, string businessNumber, PrintFailureReason reason)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(businessNumber);

        // The ticket carries the bare order number, so its failure has to own what it is.
        if (businessNumber.StartsWith(KitchenNumberPrefix, StringComparison.Ordinal))
        {
            // Stripping the prefix turns "KOT 42" into "42" for the order placeholder, since the
            // kitchen message names the ticket itself.
            return localiser.Text(PrintingStringKeys.KitchenPrintFailed, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["order"] = DocumentNumberText.Isolate(businessNumber[KitchenNumberPrefix.Length..]),
                ["reason"] = localiser.Text(Reason(reason)),
            });
        }

        // Sales, voids and anything without the kitchen prefix share the generic line, with the
        // whole number isolated so it cannot reorder the surrounding text.
        return localiser.Text(PrintingStringKeys.PrintFailed, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["document"] = DocumentNumberText.Isolate(businessNumber),
            ["reason"] = localiser.Text(Reason(reason)),
        });
    }

    /// <summary>The first line for the print queue store failing to open under the print centre.</summary>
    public static string ForQueue(ILocaliser localiser, PrintFailureReason reason)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        return localiser.Text(PrintingStringKeys.QueueFailed, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["reason"] = localiser.Text(Reason(reason)),
        });
    }

    /// <summary>The line for an attempt made to kick the drawer when it failed.</summary>
    public static string ForDrawer(ILocaliser localiser, PrintFailureReason reason)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // With no printer configured there is no drawer to kick, so that case gets its own message
        // instead of a device reason; every other reason collapses into one drawer failure line.
        return localiser.Text(reason == PrintFailureReason.NoPrinterConfigured
            ? PrintingStringKeys.NoDrawer
            : PrintingStringKeys.DrawerFailed);
    }

    /// <summary>The device state a printing line names.</summary>
    public static ResourceKey Reason(PrintFailureReason reason) => reason switch
    {
        PrintFailureReason.NoPrinterConfigured => PrintingStringKeys.ReasonNoPrinter,
        PrintFailureReason.OutOfPaper => PrintingStringKeys.ReasonOutOfPaper,
        PrintFailureReason.PrinterOffline => PrintingStringKeys.ReasonOffline,
        PrintFailureReason.Unreachable => PrintingStringKeys.ReasonUnreachable,
        PrintFailureReason.TimedOut => PrintingStringKeys.ReasonTimedOut,
        PrintFailureReason.DeviceFault => PrintingStringKeys.ReasonDeviceFault,
        PrintFailureReason.FallbackWriteFailed => PrintingStringKeys.ReasonFallbackWriteFailed,
        PrintFailureReason.QueueUnavailable => PrintingStringKeys.ReasonQueueUnavailable,
        PrintFailureReason.InUseByAnotherProgram => PrintingStringKeys.ReasonInUse,
        PrintFailureReason.HeldByWindows => PrintingStringKeys.ReasonHeldByWindows,
        PrintFailureReason.AmbiguousPrinter => PrintingStringKeys.ReasonAmbiguousPrinter,
        PrintFailureReason.DriverRejectsRawCommands => PrintingStringKeys.ReasonDriverRejectsRaw,
        PrintFailureReason.BluetoothOff => PrintingStringKeys.ReasonBluetoothOff,
        PrintFailureReason.BluetoothNotPaired => PrintingStringKeys.ReasonBluetoothNotPaired,
        PrintFailureReason.BluetoothNotReached => PrintingStringKeys.ReasonBluetoothNotReached,
        _ => PrintingStringKeys.ReasonUnknown,
    };
}
