using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales.SalespersonCommission;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// One commission ledger entry against a sale.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record SalesCommissionEntry(
    Guid Uid,
    Guid StaffUid,
    CommissionEntryKind Kind,
    Guid SaleUid,
    Guid SourceUid,
    DateOnly BusinessDay,
    Money Base,
    int RateBp,
    Money Amount,
    Money Rounding,
    DateTimeOffset OccurredAtUtc);
