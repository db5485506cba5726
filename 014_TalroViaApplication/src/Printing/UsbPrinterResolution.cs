namespace TalroVia.Application.Printing;

/// <summary>How a USB printer identity resolved at print time.</summary>
public enum UsbPrinterResolution
{
    /// <summary>Found now. The resolved path is in <see cref="PrinterResolution.UsbDevicePath"/> and is what the transport opens - it is never written back over the stored identity.</summary>
    Found = 1,

    /// <summary>No connected printer matches. Normal and frequent: printers get unplugged at the end of a shift.</summary>
    NotConnected = 2,

    /// <summary>More than one connected printer matches and nothing disambiguates - two printers of the same model on one vendor's hubs. Refused, and refused loudly, rather than printing on both.</summary>
    Ambiguous = 3,
}
