using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using TalroVia.Presentation.Localisation;
using TalroVia.Core.Formatting;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Relative and countdown wording for approvals, licences and trials, resolved through the catalogue.</summary>
public static class AccessFlowText
{
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);

    /// <summary>How long ago something happened: "Just now", then minutes, hours and days, and the store's own short date for anything thirty days or more old.</summary>
    public static string Since(ILocaliser localiser, IValueFormatter formatter, DateTimeOffset now, DateTimeOffset then)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // A then later than now gives a negative span, which falls into "Just now".
        var elapsed = now - then;

        // Anything under a minute reads as "Just now".
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return localiser.Text(AccessStringKeys.JustNow);
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            // Truncated, so 59 minutes 59 seconds still reads 59 minutes; the hour bands below
            // truncate the same way.
            return Counted(localiser, formatter, AccessStringKeys.MinutesAgo, (int)elapsed.TotalMinutes);
        }

        if (elapsed < Day)
        {
            return Counted(localiser, formatter, AccessStringKeys.HoursAgo, (int)elapsed.TotalHours);
        }

        if (elapsed < TimeSpan.FromDays(30))
        {
            return Counted(localiser, formatter, AccessStringKeys.DaysAgo, (int)elapsed.TotalDays);
        }

        // From 30 days on the wording gives way to the store's short date of the event.
        return formatter.DateOf(then);
    }

    /// <summary>How much time is left until <paramref name="end" />: "Ends today" or "Ends tomorrow" inside the final day, otherwise whole days, with the remaining hours added when <paramref name="withHours" /> is set and there are any.</summary>
    public static string TimeLeft(ILocaliser localiser, IValueFormatter formatter, DateTimeOffset now, DateTimeOffset end, bool withHours = false)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // An end already past is also below a day and takes the today or tomorrow wording.
        var elapsed = end - now;

        // Inside the final day it stops counting days and names the day and time it ends.
        if (elapsed < Day)
        {
            return EndsAt(localiser, formatter, now, end, AccessStringKeys.EndsToday, AccessStringKeys.EndsTomorrow);
        }

        // Truncated: 2 days 23 hours gives 2 days, and 23 as the hours part when asked for.
        var days = (int)elapsed.TotalDays;
        // Hours is the component left after whole days, 0 to 23, not the total.
        var hours = elapsed.Hours;

        // Days alone when hours were not asked for or there are none.
        if (!withHours || hours == 0)
        {
            return Counted(localiser, formatter, AccessStringKeys.DaysLeft, days);
        }

        return localiser.Text(AccessStringKeys.DaysHoursLeft, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["days"] = Counted(localiser, formatter, AccessStringKeys.DaysPhrase, days),
            ["hours"] = Counted(localiser, formatter, AccessStringKeys.HoursPhrase, hours)
        });
    }

    /// <summary>An instant as the store's own short date and its time of day, joined by the catalogue's sentence.</summary>
    public static string DateAtTime(ILocaliser localiser, IValueFormatter formatter, DateTimeOffset instant)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        return localiser.Text(AccessStringKeys.DateAtTime, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["date"] = formatter.DateOf(instant),
            ["time"] = formatter.TimeOf(instant)
        });
    }

    /// <summary>What the status item should say for the licence or trial standing: days left, ending today or tomorrow, ended, or the lockout and licence states.</summary>
    public static string TrialItem(ILocaliser localiser, IValueFormatter formatter, TrialStanding standing, DateTimeOffset now, DateTimeOffset deadline)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        switch (standing)
        {
            case TrialStanding.Ended:
                return localiser.Text(AccessStringKeys.TrialEnded);
            case TrialStanding.LicenceInactive:
                return localiser.Text(AccessStringKeys.LicenceInactive);
            case TrialStanding.LocksAfterSale:
                return localiser.Text(LicenceLockoutStringKeys.StatusAfterSale);
            case TrialStanding.EndedLocksSoon:
                return LocksIn(localiser, formatter, now, deadline);
            case TrialStanding.UpdateRequired:
                return localiser.Text(AccessStringKeys.LicenceUpdateRequired);
            case TrialStanding.ConfirmComputer:
            {
                // Never "0 days" while the window is still open.
                int days = Math.Max(1, (int)Math.Ceiling((deadline - now).TotalDays));

                return Counted(localiser, formatter, AccessStringKeys.ConfirmComputer, days);
            }
            case TrialStanding.Running:
                var left = deadline - now;

                // The deadline can pass before the standing changes, so this still reads as ended.
                if (left <= TimeSpan.Zero)
                {
                    return localiser.Text(AccessStringKeys.TrialEnded); // The deadline can pass before the standing catches up.
                }

                if (left >= Day)
                {
                    // Truncated, so 1 day 23 hours reads 1 day.
                    return Counted(localiser, formatter, AccessStringKeys.TrialDaysLeft, (int)left.TotalDays);
                }

                return EndsAt(localiser, formatter, now, deadline, AccessStringKeys.TrialEndsToday, AccessStringKeys.TrialEndsTomorrow);
            default:
                throw new ArgumentOutOfRangeException(nameof(standing), standing, "No text is defined for this standing.");
        }
    }

    /// <summary>When the device locks, counted in store-local calendar days: "Locks in N days" from two days on, "Locks tomorrow" at one, and the time it locks today otherwise.</summary>
    private static string LocksIn(ILocaliser localiser, IValueFormatter formatter, DateTimeOffset now, DateTimeOffset locksAt)
    {
        // Calendar dates in the store's zone, not elapsed time: a lock at 01:00 tomorrow counts as
        // one day even if only two hours away.
        var days = (formatter.TimeZone.ToBusinessLocal(locksAt).Date - formatter.TimeZone.ToBusinessLocal(now).Date).Days;

        if (days >= 2)
        {
            return Counted(localiser, formatter, LicenceLockoutStringKeys.StatusLocksIn, days);
        }

        if (days == 1)
        {
            return localiser.Text(LicenceLockoutStringKeys.StatusLocksTomorrow);
        }

        // Zero, or a past lock date giving a negative count, both read as locking today at the
        // lock time.
        return localiser.Text(LicenceLockoutStringKeys.StatusLocksToday, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["time"] = formatter.TimeOf(locksAt)
        });
    }

    /// <summary>"Ends today" or "Ends tomorrow", both closing with the time of the instant that ends, by comparing store-local calendar dates.</summary>
    private static string EndsAt(ILocaliser localiser, IValueFormatter formatter, DateTimeOffset now, DateTimeOffset end, ResourceKey today, ResourceKey tomorrow)
    {
        var endsOn = formatter.TimeZone.ToBusinessLocal(end).Date;
        var onDate = formatter.TimeZone.ToBusinessLocal(now).Date;

        // Only a later store-local date reads "tomorrow"; the same or an earlier date reads
        // "today".
        return localiser.Text(endsOn > onDate ? tomorrow : today, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["time"] = formatter.TimeOf(end)
        });
    }

    /// <summary>A number followed by its own key's plural wording — "1 day", "5 days".</summary>
    private static string Counted(ILocaliser localiser, IValueFormatter formatter, ResourceKey key, int count)
    {
        // The formatted number goes in as the count placeholder, while the raw count picks the
        // plural form.
        return localiser.Plural(key, count, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(count)
        });
    }
}
