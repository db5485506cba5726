/*
 * Builds one list of reachable printers from USB devices, paired Bluetooth devices whose class may
 * be a printer, and Windows spooler queues when a spooler is given, in that order. Each queue is
 * matched by port name, ignoring case, against the USB devices so it can point at the same device.
 * The survey also carries the Bluetooth radio state.
 */
using System.Linq;
using TalroVia.Adapters.Hardware.Transports.Bluetooth;
using TalroVia.Adapters.Hardware.Transports.Usb;
using TalroVia.Adapters.Hardware.Transports.Windows;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>
/// Lists every printer the machine can reach — one list the clerk picks from.
/// </summary>
public sealed class PrinterDiscovery : IPrinterDiscovery
{
    private readonly IUsbPrinterEnumerator usb;
    private readonly IBluetoothDirectory bluetooth;
    /// <summary>
    /// May be null, in which case Discover lists no queues.
    /// </summary>
    private readonly IWindowsSpooler? spooler;

    public PrinterDiscovery(IUsbPrinterEnumerator usb, IBluetoothDirectory bluetooth, IWindowsSpooler? spooler)
    {
        this.usb = usb;
        this.bluetooth = bluetooth;
        this.spooler = spooler;
    }

    public PrinterSurvey Discover()
    {
        // Read once and reused, both for the USB entries and for matching queues to devices below.
        var usbPrinters = usb.Attached();
        var radio = bluetooth.Survey();

        // Sized for the USB entries only; Bluetooth and queue entries grow the list past it.
        var found = new List<DetectedPrinter>(usbPrinters.Count);

        foreach (var attached in usbPrinters)
        {
            // An empty product name falls back to the formatted address, which is always the
            // endpoint.
            found.Add(new DetectedPrinter(
                DetectedPrinterRoute.Usb,
                DisplayName: attached.Address.ProductName.Length > 0 ? attached.Address.ProductName : attached.Address.Format(),
                Endpoint: attached.Address.Format(),
                PortName: attached.PortName,
                DriverName: string.Empty,
                IsVirtual: false,
                SameDeviceAs: null));
        }

        // Only paired devices are considered; the class filter drops ones that cannot be printers.
        foreach (var device in radio.Paired.Where(device => BluetoothDeviceClass.MayBePrinter(device.ClassOfDevice)))
        {
            found.Add(new DetectedPrinter(
                DetectedPrinterRoute.Bluetooth,
                DisplayName: device.Address.Name.Length > 0 ? device.Address.Name : device.Address.AddressText,
                Endpoint: device.Address.Format(),
                PortName: device.Address.AddressText,
                DriverName: string.Empty,
                IsVirtual: false,
                SameDeviceAs: null));
        }

        // A null spooler yields an empty sequence rather than throwing.
        foreach (var queue in spooler?.Queues() ?? [])
        {
            // A queue answers for the device behind it — the clerk chooses the device, not the queue.
            var behind = usbPrinters.FirstOrDefault(device =>
                device.PortName.Length > 0 &&
                string.Equals(device.PortName, queue.PortName, StringComparison.OrdinalIgnoreCase));

            // SameDeviceAs stays null when no USB device shares the queue's port.
            found.Add(new DetectedPrinter(
                DetectedPrinterRoute.WindowsQueue,
                DisplayName: queue.Name,
                Endpoint: queue.Name,
                PortName: queue.PortName,
                DriverName: queue.DriverName,
                IsVirtual: queue.IsVirtual,
                SameDeviceAs: behind?.Address.Format()));
        }

        // The radio flag comes from the same Bluetooth survey as the paired list.
        return new PrinterSurvey(found, radio.RadioOn);
    }
}
