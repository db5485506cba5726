/*
 * Holds an installed Windows printer's name, driver and port, and classifies it by port.
 */
namespace TalroVia.Adapters.Hardware.Transports.Windows;

public sealed record InstalledWindowsPrinter(
    string Name,
    string DriverName,
    string PortName)
{
    /// <summary>
    /// An empty port, or one ending in a colon without a COM or LPT prefix, counts as virtual, so
    /// "FILE:" is virtual and "COM1:" is not.
    /// </summary>
    public bool IsVirtual => PortName.Length == 0 ||
        PortName.EndsWith(':') &&
        !PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
        !PortName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase);
}
