using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;

namespace TalroVia.Core.Formatting;

/// <summary>
/// The formatter's single front door: every number-shaped display and editable routes through here so
/// readings cannot drift. One formatter reads one <see cref="FormatProfile"/>, renders a reading in the
/// business clock (<see cref="TimeZone"/>), and parses locale-tolerantly. Today's
/// <see cref="ShippedDefaults"/> is one per host, seeded by the composition root.
/// </summary>
public sealed class ValueFormatter : IValueFormatter
{
    /// <summary>Composes over the frozen profile, business zone, calendar, and numerals.</summary>
    public ValueFormatter(
        FormatProfile profile,
        BusinessTimeZone timeZone,
        CalendarNames? calendar = null,
        NumeralWords? numerals = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(timeZone);
        Profile = profile;
        TimeZone = timeZone;
        // Omitted calendar and numerals default to English, so a formatter is always complete
        // after construction.
        Calendar = calendar ?? CalendarNames.English;
        Numerals = numerals ?? NumeralWords.English;
    }

    /// <summary>The host default, zone Asia/Karachi — the composition root seeds a per-host instance.</summary>
    public static ValueFormatter ShippedDefaults { get; } =
        new(FormatProfile.Default, BusinessTimeZone.Resolve("Asia/Karachi"));

    /// <summary>The profile every surface shows beside its frozen values.</summary>
    public FormatProfile Profile { get; private set; }

    /// <summary>The business clock dates and times render in.</summary>
    public BusinessTimeZone TimeZone { get; private set; }

    /// <summary>The frozen business calendar every date renders in, English when none is given.</summary>
    public CalendarNames Calendar { get; private set; }

    /// <summary>The frozen numeral words an amount in words renders in, English when none is given.</summary>
    public NumeralWords Numerals { get; private set; }

    /// <summary>Adopts another formatter's frozen profile, zone, calendar, and numerals wholesale, for sessions that follow a tenant ambience.</summary>
    public void Follow(ValueFormatter current)
    {
        // All four parts are replaced together so a session never mixes one tenant's profile with
        // another's zone or calendar.
        ArgumentNullException.ThrowIfNull(current);
        Profile = current.Profile;
        TimeZone = current.TimeZone;
        Calendar = current.Calendar;
        Numerals = current.Numerals;
    }

    /// <summary>An amount for display: currency symbol, decimals, grouping, separators, digits.</summary>
    public string Amount(Money amount) => ValueFormat.Amount(amount, Profile);

    /// <summary>The same amount in plain form, for a document line or a printer column.</summary>
    public string AmountPlain(Money amount) => ValueFormat.AmountPlain(amount, Profile);

    /// <summary>A measured quantity for display.</summary>
    public string Quantity(Quantity quantity) => ValueFormat.Quantity(quantity, Profile);

    /// <summary>The measured quantity in plain form, for forms, receipts, and exports.</summary>
    public string QuantityPlain(Quantity quantity) => ValueFormat.QuantityPlain(quantity, Profile);

    /// <summary>An editable amount: a neutral string the editor accepts, never a localized display string.</summary>
    public string Editable(Money amount) => ValueFormat.Editable(amount, Profile);

    /// <summary>An editable quantity: the same neutral editable string.</summary>
    public string Editable(Quantity quantity) => ValueFormat.Editable(quantity, Profile);

    /// <summary>A whole count for display.</summary>
    public string Count(long value) => ValueFormat.Count(value, Profile);

    /// <summary>A plain decimal, to at most the given number of decimals.</summary>
    public string Number(decimal value, int maximumDecimals) =>
        ValueFormat.Number(value, maximumDecimals, Profile);

    /// <summary>A fraction as a percentage.</summary>
    public string Percent(decimal fraction) => ValueFormat.Percent(fraction, Profile);

    /// <summary>An amount in words, in the frozen numeral words.</summary>
    public string? AmountInWords(Money amount) => Formatting.AmountInWords.Of(amount, Profile, Numerals);

    /// <summary>A date in the business clock and the frozen calendar.</summary>
    public string DateOf(DateTimeOffset instant) => ValueFormat.DateOf(instant, TimeZone, Profile, Calendar);

    /// <summary>A plain business day, no clock reading, in the profile pattern and calendar.</summary>
    public string BusinessDate(DateOnly day) => ValueFormat.BusinessDate(day, Profile, Calendar);

    /// <summary>A time in the business clock and the profile's clock style.</summary>
    public string TimeOf(DateTimeOffset instant) => ValueFormat.TimeOf(instant, TimeZone, Profile);

    /// <summary>A time already resolved into the business zone's wall clock, rendered in the profile's clock style.</summary>
    public string LocalTime(DateTimeOffset businessLocal) => ValueFormat.LocalTime(businessLocal, Profile);

    /// <summary>A date and time together in the business clock.</summary>
    public string DateAndTime(DateTimeOffset instant) =>
        ValueFormat.DateAndTime(instant, TimeZone, Profile, Calendar);

    /// <summary>A clock reading in the business clock, the profile and the calendar.
    /// <see cref="TimeOf"/> for the clock alone, <see cref="DateAndTime"/> for the dated timestamp.</summary>
    public string ClockReading(DateTimeOffset instant) =>
        ValueFormat.ClockReading(instant, TimeZone, Profile, Calendar);

    /// <summary>A countdown remainder.</summary>
    public string Countdown(TimeSpan remaining) => ValueFormat.Countdown(remaining, Profile);

    /// <summary>Parses typed amount text into <see cref="Money"/> at the profile currency; <c>false</c> when not an amount.</summary>
    public bool TryParseAmount(string text, out Money amount)
    {
        // Amount parsing always uses the profile currency; no currency can be passed in.
        amount = default;
        // Parsing must succeed before conversion, and an out-of-range value turns into false
        // instead of an exception.
        return NumericInput.TryParse(text, Profile, out var value) &&
               TryMoney(value, Profile.Currency, out amount);
    }

    /// <summary>Parses typed quantity text into a <see cref="Quantity"/> of the unit; <c>false</c> when not a quantity.</summary>
    public bool TryParseQuantity(string text, Unit unit, out Quantity quantity)
    {
        // Quantity is reset only after the null check, so a null unit throws rather than returning
        // false.
        ArgumentNullException.ThrowIfNull(unit);
        quantity = default;
        return NumericInput.TryParse(text, Profile, out var value) &&
               TryQuantity(value, unit, out quantity);
    }

    private static bool TryMoney(decimal value, Currency currency, out Money money)
    {
        // Only ArgumentOutOfRangeException is turned into false; any other failure from
        // Money.FromDecimal still propagates.
        try
        {
            money = Money.FromDecimal(value, currency);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            money = default;
            return false;
        }
    }

    private static bool TryQuantity(decimal value, Unit unit, out Quantity quantity)
    {
        try
        {
            // Fully qualified because the method named Quantity hides the type inside this class.
            quantity = Quantities.Quantity.FromDecimal(value, unit);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            quantity = default;
            return false;
        }
    }
}
