using TalroVia.Core.Editions;
using System.Buffers.Binary;
using System.Globalization;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// A tax rate read from a bulk edit file, and the provisional id it is held under until it
/// is matched to a real tax rate.
/// </summary>
[EditionFeature(Feature.Grid)]
public static class BulkEditTaxRate
{
    /// <remarks>
    /// Reads a non-negative percentage of at most <see cref="MaximumPercent"/> with no more
    /// than two decimal places. A rate that does not read returns false.
    /// </remarks>
    public static bool TryRead(string? text, out decimal percent)
    {
        percent = 0m;

        // Writing 5% is the same as writing 5.
        var body = (text ?? string.Empty).Trim().TrimEnd('%').Trim();
        // AllowDecimalPoint rejects signs, thousands separators and exponents, so "-1" fails to
        // parse before the range test runs. "12.5%" reads as 12.5. "12.345" and "100.01" are
        // refused.
        if (body.Length == 0
            || !decimal.TryParse(body, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)
            || value < 0m
            || value > MaximumPercent
            || decimal.Round(value, 2) != value)
            return false;

        percent = value;
        return true;
    }

    /// <remarks>
    /// The id is a fixed marker in the first eight bytes followed by the rate times a hundred,
    /// so the same rate always gives the same id, and <see cref="IsProvisional"/> can read the
    /// rate back from it.
    /// </remarks>
    public static Guid ProvisionalFor(decimal percent)
    {
        // The rate is scaled by a hundred, so 18.25 becomes 1825. Rates from TryRead have at most
        // two decimals, so the rounding changes nothing for them. The largest value, 10000, fits
        // an int.
        var paise = decimal.ToInt32(decimal.Round(percent * 100m, 0, MidpointRounding.AwayFromZero));

        var bytes = new byte[16];
        Marker.CopyTo(bytes, 0);
        // Bytes 8–11 hold the scaled rate. Bytes 12–15 stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), paise);

        return new Guid(bytes);
    }

    public static bool IsProvisional(Guid uid, out decimal percent)
    {
        percent = 0m;

        // ToByteArray gives back the same byte layout that new Guid(byte[]) took, so the marker
        // and rate sit where ProvisionalFor wrote them.
        var bytes = uid.ToByteArray();
        for (var index = 0; index < Marker.Length; index++)
            if (bytes[index] != Marker[index])
                return false;

        var paise = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        var ceiling = decimal.ToInt32(MaximumPercent * 100m);
        // An id that carries the marker but whose rate falls outside 0 to 10000 is not treated as
        // provisional. Bytes 12–15 are not checked.
        if (paise < 0 || paise > ceiling)
            return false;

        // 1825 reads back as 18.25.
        percent = paise / 100m;
        return true;
    }

    public const decimal MaximumPercent = 100m;

    private static readonly byte[] Marker = [0x53, 0x45, 0x4c, 0x4c, 0x59, 0x54, 0x58, 0x52];
}
