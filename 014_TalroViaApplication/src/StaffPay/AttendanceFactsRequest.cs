using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The days, From to To inclusive, whose clock and pay facts the attendance screens ask for.
/// </summary>
[EditionFeature(Feature.StaffPayHR)]
public readonly record struct AttendanceFactsRequest(DateOnly From, DateOnly To);
