using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// The request for a commission overview.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public readonly record struct CommissionOverviewRequest(DateOnly From, DateOnly To);
