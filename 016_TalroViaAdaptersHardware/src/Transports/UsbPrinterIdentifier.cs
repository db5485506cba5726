using System.Text.RegularExpressions;

namespace TalroVia.Adapters.Hardware.Transports;

public static partial class UsbPrinterIdentifier
{
    /// <summary>
    /// Finds "VID_xxxx&amp;PID_xxxx" anywhere in the text, with four hex digits of either case.
    /// </summary>
    [GeneratedRegex(@"VID_(?<vid>[0-9A-Fa-f]{4})&PID_(?<pid>[0-9A-Fa-f]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex IdentityPattern();
}
