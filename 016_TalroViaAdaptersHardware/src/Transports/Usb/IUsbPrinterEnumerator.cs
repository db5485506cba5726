namespace TalroVia.Adapters.Hardware.Transports.Usb;

/// <summary>
/// The attached printing-class USB devices.
/// </summary>
public interface IUsbPrinterEnumerator
{
    /// <summary>
    /// The list can be empty when no printer is attached.
    /// </summary>
    IReadOnlyList<AttachedUsbPrinter> Attached();
}
