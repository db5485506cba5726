/*
 * Parses free search text into an inclusive day range, or null when nothing usable is given.
 */
using System.Globalization;
namespace TalroVia.Application.Sales;
public static class ReturnSearchDay {
    public const string RangeSeparator = "..";
    public static (DateOnly From, DateOnly To)? Parse(string? text) {
        string value = (text ?? string.Empty).Trim();
        if (value.Length == 0)
            return null;
        // With no separator the text names one day, returned as (day, day). With a separator both
        // sides must parse or the result is null, and a reversed pair is swapped so From never
        // exceeds To.
        int separator = value.IndexOf(RangeSeparator, StringComparison.Ordinal);
        if (separator < 0) {
            DateOnly? single = TryDay(value);
            return single is { } day ? (day, day) : null;
        }
        string start = value[..separator].Trim(), end = value[(separator + RangeSeparator.Length)..].Trim();
        return TryDay(start) is { } from && TryDay(end) is { } to ? from <= to ? (from, to) : (to, from) : null;
    }
    /// <summary>
    /// The strict yyyy-MM-dd form is tried first in invariant culture; only if that fails is the
    /// current culture's date format accepted.
    /// </summary>
    private static DateOnly? TryDay(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly exact) ? exact :
        DateOnly.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateOnly local) ? local : null;
}
