/*
 * Holds one slot's in and out minutes; either may be null.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

[EditionFeature(Feature.StaffPayManage)]
public sealed record AttendancePairView(int Slot, int? InMinute, int? OutMinute);
