/*
 * Declares the records and class that describe a product import plan: pack levels, variant
 * coordinates and parent references, each planned row with its three row copies and cell issues,
 * and summaries of unknown units and new categories. Every type carries the products edition
 * feature attribute.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.Products)]
public sealed record ImportPackLevel(
    int Line, string UnitCode, int Factor,
    decimal? SellPrice, decimal? Cost,
    bool IsSold, bool IsBought, bool IsDefaultSell, bool IsDefaultBuy,
    string? Barcode);

[EditionFeature(Feature.Products)]
public sealed record ImportVariantCoordinate(
    string Attribute, string Value, Guid? AttributeUid, Guid? ValueUid);

/// <summary>
/// Callers that omit IssueBarcode get false.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed record ImportVariantRef(
    string ParentSku, int ParentLine, Guid? ExistingParentUid,
    IReadOnlyList<ImportVariantCoordinate> Coordinates, bool IssueBarcode = false);

[EditionFeature(Feature.Products)]
public sealed class PlannedRow
{
    public required int Line { get; init; }
    public required RowClass Class { get; init; }
    public required RowClass CountsAs { get; init; }
    /// <summary>
    /// Left uninitialised, OwnerLine is 0, which IsContinuation reads as having no owner line.
    /// </summary>
    public int OwnerLine { get; init; }
    public DuplicateReason? DuplicateReason { get; init; }
    public Guid? ExistingProductUid { get; init; }
    public Guid? PictureTargetUid { get; init; }
    public required ProductImportRow Typed { get; init; }
    public required ProductImportRow AsTyped { get; init; }
    public required ProductImportRow Fixed { get; init; }
    public required IReadOnlyList<CellIssue> Issues { get; init; }
    /// <summary>
    /// Also defaults to 0 when not set.
    /// </summary>
    public int VariantParentLine { get; init; }
    public Guid? VariantParentUid { get; init; }
    public bool IsVariant { get; init; }
    public bool IssueBarcode { get; init; }
    /// <summary>
    /// A row is a continuation if either test holds. For example, OwnerLine 5 makes it true even
    /// when Typed.IsContinuation is false.
    /// </summary>
    public bool IsContinuation => OwnerLine != 0 || Typed.IsContinuation;
}

[EditionFeature(Feature.Products)]
public sealed record ImportUnknownUnit(string Typed, int RowCount);

[EditionFeature(Feature.Products)]
public sealed record NewCategory(
    string Path, string Name, string? ParentPath, int RowCount, IReadOnlyList<int> Lines);
