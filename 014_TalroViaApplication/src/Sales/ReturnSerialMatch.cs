/*
 * Matches returned devices against sale history. A line counts as a device when it has a serial
 * number, and a presented code matches when, once trimmed, it exactly equals the serial or a
 * non-empty second IMEI.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.Returns)]
public static class ReturnSerialMatch
{
    public static bool IsDevice(SaleHistoryLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return line.SerialNo.Length > 0;
    }

    public static bool Matches(SaleHistoryLine line, string presented)
    {
        ArgumentNullException.ThrowIfNull(line);

        // A null code becomes empty and never matches. Only the presented code is trimmed, and the
        // ordinal comparison is case-sensitive.
        var code = (presented ?? string.Empty).Trim();
        return code.Length > 0
               && (string.Equals(code, line.SerialNo, StringComparison.Ordinal)
                   || (line.Imei2.Length > 0 && string.Equals(code, line.Imei2, StringComparison.Ordinal)));
    }
}
