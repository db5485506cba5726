using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The exceptions book for a range: every day an arrival stands with no departure, ordered by day
/// and then by name.
/// </summary>
[EditionFeature(Feature.StaffServices)]
public sealed record MissingExits(DateOnly From, DateOnly To, IReadOnlyList<MissingExitRow> Rows);
