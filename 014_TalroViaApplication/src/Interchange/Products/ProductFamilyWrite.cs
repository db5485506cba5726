using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

/// <summary>The parcel in hand: its MAIN product, and every OPTION grown from
/// it — handed over whole so they are written together. The
/// <see cref="HeadLine"/> rides along to name a problem.</summary>
/// <param name="NextMainSku">OPTIONAL: supplies the MAIN's own SKU.</param>
/// <param name="ReservedSkus">OPTIONAL: SKUs the import has already planned.</param>
/// <param name="ReservedBarcodes">OPTIONAL: barcodes the import has already planned.</param>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ProductFamilyWrite(
    int HeadLine,
    NewProduct Main,
    IReadOnlyList<ProductFamilyOptionWrite> Options,
    string AuditNote,
    Func<string>? NextMainSku = null,
    IReadOnlySet<string>? ReservedSkus = null,
    IReadOnlySet<string>? ReservedBarcodes = null);

/// <summary>One OPTION for <see cref="ProductFamilyWrite"/>, with the
/// <see cref="VariantCoordinate"/>s that place it in the family.</summary>
/// <param name="Line">The spreadsheet line of the option row.</param>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ProductFamilyOptionWrite(
    int Line,
    NewProduct Option,
    IReadOnlyList<VariantCoordinate> Coordinates,
    bool IssueBarcode);

/// <summary>The outcome of one parcel: the verdict, the identifiers of the
/// main product and of each option by line, how many barcodes were issued,
/// and the problem, if any, with the line it belongs to.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ProductFamilyWriteResult(
    ProductFamilyWriteVerdict Verdict,
    Guid MainUid,
    IReadOnlyDictionary<int, Guid> OptionUids,
    int BarcodesIssued,
    string? ProblemKey,
    int? ProblemLine);
