using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>The days an employee is expected to work, and the days they are in service.
/// The service window comes from the account's <c>User.StartsOn</c> and <c>User.EndsOn</c>.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ServicePattern(
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    int StandardMinutes,
    DateOnly? JoinedOn,
    DateOnly? LeftOn)
{
    /// <summary>Whether <paramref name="day"/> falls in service. Both bounds are inclusive, and
    /// a missing bound does not limit.</summary>
    public bool IsInService(DateOnly day) =>
        (JoinedOn is not { } joined || day >= joined)
        && (LeftOn is not { } left || day <= left);

    /// <summary>Combines the account's validity window with the working pattern; where there is
    /// no pattern, the weekly holidays and standard minutes come from the pay rules.</summary>
    public static ServicePattern Of(
        User user,
        WorkingPattern? pattern,
        PayRules rules)
    {
        // The pattern may be null; the user and the rules may not.
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(rules);

        // StartsOn and EndsOn are day numbers, counted as days since 0001-01-01;
        // DateOnly.FromDayNumber throws on a number outside its range.
        DateOnly? joined = user.StartsOn is { } s ? DateOnly.FromDayNumber(s) : null;
        DateOnly? left = user.EndsOn is { } e ? DateOnly.FromDayNumber(e) : null;

        // Each field falls back on its own: a pattern whose off days are null still takes the
        // rules' weekly holidays, while its standard minutes are kept.
        return new ServicePattern(
            pattern?.WeeklyOffDays ?? rules.WeeklyHolidays,
            pattern?.StandardMinutes ?? rules.StandardMinutes,
            joined,
            left);
    }
}
