using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One day a payslip already paid: the payslip's number, and whether the day's attendance has
/// changed since it was paid.
/// </summary>
[EditionFeature(Feature.StaffPayHR)]
public sealed record AttendancePaidDay(DateOnly Day, string DocumentNumber, bool ChangedSincePaid);
