using System;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>One attendance mark, as held by an attendance store.</summary>
/// <param name="Uid">The mark's identifier.</param>
/// <param name="StaffUid">Whose day it is.</param>
/// <param name="Day">The day, in the branch's place.</param>
/// <param name="Revision">The mark's revision, one the first time.</param>
/// <param name="Status">Present, absent, on leave or off.</param>
/// <param name="Note">A note kept with it; may be empty.</param>
/// <param name="Source">Where the mark came from.</param>
/// <param name="AfterTheDay">Whether it was entered after the day was out.</param>
/// <param name="MarkedByUid">Who marked it.</param>
/// <param name="MadeAt">When it was recorded.</param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record AttendanceMarkRecord(
	Guid Uid,
	Guid StaffUid,
	DateOnly Day,
	int Revision,
	DayStatus Status,
	string Note,
	AttendanceSource Source,
	bool AfterTheDay,
	Guid MarkedByUid,
	DateTimeOffset MadeAt);
