using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Filter for reading the pay register: an optional staff member, a date range and a
/// row limit.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct PayRegisterQuery(
    Guid? StaffUid,
    DateOnly From,
    DateOnly To,
    int Limit = 0);
