using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The day-start time field: a masked <see cref="TimeRule"/> that follows the 12/24-hour clock setting,
/// and the <see cref="TimeOnly"/> stored as minutes past midnight.
/// </summary>
public sealed class DayStartField : INotifyPropertyChanged
{
    private const int MinutesInDay = 24 * 60;
    private readonly Func<string> read;
    private readonly Action<string> write;
    private readonly Func<bool> twelveHour;
    private TimeRule rule;
    private bool ruleIsTwelveHour;
    private TimeOnly? shown;

    public DayStartField(Func<string> get, Action<string> set, Func<bool> twelveHour)
    {
        ArgumentNullException.ThrowIfNull(get);
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(twelveHour);
        read = get;
        write = set;
        this.twelveHour = twelveHour;
        // This records which clock shape the current rule was built with, so Refresh can tell when
        // the setting has flipped.
        ruleIsTwelveHour = twelveHour();
        rule = BuildRule(ruleIsTwelveHour);
        shown = Stored();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The rule the time field masks with, in whichever shape the clock is showing.</summary>
    public TimeRule Rule => rule;

    /// <summary>The value the time field is bound to. Writing one stores the whole minutes.</summary>
    public TimeOnly? Value
    {
        get => shown;
        set
        {
            if (value is not TimeOnly chosen)
            {
                // No time was given: re-read the stored time later so the field shows it again.
                shown = null;
                Dispatcher.UIThread.Post(Reselect);
                return;
            }

            // The comparison includes seconds, so a time differing only in seconds is still
            // stored.
            if (shown is TimeOnly current && current == chosen)
            {
                return;
            }

            shown = chosen;
            Raise(nameof(Value));
            // Only whole minutes are stored, and seconds are dropped. For example, 07:45 is stored
            // as "465".
            write((chosen.Hour * 60 + chosen.Minute).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Re-finds the time from the stored setting.</summary>
    public void Reselect()
    {
        TimeOnly? stored = Stored();
        if (shown == stored)
        {
            return;
        }

        shown = stored;
        Raise(nameof(Value));
    }

    /// <summary>Re-reads both the clock setting and the stored time.</summary>
    public void Refresh()
    {
        bool twelve = twelveHour();
        // The rule object is replaced only when the clock setting changes, so a bound mask is not
        // swapped on every refresh.
        if (twelve != ruleIsTwelveHour)
        {
            ruleIsTwelveHour = twelve;
            rule = BuildRule(twelve);
            Raise(nameof(Rule));
        }

        Reselect();
    }

    private static TimeRule BuildRule(bool twelve) => new(FormatProfile.Default with { TwelveHourClock = twelve });

    private TimeOnly? Stored()
    {
        // Anything unreadable or outside the day shows as midnight.
        int minutes = int.TryParse(read(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed >= 0 && parsed < MinutesInDay
            ? parsed
            : 0;
        // For example, 465 becomes 07:45. The range check means minutes never reach 1440, so the
        // hour stays within 0–23.
        return new TimeOnly(minutes / 60, minutes % 60);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
