using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The days, From to To inclusive, to search for an arrival with no departure written.
/// </summary>
[EditionFeature(Feature.StaffServices)]
public readonly record struct MissingExitsRequest(DateOnly From, DateOnly To);
