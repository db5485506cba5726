using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// A request to create a variant family: the main product, its options and the audit note,
/// with an optional source for the main product's SKU and optional sets of SKUs and barcodes
/// that are already reserved.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record ProductFamilyRequest(
    NewProduct Main,
    IReadOnlyList<ProductFamilyOptionRequest> Options,
    string AuditNote,
    Func<string>? NextMainSku = null,
    IReadOnlySet<string>? ReservedSkus = null,
    IReadOnlySet<string>? ReservedBarcodes = null);
