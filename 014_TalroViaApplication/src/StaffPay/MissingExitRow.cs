using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One person's day left open: who, which day, and the branch-local minute of the arrival that
/// has no departure.
/// </summary>
[EditionFeature(Feature.StaffServices)]
public sealed record MissingExitRow(Guid StaffUid, string Name, DateOnly Day, int EntryMinute);
