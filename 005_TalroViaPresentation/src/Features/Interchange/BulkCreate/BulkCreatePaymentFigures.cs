namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// The operator's optional initial payment for a header being born — display strings plus the Money/Guid
/// primitives.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreatePaymentFigures(
    Money Paid,
    Money Total,
    Guid SupplierUid,
    string SupplierName,
    string Method,
    Guid? AccountUid);
