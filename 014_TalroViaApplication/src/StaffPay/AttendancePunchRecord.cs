using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>One punch, as held by an attendance store.</summary>
/// <param name="Uid">The punch's identifier.</param>
/// <param name="StaffUid">Whose day it is.</param>
/// <param name="Day">The day, in the branch's place.</param>
/// <param name="Slot">Which punch of the day; the first is zero.</param>
/// <param name="Kind">In or out.</param>
/// <param name="Revision">The punch's own lifecycle, one the first time.</param>
/// <param name="Minute">The minute of day it was punched at, if it was.</param>
/// <param name="Source">Where the punch came from.</param>
/// <param name="AfterTheDay">Whether it was entered after the day was out.</param>
/// <param name="EnteredByUid">Who entered it.</param>
/// <param name="MadeAt">When it was recorded.</param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record AttendancePunchRecord(
	Guid Uid,
	Guid StaffUid,
	DateOnly Day,
	int Slot,
	PunchKind Kind,
	int Revision,
	int? Minute,
	AttendanceSource Source,
	bool AfterTheDay,
	Guid EnteredByUid,
	DateTimeOffset MadeAt);
