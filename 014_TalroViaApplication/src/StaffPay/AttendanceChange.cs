/*
 * Immutable record of one attendance change; its Status, Slot and Minute are nullable, so a change
 * may leave them unset.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

[EditionFeature(Feature.StaffPayManage)]
public sealed record AttendanceChange(
    AttendanceChangeKind Kind,
    DateTimeOffset At,
    string ByName,
    DayStatus? Status,
    int? Slot,
    int? Minute,
    string Note,
    bool AfterTheDay);
