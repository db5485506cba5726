using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>What one supplier is owed, now. A query record, named like every other question this screen asks of a port.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed record SupplierPayableQuery(Guid SupplierUid, DateTimeOffset AsOfUtc);
