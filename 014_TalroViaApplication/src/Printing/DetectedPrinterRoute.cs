namespace TalroVia.Application.Printing;

/// <summary>
/// How a detected printer will be reached, and so what the configuration form should offer by default.
/// <para>
/// A single program communicates over one method per programming call, so a printer with two reachable paths still gets one
/// route here - the better one for raw printing. The USB VID/PID path beats a Windows queue, which beats Bluetooth: USB is
/// cabled, so it cannot be walked out of reach between sales; a Windows queue holds a written document until the printer
/// collects it; Bluetooth additionally depends on a phone application being installed.
/// </para>
/// </summary>
public enum DetectedPrinterRoute
{
    /// <summary>Plugged in - reached at the printer's own VID/PID, with no driver between the bytes and the hardware.</summary>
    Usb = 1,

    /// <summary>Installed in Windows - reached through the spooler.</summary>
    WindowsQueue = 2,

    /// <summary>Paired, and printing to its serial port - needs a phone application to have been installed.</summary>
    Bluetooth = 3,
}
