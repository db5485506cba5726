using System.Text.RegularExpressions;

namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>Reads a USB printer's vendor and product ids out of a Windows device path or instance id.</summary>
public static partial class UsbPrinterIdentifier
{
    /// <summary>The ids named by the first "VID_xxxx&amp;PID_xxxx" in <paramref name="text"/>; false when there is none.</summary>
    public static bool TryRead(string text, out ushort vendorId, out ushort productId)
    {
        ArgumentNullException.ThrowIfNull(text);
        vendorId = 0;
        productId = 0;
        // Device paths spell the ids in lower case, instance ids in upper case.
        var match = IdentityPattern().Match(text.ToUpperInvariant());
        if (!match.Success)
        {
            return false;
        }

        vendorId = Convert.ToUInt16(match.Groups["vid"].Value, 16);
        productId = Convert.ToUInt16(match.Groups["pid"].Value, 16);
        return true;
    }

    /// <summary>
    /// Finds "VID_xxxx&amp;PID_xxxx" anywhere in the text, with four hex digits of either case.
    /// </summary>
    [GeneratedRegex(@"VID_(?<vid>[0-9A-Fa-f]{4})&PID_(?<pid>[0-9A-Fa-f]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex IdentityPattern();
}
