using System.Globalization;

using TalroVia.Core.Input;

namespace TalroVia.Core.Formatting;

/// <summary>
/// Parses a typed wall-clock time of day. It reads back what
/// <see cref="ValueFormat.TimeOf"/> and <see cref="ValueFormat.LocalTime"/> print.
/// </summary>
public static class TimeInput
{
    /// <summary>
    /// Reads what a person typed into a wall-clock time under the profile's clock rules. The clock is "h", "hh",
    /// "hmm" or "hhmm", or hours and minutes split by ':', '.' or a space, and may be followed by "am", "pm",
    /// "a" or "p", written with or without dots and spaces. With a part the hour must be 1 to 12. Without one
    /// the hour may be 0 to 23; under a twelve-hour clock it is taken only when it cannot be a twelve-hour
    /// hour: zero, 13 to 23, or written with a leading zero.
    /// </summary>
    public static bool TryParse(string text, FormatProfile profile, out TimeOnly time)
    {
        ArgumentNullException.ThrowIfNull(profile);
        time = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The part is a trailing run of letters, dots and spaces. Only the twelve-hour markers are accepted.
        string collapsed = InputText.Collapse(InputText.FoldDigits(text)).ToLowerInvariant();
        // The part is scanned back from the end, so digits stop the scan and a letter inside the
        // clock makes the whole run fail the marker check.
        int split = collapsed.Length;
        while (split > 0 && (char.IsAsciiLetter(collapsed[split - 1]) || collapsed[split - 1] is '.' or ' '))
        {
            split--;
        }

        // Dots and spaces inside the part are dropped, so "p.m." and "a m" match as "pm" and "am".
        string marker = collapsed[split..].Replace(" ", string.Empty, StringComparison.Ordinal).Replace(".", string.Empty, StringComparison.Ordinal);
        string body = collapsed[..split].Trim();
        if (marker is not ("" or "am" or "a" or "pm" or "p"))
        {
            return false;
        }

        // Null means no part was written. The clock then reads as a 24-hour hour below.
        bool? pm = marker.Length == 0 ? null : marker[0] == 'p';
        return TryParseClock(body, pm, profile.TwelveHourClock, out time);
    }

    private static bool TryParseClock(string clock, bool? pm, bool twelveHourClock, out TimeOnly time)
    {
        time = default;
        // Five characters hold "hh:mm". Seconds such as "12:30:00" are refused rather than cut
        // off.
        if (clock.Length == 0 || clock.Length > 5)
        {
            return false; // hh:mm at most
        }

        // hh and mm split on a separator. Without one, one or two digits are the hour alone, and longer input
        // ends in its two minute digits ("645" is 6:45).
        int split = clock.IndexOfAny([':', '.', ' ']);
        string hour, minute;
        if (split >= 0)
        {
            hour = clock[..split];
            minute = clock[(split + 1)..].Trim();
        }
        else if (clock.Length <= 2)
        {
            hour = clock;
            minute = "00";
        }
        else
        {
            // "1230" gives hour "12" and minute "30". "645" gives hour "6" and minute "45".
            hour = clock[..^2];
            minute = clock[^2..];
        }

        // A second separator leaves a non-digit in the minute, as in "1:2:3", so it fails here. A
        // single minute digit such as "9:5" fails the length check.
        if (hour.Length is > 2 or 0
            || minute.Length != 2 || !AllDigits(hour) || !AllDigits(minute))
        {
            return false;
        }

        int value = int.Parse(hour, NumberStyles.None, CultureInfo.InvariantCulture);
        int minutes = int.Parse(minute, NumberStyles.None, CultureInfo.InvariantCulture);
        if (minutes > 59)
        {
            return false;
        }

        if (pm is { } partOfDay)
        {
            // A 12-hour form carries its part; the hour reads 1-12 and takes it. An hour of zero or 13 and above
            // is the 24-hour clock met with a part it has no use for.
            if (value is < 1 or > 12)
            {
                return false;
            }

            // 12 folds to 0 before the part is added: "12am" is 0:00, "12pm" is 12:00 and "7pm" is
            // 19:00.
            value = value % 12 + (partOfDay ? 12 : 0);
        }
        else
        {
            if (value > 23)
            {
                return false;
            }

            // Only these forms can be 24-hour hours. "07" reads as 7:00 under a twelve-hour clock,
            // but a bare "7" is ambiguous.
            bool moment = value == 0 || value > 12 || (hour.Length == 2 && hour[0] == '0');
            if (twelveHourClock && !moment)
            {
                // The hour is refused, not guessed as morning, so the person must add a part.
                return false;
            }
        }

        time = new TimeOnly(value, minutes);
        return true;
    }

    private static bool AllDigits(string text)
    {
        foreach (char character in text)
        {
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }
}
