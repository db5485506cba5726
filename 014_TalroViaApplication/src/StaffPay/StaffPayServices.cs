/*
 * Bundles the stores, sources, clock and calendar factory used by staff pay code, derives the
 * current business day and minute from the clock's effective instant, and hands the constructor
 * dependencies on to a new input builder.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;

namespace TalroVia.Application.StaffPay;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public sealed record StaffPayServices(
    TalroVia.Application.Security.IUserStore Users,
    IAttendanceStore Attendance,
    IPayProfileStore Profiles,
    IPayHolidayStore Holidays,
    IPayRulesSource Rules,
    IPayslipCoverageReader Coverage,
    IClock Clock,
    System.Func<BusinessDayCalendar> Calendar) {

    public IPayCommissionSource Commission { get; init; }

    public DateOnly Today() => Calendar().DayOf(Clock.Effective);

    public int MinuteOfDayNow() {
        BusinessDayCalendar calendar = Calendar();
        DateTimeOffset instant = Clock.Effective;
        DateOnly day = calendar.DayOf(instant);
        // Calendar and instant are read once so the day and the local time agree; local 09:30 on
        // that business day gives 570.
        return (int)(calendar.TimeZone.ToBusinessLocal(instant).DateTime - day.ToDateTime(TimeOnly.MinValue)).TotalMinutes;
    }

    public PayInputBuilder CreateInputBuilder() => new(Users, Attendance, Profiles, Holidays, Rules, Coverage, Clock, Calendar);
}
