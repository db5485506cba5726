namespace TalroVia.Adapters.Hardware.Transports.Usb;

/// <summary>The Win32 error codes the USB transport tells apart.</summary>
internal static class Win32Errors
{
    /// <summary>
    /// These values are the standard Windows system error codes.
    /// </summary>
    internal const int FileNotFound = 2;
    internal const int PathNotFound = 3;
    internal const int AccessDenied = 5;
    internal const int SharingViolation = 32;
    internal const int InvalidParameter = 87;
    /// <summary>
    /// Unlike the others, this code concerns the data type of a print job rather than the device.
    /// </summary>
    internal const int InvalidDatatype = 1804;
    internal const int DeviceNotConnected = 1167;
}
