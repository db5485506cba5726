using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports.Usb;

/// <summary>
/// One printing-class USB device attached now: what it identifies itself as, and the port name a
/// spooler queue in front of it would name.
/// </summary>
/// <param name="Address">The device's identity, as a configured USB printer is addressed.</param>
/// <param name="PortName">The port name it is reached under (for example "USB001"), or <see cref="string.Empty"/> when it has none.</param>
/// <param name="DevicePath">The path the device is opened by for raw bytes.</param>
public sealed record AttachedUsbPrinter(UsbPrinterAddress Address, string PortName, string DevicePath = "");
