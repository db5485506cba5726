using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>
/// A bound view over the store coupon register (the "Kupon toko" tab): by buyer and by the
/// window of use.
/// </summary>
[EditionFeature(Feature.CustomerFidelity)]
public readonly record struct StoreCreditVoucherQuery(
    Guid? DetailOf = null,
    DateTimeOffset? UsedFrom = null,
    DateTimeOffset? UsedToExclusive = null);
