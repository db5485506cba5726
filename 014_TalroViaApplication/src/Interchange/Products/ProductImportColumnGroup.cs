using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Which part of the import a column is read by, and which sheet of the template its cells sit on —
/// carried on the column rather than on the sheet, so a sheet can collect a group of columns without
/// the code's own grouping changing with where a sheet happens to lead. Grouping across sheets, so
/// that no group's cells straddle them, is what keeps a group's own sample row adjacent to its own
/// columns.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductImportColumnGroup
{
    /// <summary>What the product IS and what is written beside it, always read.</summary>
    Core = 1,

    /// <summary>A unit, category, brand, tax group or part list: one value, resolved against what the shop holds before any row is planned.</summary>
    Classification = 2,

    /// <summary>What is printed on the label and how an item is found on the counter — not stock.</summary>
    Counter = 3,

    /// <summary>Where stock lives and when it is raised again — one state per shop, since a product's own settings are one shop's.</summary>
    Stock = 4,

    /// <summary>Per-batch bookkeeping; the product says whether its own stock is batch-managed before a batch row is read as proof that a batch MUST be given.</summary>
    Batches = 5,

    /// <summary>Per-unit serial tracking; the product says whether its own stock is individually serialised, for the same reason Batches says its own line.</summary>
    Serials = 6,

    /// <summary>Facts a medicine needs that a generic product does not.</summary>
    Pharmacy = 7,

    /// <summary>The bigger unit a product is bought and sold in, as well as, or instead of, its own.</summary>
    Packs = 8,

    /// <summary>Several sellable versions of one underlying product.</summary>
    Variants = 9
}
