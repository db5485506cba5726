namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// Reads a Bluetooth class of device the way printer discovery needs: could this device be a
/// printer at all.
/// </summary>
public static class BluetoothDeviceClass
{
    // The major device class sits in bits 8 to 12 of the class of device.
    private const uint MajorMask = 0x1F00;
    private const uint MajorMiscellaneous = 0x0000;
    private const uint MajorImaging = 0x0600;
    private const uint MajorUncategorised = 0x1F00;

    // Within the imaging class, bit 7 marks a printer.
    private const uint ImagingPrinter = 0x0080;

    /// <summary>
    /// True for an imaging device that says it prints, and for a device that names no class at
    /// all (miscellaneous or uncategorised), which is how many small receipt printers report
    /// themselves; false for phones, computers, audio and every other named class.
    /// </summary>
    public static bool MayBePrinter(uint classOfDevice) => (classOfDevice & MajorMask) switch
    {
        MajorImaging => (classOfDevice & ImagingPrinter) != 0,
        MajorMiscellaneous or MajorUncategorised => true,
        _ => false,
    };
}
