/*
 * Two static checks that throw before any pay is worked out. RequireConsistent checks a profile
 * against the rules it is paid on. RequireRange checks that a list of day facts covers a date
 * range exactly. Neither returns anything; returning normally means every check held.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>The checks the calculator runs at its doors, so it can never be given an answer it could not stand behind.</summary>
[EditionFeature(Feature.StaffPay)]
internal static class PayCalculatorGuards
{
    /// <summary>
    /// The shape of a profile and the terms it was paid on, checked before a single rate is worked out.
    /// </summary>
    public static void RequireConsistent(PersonPayProfile profile, PayRules rules)
    {
        // The collections are checked for null first, because Bases is looped over below and
        // WeeklyOffDays is read for week bases.
        ArgumentNullException.ThrowIfNull(profile.Bases);
        ArgumentNullException.ThrowIfNull(profile.WeeklyOffDays);
        ArgumentNullException.ThrowIfNull(rules.WeeklyHolidays);

        if (!rules.Currency.IsSpecified)
            throw new ArgumentException("The rules name no currency.", nameof(rules));

        // The profile's standard day, as worked out under these rules, must be above zero. Zero is
        // refused as well as a negative value.
        if (profile.StandardMinutesIn(rules) <= 0)
            throw new ArgumentException("A standard day must be longer than nothing.", nameof(profile));

        // This is checked only when both dates are set, and leaving on the joining day itself
        // passes.
        if (profile.JoinedOn is { } joined && profile.LeftOn is { } left && left < joined)
            throw new ArgumentException("A person cannot leave before joining.", nameof(profile));

        if (profile.OvertimeMultiplier is not null && profile.OvertimeAmountPerHour is not null)
            throw new ArgumentException("Overtime is a multiple or a fixed amount, not both.", nameof(profile));

        // The pattern matches only a multiplier that is set and at or below zero; a null
        // multiplier skips this check.
        if (profile.OvertimeMultiplier is <= 0m)
            throw new ArgumentException("An overtime multiple must be above zero.", nameof(profile));

        // This applies only when a fixed amount is set. The amount must be in the rules' currency
        // and must not be negative.
        if (profile.OvertimeAmountPerHour is { } perHour && (perHour.Currency != rules.Currency || perHour.IsNegative))
            throw new ArgumentException("An overtime amount must be a positive amount in the shop's currency.", nameof(profile));

        // Start days must be unique across all bases, paid or unpaid, because this set is filled
        // before the IsPaid skip.
        var starts = new HashSet<DateOnly>();
        foreach (var basis in profile.Bases)
        {
            if (!starts.Add(basis.EffectiveFrom))
                throw new ArgumentException("Two pay bases take effect on the same day.", nameof(profile));

            if (!basis.IsPaid)
                continue;

            // Amount and currency are checked on paid bases only, and a zero amount is refused.
            if (basis.Amount.Currency != rules.Currency || basis.Amount.ScaledUnits <= 0)
                throw new ArgumentException("A pay amount must be positive and in the shop's currency.", nameof(profile));

            // Distinct keeps repeated days from counting twice. Saturday listed twice plus five
            // other days is still six distinct days, so it passes.
            if (basis.Kind is PayBasisKind.Week && profile.WeeklyOffDays.Distinct().Count() >= 7)
                throw new ArgumentException("A weekly salary needs at least one working day in the week.", nameof(profile));
        }
    }

    /// <summary>The stretch of days a figure is for, contiguous and in order and nothing left out.</summary>
    public static void RequireRange(DateOnly from, DateOnly to, IReadOnlyList<DayFact> days)
    {
        // A range where from equals to is one day and is allowed.
        if (to < from)
            throw new ArgumentException("The range ends before it starts.", nameof(to));

        // For a range from the 1st to the 3rd, the DayNumber difference is 2, plus one, so exactly
        // three facts are needed.
        if (days.Count != to.DayNumber - from.DayNumber + 1)
            throw new ArgumentException("There must be one day fact for every day of the range.", nameof(days));

        for (var i = 0; i < days.Count; i++)
        {
            // Fact i must fall on from plus i days. A null fact compares unequal here and throws
            // before Minutes is read.
            if (days[i]?.Day != from.AddDays(i))
                throw new ArgumentException("The day facts must run in order with none missing.", nameof(days));

            // Null Minutes passes; only a value below zero is refused.
            if (days[i].Minutes is < 0)
                throw new ArgumentException("Minutes worked cannot be negative.", nameof(days));
        }
    }
}
