/*
 * Holds a Bluetooth printer's 48-bit address and display name, and converts them to and from a
 * semicolon-separated key=value text. Format writes the bt and name keys that TryParse reads back,
 * and EscapeDataString escapes ';' and '=', so a name survives the round trip.
 */
using System.Globalization;

namespace TalroVia.Application.Printing;

public sealed record BluetoothPrinterAddress(ulong Address, string Name)
{
    const ulong LargestAddress = 0xFFFF_FFFF_FFFF;

    /// <summary>
    /// Formats Address as 12 uppercase hex digits and joins the six two-digit pairs with colons, so
    /// 0x001A7DDA7113 shows as 00:1A:7D:DA:71:13.
    /// </summary>
    public string AddressText =>
        string.Join(':', Enumerable.Range(0, 6).Select(pair => Address.ToString("X12", CultureInfo.InvariantCulture).Substring(pair * 2, 2)));

    public string Format() => string.Create(CultureInfo.InvariantCulture, $"bt={Address:X12};name={Uri.EscapeDataString(Name)}");

    public static bool TryParse(string text, out BluetoothPrinterAddress? address)
    {
        ArgumentNullException.ThrowIfNull(text);
        address = null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.IndexOf('=', StringComparison.Ordinal);
            if (split <= 0)
                return false;
            values[part[..split].Trim()] = Uri.UnescapeDataString(part[(split + 1)..]);
        }
        if (!values.TryGetValue("bt", out var raw))
            return false;
        // Colon- or dash-separated forms are both accepted; after stripping, exactly 12 hex digits
        // that are not all zero must remain.
        var hex = raw.Replace(":", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal).Trim();
        if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number) || number > LargestAddress || number == 0)
            return false;
        address = new(number, values.GetValueOrDefault("name", string.Empty));
        return true;
    }
}
