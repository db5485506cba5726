using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// One ageing bucket — a range of days, open-ended when it has no upper bound, with the total and
/// the count of the bills that fall in it.
/// </summary>
public readonly record struct AgeingBucket(
    string Label, int FromDaysInclusive, int? ToDaysInclusive, Money Total, int Count);
