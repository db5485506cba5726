using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;

namespace TalroVia.Core.Formatting;

/// <summary>
/// What a screen, a receipt or a report asks of the formatter: every number, amount, quantity,
/// date and time shown to a person, in one profile, one business clock and one calendar, so that
/// readings cannot drift between surfaces. <see cref="ValueFormatter"/> is the implementation.
/// </summary>
public interface IValueFormatter
{
    /// <summary>The profile values are written in.</summary>
    FormatProfile Profile { get; }

    /// <summary>The business clock dates and times are read in.</summary>
    BusinessTimeZone TimeZone { get; }

    /// <summary>The month and weekday names dates are written with.</summary>
    CalendarNames Calendar { get; }

    /// <summary>An amount for display, with its currency decoration.</summary>
    string Amount(Money amount);

    /// <summary>An amount without its currency decoration.</summary>
    string AmountPlain(Money amount);

    /// <summary>A measured quantity with its unit.</summary>
    string Quantity(Quantity quantity);

    /// <summary>A measured quantity without its unit.</summary>
    string QuantityPlain(Quantity quantity);

    /// <summary>The text an amount editor starts from: ungrouped, trailing zeros trimmed.</summary>
    string Editable(Money amount);

    /// <summary>The text a quantity editor starts from: ungrouped, trailing zeros trimmed.</summary>
    string Editable(Quantity quantity);

    /// <summary>A whole count.</summary>
    string Count(long value);

    /// <summary>A plain number to at most <paramref name="maximumDecimals"/> decimals, trailing zeros trimmed.</summary>
    string Number(decimal value, int maximumDecimals);

    /// <summary>A fraction of one as a percentage.</summary>
    string Percent(decimal fraction);

    /// <summary>An amount in words; <c>null</c> when the words cannot say it in the profile's currency.</summary>
    string? AmountInWords(Money amount);

    /// <summary>The business date of an instant.</summary>
    string DateOf(DateTimeOffset instant);

    /// <summary>A business day, with no clock reading.</summary>
    string BusinessDate(DateOnly day);

    /// <summary>The business clock's time of an instant.</summary>
    string TimeOf(DateTimeOffset instant);

    /// <summary>A time already in the business clock, shown as its clock alone.</summary>
    string LocalTime(DateTimeOffset businessLocal);

    /// <summary>The business date and time of an instant.</summary>
    string DateAndTime(DateTimeOffset instant);

    /// <summary>A countdown remainder.</summary>
    string Countdown(TimeSpan remaining);

    /// <summary>Reads typed amount text in the profile's currency; <c>false</c> when it is not an amount.</summary>
    bool TryParseAmount(string text, out Money amount);
}
