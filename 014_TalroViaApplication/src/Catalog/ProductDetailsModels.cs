using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The product detail request: the item and the page limits for its units, lots and barcodes.
/// </summary>
/// <param name="ProductUid">The product uid.</param>
/// <param name="MaxUnits">The unit page size.</param>
/// <param name="MaxLots">The lot page size.</param>
/// <param name="MaxBarcodes">The barcode page size.</param>
/// <param name="PreferredUnitUid">
/// The sellable unit (pack) the cashier is working from, or <see langword="null"/>.
/// </param>
public sealed record ProductDetailsRequest(
    Guid ProductUid,
    int MaxUnits = ProductDetailsRequest.DefaultMaxUnits,
    int MaxLots = ProductDetailsRequest.DefaultMaxLots,
    int MaxBarcodes = ProductDetailsRequest.DefaultMaxBarcodes,
    Guid? PreferredUnitUid = null)
{
    /// <summary>The default unit page size.</summary>
    public const int DefaultMaxUnits = 20;

    /// <summary>The default lot page size.</summary>
    public const int DefaultMaxLots = 20;

    /// <summary>The default barcode page size.</summary>
    public const int DefaultMaxBarcodes = 40;
}

/// <summary>One "stock in place" row: a place and the quantity resident there.</summary>
/// <param name="LocationUid">The place.</param>
/// <param name="Name">The place name.</param>
/// <param name="Quantity">The quantity.</param>
public sealed record ProductPlaceStock(Guid LocationUid, string Name, decimal Quantity);

/// <summary>
/// One cell of an option surface, keyed by the variant whose two value rows cross
/// at that cell: its stock and the sale price the carrying unit reports
/// (<see langword="null"/> when it reports none).
/// </summary>
/// <param name="VariantUid">The item variant the row/column value pair resolves to.</param>
/// <param name="Stock">The reported stock.</param>
/// <param name="Price">The unit's sale price, or <see langword="null"/>.</param>
/// <param name="IsArchived">Whether the variant is archived.</param>
public sealed record ProductOptionCell(Guid VariantUid, decimal Stock, Money? Price, bool IsArchived);

/// <summary>
/// The item's variant grid: one attribute runs down the table, the upper attributes
/// across it, and a cell is the variant whose values sit at that (row value, column value) pair.
/// </summary>
/// <param name="RowAttribute">The attribute down the left; <see langword="null"/> when the item has no attribute with values.</param>
/// <param name="ColumnAttributes">The upper attributes across.</param>
/// <param name="RowLabels">The row attribute's values in order.</param>
/// <param name="ColumnValues">The per-column surfaces of the upper attributes' values, one surface per attribute.</param>
/// <param name="Cells">One row per row label: a cell per column value.</param>
/// <param name="OptionCount">The item's option count.</param>
public sealed record ProductOptionsGrid(
    string? RowAttribute,
    IReadOnlyList<string> ColumnAttributes,
    IReadOnlyList<string?> RowLabels,
    IReadOnlyList<IReadOnlyList<string>> ColumnValues,
    IReadOnlyList<IReadOnlyList<ProductOptionCell>?> Cells,
    int OptionCount);

/// <summary>
/// One barcode of one of the item's sellable units. The parent product uid is
/// carried because the scan surface navigates to it.
/// </summary>
/// <param name="Value">The barcode value.</param>
/// <param name="ProductUid">The owning item.</param>
/// <param name="OptionWords">The option words, empty when unresolved.</param>
/// <param name="PackName">The pack name, <see langword="null"/> when unresolved.</param>
public sealed record ProductBarcodeDetail(
    string Value,
    Guid ProductUid,
    IReadOnlyList<string> OptionWords,
    string? PackName);
