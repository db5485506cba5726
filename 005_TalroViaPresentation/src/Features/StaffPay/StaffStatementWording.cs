using System.Collections.Generic;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>How the statement is worded and shown — the same small words wherever the statement appears.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed class StaffStatementWording
{
    private readonly StaffStatementServices services;

    public StaffStatementWording(StaffStatementServices services)
    {
        // Every member reads through services, so a missing one fails here rather than at first
        // use.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
    }

    /// <summary>The locale's own number and date formatting — the sheet speaks in the shop's words.</summary>
    public IValueFormatter Formatter => services.Formatter;

    /// <summary>Just the first word of a name.</summary>
    public static string FirstName(string name)
    {
        var trimmed = name.Trim();
        var space = trimmed.IndexOf(' ');
        // A leading space is gone after trimming, so index 0 cannot occur; a single-word name
        // comes back whole.
        return space > 0 ? trimmed[..space] : trimmed;
    }

    public string Text(ResourceKey key, params (string Name, string Value)[] arguments)
    {
        // With no arguments the plain lookup is used, so a key without placeholders never goes
        // through the parameter path.
        if (arguments.Length == 0)
            return services.Localiser.Text(key);
        // Sized to the argument count; if a name appears twice, the later value wins rather than
        // throwing as Add would.
        var parameters = new Dictionary<string, string>(arguments.Length, StringComparer.Ordinal);
        foreach (var (name, value) in arguments)
            parameters[name] = value;
        return services.Localiser.Text(key, parameters);
    }

    /// <summary>A shop amount as the locale writes it, currency marker and all.</summary>
    public string Amount(Core.Monetary.Money amount) => StaffPayMoneyText.Amount(services.Formatter, amount);

    /// <summary>A shop amount as bare figures — for columns where the currency code would only crowd the page.</summary>
    public string Plain(Core.Monetary.Money amount) => StaffPayMoneyText.Plain(services.Formatter, amount);

    public string ShortDate(DateOnly day) => Text(
        StaffStatementStringKeys.DateShort,
        ("day", services.Formatter.Count(day.Day)),
        ("month", services.Formatter.Calendar.ShortMonths[day.Month - 1]));

    public string Range(DateOnly from, DateOnly to)
    {
        if (from == to)
            return ShortDate(from);
        // Crossing a month or year boundary writes both full dates; a range inside one month names
        // the month once, as in "3–7" plus the month.
        if (from.Year != to.Year || from.Month != to.Month)
            return Text(StaffStatementStringKeys.RangeMonths, ("from", ShortDate(from)), ("to", ShortDate(to)));
        return Text(
            StaffStatementStringKeys.RangeSameMonth,
            ("from", services.Formatter.Count(from.Day)),
            ("to", services.Formatter.Count(to.Day)),
            ("month", services.Formatter.Calendar.ShortMonths[to.Month - 1]));
    }

    public string When(DateTimeOffset at, DateOnly day) => Text(
        StaffStatementStringKeys.LineWhen,
        ("date", ShortDate(day)),
        ("time", services.Formatter.TimeOf(at)));

    /// <summary>The balance line: what the shop owes the staff member, or what they owe the shop.</summary>
    public (string Words, BalanceDirection Direction) BalanceWords(PayBalances balances, string firstName)
    {
        var pay = balances.Pay;
        if (pay.IsZero)
            return (Text(StaffStatementStringKeys.BalanceClear), BalanceDirection.Clear);
        // A positive pay balance means the shop owes the staff member; a negative one is negated
        // so the words always show a positive amount, e.g. -25 reads as "owes you 25".
        return !pay.IsNegative
            ? (Text(StaffStatementStringKeys.BalanceYouOwe, ("name", firstName), ("amount", Amount(pay))), BalanceDirection.YouOwe)
            : (Text(StaffStatementStringKeys.BalanceTheyOwe, ("name", firstName), ("amount", Amount(-pay))), BalanceDirection.OwesYou);
    }

    /// <summary>The running balance column, figures for both directions.</summary>
    public (string Words, BalanceDirection Direction) AfterWords(PayBalances balances, string firstName)
    {
        var pay = balances.Pay;
        if (pay.IsZero)
            return (Text(StaffStatementStringKeys.AfterClear), BalanceDirection.Clear);
        // Same sign rule as the balance line, but in bare figures, and only the owes-you side
        // names the person.
        return !pay.IsNegative
            ? (Text(StaffStatementStringKeys.AfterYouOwe, ("amount", Plain(pay))), BalanceDirection.YouOwe)
            : (Text(StaffStatementStringKeys.AfterTheyOwe, ("name", firstName), ("amount", Plain(-pay))), BalanceDirection.OwesYou);
    }

    public string Days(decimal days)
    {
        // The sign is dropped, so -1 and 1 both take the singular key; one decimal place is shown,
        // so 1.5 reads as "1.5".
        var magnitude = Math.Abs(days);
        // Only exactly one takes the singular; 0.5 or 1.5 take the plural key.
        return Text(magnitude == 1m ? StaffStatementStringKeys.WorkingDaysOne : StaffStatementStringKeys.WorkingDaysOther,
            ("count", services.Formatter.Number(magnitude, 1)));
    }

    public string Duration(int minutes)
    {
        // Integer division splits 135 minutes into 2 hours and 15; 120 gives hours only, 45 gives
        // minutes only, and 0 reads as zero minutes.
        var hours = minutes / 60;
        var rest = minutes % 60;
        if (hours == 0)
            return Text(StaffStatementStringKeys.WorkingTimeMinutes, ("minutes", services.Formatter.Count(rest)));
        return rest == 0
            ? Text(StaffStatementStringKeys.WorkingTimeHours, ("hours", services.Formatter.Count(hours)))
            : Text(StaffStatementStringKeys.WorkingTimeHoursMinutes, ("hours", services.Formatter.Count(hours)), ("minutes", services.Formatter.Count(rest)));
    }

    /// <summary>A working day's shared status — the word everywhere else in the section uses for it.</summary>
    public string Status(DayStatus? status) => status is { } value
        ? services.Localiser.Text(StaffPaySharedStringKeys.StatusLabel(AttendanceStatuses.ChoiceOf(value)))
        : Text(StaffStatementStringKeys.WorkingNotMarked);
}
