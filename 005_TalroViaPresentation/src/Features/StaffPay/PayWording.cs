using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using static TalroVia.Application.Input.InputRules;
using static TalroVia.Presentation.Localisation.StaffPaySharedStringKeys;
using CommandKeys = TalroVia.Presentation.Localisation.StaffPayStringKeys;
using Edition = TalroVia.Core.Editions.Feature;
using PayReadKeys = TalroVia.Presentation.Localisation.PayVerdictStringKeys;
using ResourceKey = TalroVia.Presentation.Localisation.ResourceKey;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The text the Pay page accumulates while it is open, formatted and tokenised in one place so
/// <c>PayContent.cs</c> only positions what it is handed: the key wording, the basis snippet, the
/// day header, the money text, the balance and the refusal message.
/// </summary>
/// <remarks>
/// Everything here depends only on the page services handed in, so the page file does not carry
/// <c>src/Presentation/Services</c>; everything leaves as a plain string or view model. The two
/// <see cref="TimeRule"/> and <see cref="DateRule"/> properties are configured rows the page
/// uses to leave the field on a bad reading and parse it back on each keystroke.
/// </remarks>
[EditionFeature(Edition.StaffPay)]
public sealed class PayWording
{
    private readonly StaffPayPageServices services;

    public PayWording(StaffPayPageServices services)
    {
        // Checked here because every member reads through these services; the rules and keys below
        // are built once from the profile as it stands at construction.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // Both readers take the formatter's profile, so typed times and dates follow the same
        // conventions the page shows amounts and days in.
        TimeRule = new TimeRule(services.Formatter.Profile);
        DateRule = Date(services.Formatter.Profile);
        Keys = new PageKeys(services.Localiser, null, SalesCommand.PageSave, SalesCommand.PageFind);
    }

    /// <summary>The page's key verbs and their wording words.</summary>
    public PageKeys Keys { get; }

    /// <summary>The configured time-of-day reader; the page parses a reason's time with it.</summary>
    public TimeRule TimeRule { get; }

    /// <summary>The configured date reader; the page parses a leave day with it.</summary>
    public IInputRule DateRule { get; }

    /// <summary>The formatter choke point the page renders every amount and day with.</summary>
    public IValueFormatter Formatter => services.Formatter;

    /// <summary>The escape key's displayed wording.</summary>
    public string EscapeKey => services.Localiser.Text(StringKeys.SalesKeyEscape);

    /// <summary>The displayed name of the save phase key; spoken during the reading too.</summary>
    public string SaveKey => Keys.Label(SalesCommand.PageSave);

    /// <summary>The displayed name of the find key.</summary>
    public string FindKey => Keys.Label(SalesCommand.PageFind);

    /// <summary>The resolved wording words, built once at page construction.</summary>
    public IReadOnlyDictionary<string, string> Words()
    {
        // Round-one labels come first; a round-two label with the same key then replaces the
        // round-one wording instead of throwing on the duplicate.
        var map = CommandKeys.Labels.ToDictionary(pair => pair.Key, pair => services.Localiser.Text(pair.Value));
        foreach (var pair in StaffPayRoundTwoStringKeys.Labels)
        {
            map[pair.Key] = services.Localiser.Text(pair.Value);
        }

        // Added after both label sets, so this entry always holds the localised time example even
        // if either set also uses the "time_example" key.
        map["time_example"] = services.Localiser.Text(TimeExample);
        return map;
    }

    /// <summary>The localised text for a key, supplying the named arguments it carries.</summary>
    public string Text(ResourceKey key, params (string Name, string Value)[] arguments) =>
        arguments.Length == 0 ? services.Localiser.Text(key) : services.Localiser.Text(key, Arguments(arguments));

    /// <summary>The localised count text a plural key carries, supplying its named arguments.</summary>
    public string Plural(ResourceKey key, int count, params (string Name, string Value)[] arguments) =>
        services.Localiser.Plural(key, count, Arguments(arguments));

    /// <summary>The money amount rendered by the one formatter, the decoration form.</summary>
    public string Money(Money amount) => StaffPayMoneyText.Amount(services.Formatter, amount);

    /// <summary>The money amount rendered by the one formatter, without its currency decoration.</summary>
    public string Plain(Money amount) => StaffPayMoneyText.Plain(services.Formatter, amount);

    /// <summary>The first word of a person's name, for a heading that speaks to them.</summary>
    public static string FirstName(string name) => AttendanceWording.FirstName(name);

    /// <summary>The short owner-daily-roster date, named weekday then day then name of month.</summary>
    public string ShortDate(DateOnly day) => Text(StaffAttendanceStringKeys.DateShort,
        ("weekday", services.Formatter.Calendar.ShortDays[(int)day.DayOfWeek]),
        ("day", services.Formatter.Count(day.Day)),
        ("month", services.Formatter.Calendar.ShortMonths[day.Month - 1]));

    /// <summary>The leave range, short, with a single day spelled once rather than twice.</summary>
    public string Range(DateOnly from, DateOnly to)
    {
        var calendar = services.Formatter.Calendar;
        var toMonth = calendar.ShortMonths[to.Month - 1];
        // Same month and year share one month name: 3 to 3 May reads "3 May", 3 to 9 May reads
        // "3–9 May". A range across a year boundary with the same month, such as 3 May one year to
        // 9 May the next, falls to the long form and shows no year.
        if (from.Year == to.Year && from.Month == to.Month)
        {
            return from == to
                ? $"{services.Formatter.Count(from.Day)} {toMonth}"
                : $"{services.Formatter.Count(from.Day)}–{services.Formatter.Count(to.Day)} {toMonth}";
        }

        // Differing months spell both: 28 April to 2 May reads "28 April – 2 May", with spaces
        // around the dash, unlike the same-month form.
        return
            $"{services.Formatter.Count(from.Day)} {services.Formatter.Calendar.ShortMonths[from.Month - 1]} – {services.Formatter.Count(to.Day)} {toMonth}";
    }

    /// <summary>
    /// A minutes total as a short, understandable duration, hours and minutes when there are
    /// minutes at all, reusing the keys the attendance page already has.
    /// </summary>
    public string Duration(int minutes)
    {
        // Integer division truncates toward zero, so 150 gives 2 hours 30 minutes and 45 gives 0
        // hours 45 minutes; a negative total gives a negative remainder, such as -90 giving -1 and
        // -30.
        var whole = minutes / 60;
        var remainder = minutes % 60;
        return remainder == 0
            ? Text(StaffAttendanceStringKeys.DurationHours, ("hours", services.Formatter.Count(whole)))
            : Text(StaffAttendanceStringKeys.DurationHoursMinutes,
                ("hours", services.Formatter.Count(whole)),
                ("minutes", services.Formatter.Count(remainder)));
    }

    /// <summary>A minute of the day as zero-padded hours and minutes in twenty-four-hour time.</summary>
    public string Time(int minute) => TimeRule.Format(AttendanceWording.TimeOf(minute));

    /// <summary>The unit name a pay basis's bare amount is of, the snippet's end word.</summary>
    public string Basis(PayBasis basis)
    {
        // A null basis and a basis of kind None both take the plain "none" wording and show no
        // amount.
        if (basis is null || basis.Kind == PayBasisKind.None)
        {
            return services.Localiser.Text(CommandKeys.BasisNone);
        }

        // Any kind other than Month, Week or Day, including a kind added later, is worded as
        // hourly.
        var unit = basis.Kind switch
        {
            PayBasisKind.Month => CommandKeys.BasisMonth,
            PayBasisKind.Week => CommandKeys.BasisWeek,
            PayBasisKind.Day => CommandKeys.BasisDay,
            _ => CommandKeys.BasisHour,
        };
        return Text(unit, ("amount", Money(basis.Amount)));
    }

    /// <summary>
    /// The pay rate's own string for a piece, the currency decoration kept intact and the
    /// number shown with the working precision, the same form the loan would show.
    /// </summary>
    public string Rate(decimal rate)
    {
        // The rate is always shown with two decimals, whatever precision the currency itself uses.
        var number = services.Formatter.Number(rate, 2);
        var decoration = services.Formatter.Profile.Decoration;
        // Without a currency affix the bare number is returned, so no stray space is left where
        // the affix would go.
        if (string.IsNullOrEmpty(decoration.Affix))
        {
            return number;
        }

        // The affix sits on the side the profile names, always separated by one space, such as "€
        // 12.50" or "12.50 €".
        return decoration.Before ? $"{decoration.Affix} {number}" : $"{number} {decoration.Affix}";
    }

    /// <summary>The owner-visible reading for the companion and the balance header, by direction.</summary>
    public (string Text, BalanceDirection Direction) Balance(PayBalances balances, string name)
    {
        // A positive balance means the owner owes the person; a negative one means the person owes
        // the owner, shown as its magnitude so the message never carries a minus sign.
        var amount = balances.Pay;
        // Zero is checked first so it is never worded as a debt in either direction.
        if (amount.IsZero)
        {
            return (services.Localiser.Text(CommandKeys.BalanceClear), BalanceDirection.Clear);
        }

        if (!amount.IsNegative)
        {
            return (Text(CommandKeys.BalanceYouOwe, ("name", name), ("amount", Money(amount))),
                BalanceDirection.YouOwe);
        }

        return (Text(CommandKeys.BalanceOwesYou, ("name", name), ("amount", Money(-amount))),
            BalanceDirection.OwesYou);
    }

    /// <summary>The owner-visible message the page shows a refused guard outcome with.</summary>
    public string? Refusal<T>(GuardedOutcome<T> outcome) => outcome.Verdict switch
    {
        GuardVerdict.Executed => null,
        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
        GuardVerdict.PermissionDenied => services.Localiser.Text(PayReadKeys.NotCoordinator),
        _ => services.Localiser.Text(CommandKeys.Refused),
    };

    /// <summary>The owner-visible message a recording's verdict shows, or null when it was recorded.</summary>
    public string? Refusal(PayVerdict verdict) =>
        PayVerdictText.KeyOf(verdict) is { } key ? services.Localiser.Text(key) : null;

    /// <summary>The owner-visible message a reading's verdict shows, or null when it was read.</summary>
    public string? Refusal(PayReadVerdict verdict) =>
        PayVerdictText.KeyOf(verdict) is { } key ? services.Localiser.Text(key) : null;

    /// <summary>The owner-visible message a round-two recording's verdict shows, or null when it was recorded.</summary>
    public string? Refusal(StaffPayVerdict verdict) =>
        verdict is StaffPayVerdict.Applied or StaffPayVerdict.Replayed
            ? null
            : StaffPayVerdictText.KeyOf(verdict) is { } key ? services.Localiser.Text(key) : null;

    /// <summary>The owner-visible message a round-two reading's verdict shows, or null when it was read.</summary>
    public string? Refusal(StaffPayReadVerdict verdict) =>
        StaffPayVerdictText.KeyOf(verdict) is { } key ? services.Localiser.Text(key) : null;

    /// <summary>
    /// Later duplicates of a name overwrite earlier ones rather than throwing, so the last value
    /// given for a placeholder wins.
    /// </summary>
    private static Dictionary<string, string> Arguments((string Name, string Value)[] arguments)
    {
        var dictionary = new Dictionary<string, string>(arguments.Length);
        foreach (var (name, value) in arguments)
        {
            dictionary[name] = value;
        }

        return dictionary;
    }
}
