using System.Globalization;

namespace TalroVia.Application.Printing;

/// <summary>
/// The identity of a USB printer: its vendor, product, serial, bus/port location
/// and product name.
/// </summary>
/// <param name="VendorId">The USB vendor id.</param>
/// <param name="ProductId">The USB product id.</param>
/// <param name="Serial">The serial number, or <see cref="string.Empty"/> when none was read.</param>
/// <param name="Location">The bus/port location.</param>
/// <param name="ProductName">The product name.</param>
public sealed record UsbPrinterAddress(
    ushort VendorId,
    ushort ProductId,
    string Serial,
    string Location,
    string ProductName)
{
    /// <returns>
    /// The address as <c>vid=…;pid=…;sn=…;loc=…;name=…</c>, the ids in hex and the
    /// text parts escaped.
    /// </returns>
    public string Format()
    {
        // Invariant culture keeps the hex ids free of local formatting; escaping the text parts
        // stops a ';' or '=' in a serial, location or name from splitting the field on parse.
        return string.Create(CultureInfo.InvariantCulture, $"vid={VendorId:X4};pid={ProductId:X4};sn={Uri.EscapeDataString(Serial)};loc={Uri.EscapeDataString(Location)};name={Uri.EscapeDataString(ProductName)}");
    }

    /// <summary>Parses text written by <see cref="Format"/>.</summary>
    /// <remarks>
    /// <c>vid</c> and <c>pid</c> must be present and parse as hex; a missing
    /// <c>sn</c>, <c>loc</c> or <c>name</c> becomes <see cref="string.Empty"/>.
    /// </remarks>
    /// <param name="text">The format string.</param>
    /// <param name="address">The parsed address on success, otherwise null.</param>
    /// <returns>Whether the text parsed as a USB address.</returns>
    public static bool TryParse(string text, out UsbPrinterAddress? address)
    {
        ArgumentNullException.ThrowIfNull(text);

        address = null;
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty segments are skipped, so doubled or trailing semicolons are accepted.
        var segments = text.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            var at = segment.IndexOf('=', StringComparison.Ordinal);
            // A segment without '=' or with nothing before it fails the whole parse rather than
            // being skipped.
            if (at <= 0)
            {
                return false;
            }

            // Only the key is trimmed, and a repeated key keeps its last value; the value is
            // unescaped as Format escaped it.
            parts[segment[..at].Trim()] = Uri.UnescapeDataString(segment[(at + 1)..]);
        }

        // HexNumber allows no "0x" prefix, and a value above FFFF fails ushort parsing, so both
        // fail the parse.
        if (!parts.TryGetValue("vid", out var vendor) || !parts.TryGetValue("pid", out var product) || !ushort.TryParse(vendor, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var vid) || !ushort.TryParse(product, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var pid))
        {
            return false;
        }

        address = new UsbPrinterAddress(vid, pid, parts.GetValueOrDefault("sn", string.Empty), parts.GetValueOrDefault("loc", string.Empty), parts.GetValueOrDefault("name", string.Empty));
        return true;
    }

    /// <returns>Whether both addresses share the vendor and product id.</returns>
    public bool IsSameModel(UsbPrinterAddress other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Serial, location and name are ignored, so two units of one model on different ports
        // compare equal here.
        return VendorId == other.VendorId && ProductId == other.ProductId;
    }
}
