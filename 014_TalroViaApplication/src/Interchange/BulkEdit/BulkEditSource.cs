using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Where the set of products for a bulk edit comes from.
///
/// Depending on <see cref="Kind"/>, the set is named by a single uid, a document, a
/// worklist, a list of codes, a list of product uids, or a filter.
/// </summary>
[EditionFeature(Feature.Grid)]
public sealed record BulkEditSource(
    BulkEditSourceKind Kind,
    Guid? Uid = null,
    BulkEditDocumentKind? DocumentKind = null,
    BulkEditWorklist? Worklist = null,
    IReadOnlyList<string>? Codes = null,
    IReadOnlyList<Guid>? ProductUids = null,
    bool IncludeSubcategories = true,
    ProductListRequest? Filter = null,
    BulkEditFilter? Selection = null);

/// <summary>
/// What a <see cref="BulkEditSourceKind.Codes"/> source resolved to: the products the codes
/// named, and the codes that matched nothing.
/// </summary>
[EditionFeature(Feature.Grid)]
public sealed record BulkEditSourceResult(
    IReadOnlyList<Guid> ProductUids,
    IReadOnlyList<string> UnknownCodes);
