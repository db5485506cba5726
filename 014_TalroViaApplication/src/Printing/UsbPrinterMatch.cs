namespace TalroVia.Application.Printing;

/// <summary>
/// A matched USB printer: its resolution, the device, and whether it was found
/// on another port.
/// </summary>
/// <param name="Resolution">The matched printer's resolution.</param>
/// <param name="Device">The matched device.</param>
/// <param name="OnAnotherPort">Whether the match was found on another port.</param>
/// <typeparam name="TDevice">The device representation.</typeparam>
public readonly record struct UsbPrinterMatch<TDevice>(
    UsbPrinterResolution Resolution,
    TDevice Device,
    bool OnAnotherPort);
