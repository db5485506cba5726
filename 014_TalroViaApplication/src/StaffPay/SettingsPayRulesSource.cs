using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The real source: reads the six pay settings through <see cref="ISettingsService"/> on every
/// read of <see cref="Current"/>, so this layer holds no copy to go stale.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SettingsPayRulesSource : IPayRulesSource
{
    private readonly ISettingsService settings;
    private readonly SettingScopeContext context;
    private readonly Currency currency;

    public SettingsPayRulesSource(
        ISettingsService settings,
        SettingScopeContext context,
        Currency currency)
    {
        // Only the settings service is null-checked here.
        ArgumentNullException.ThrowIfNull(settings);
        this.settings = settings;
        this.context = context;
        this.currency = currency;
    }

    public PayRules Current
    {
        get
        {
            // Starts from the shipped rules for the currency; the settings override the rest.
            var rules = PayRules.Shipped(currency);

            // A weekday token that fails to parse keeps the shipped weekly holidays instead of
            // clearing them.
            var w = settings.Effective(SettingsCatalog.StaffPayWeeklyHoliday, context).Value;
            var weeklyHolidays = StaffPayRuleTokens.TryParseWeekdays(w, out var weekdays)
                ? weekdays
                : rules.WeeklyHolidays;

            // Each setting is read fresh on every get, so two reads can differ if settings change
            // in between.
            return rules with
            {
                Split = StaffPayRuleMap.SplitOf(settings.Effective(SettingsCatalog.StaffPayMonthSplit, context).Value),
                WeeklyHolidays = weeklyHolidays,
                StandardMinutes = (int)settings.Effective(SettingsCatalog.StaffPayStandardDayMinutes, context).Value,
                HalfDayThresholdMinutes = (int)settings.Effective(SettingsCatalog.StaffPayHalfDayMinutes, context).Value,
                HolidayWork = StaffPayRuleMap.HolidayWorkOf(
                    settings.Effective(SettingsCatalog.StaffPayHolidayWork, context).Value),
                WeekStartsOn = FirstDayOf(settings.Effective(SettingsCatalog.FirstDayOfWeek, context).Value),
            };
        }
    }

    /// <summary>The stored weekday number, <c>0..6</c>. Any value outside that range falls back
    /// to Monday.</summary>
    private static DayOfWeek FirstDayOf(long stored) =>
        stored is >= 0 and <= 6 ? (DayOfWeek)stored : DayOfWeek.Monday;
}
