using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What a column's cells must parse as — NOT every kind CSV.cs names. CSV.cs also names
/// slug, TrackingMode, SellingUnitMode and bool, but they are advanced settings a bulk file is
/// deliberately not given: a brand-new product starts basic.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductImportColumnKind
{
    /// <summary>
    /// Free text, taken as written.
    /// </summary>
    Text = 1,

    /// <summary>Major units of a possibly-null currency.</summary>
    Money = 2,
    /// <summary>
    /// A quantity in the product's unit.
    /// </summary>
    Quantity = 3,
    /// <summary>
    /// A whole number with no fraction.
    /// </summary>
    WholeNumber = 4,
    /// <summary>
    /// A percentage.
    /// </summary>
    Percent = 5,

    /// <summary>One word the import reads on its own; the exact words are in the product template's Lists sheet, the one word a file may use another way being on that sheet with it.</summary>
    YesNo = 6,

    /// <summary>
    /// A word from one of a closed set of codes the core defines — the kind of arrangement, the
    /// pack purpose, the batch tie, an expiry response, the condition a used unit is sold in, what
    /// a pharmacy product is grouped under, and the kettle or charger or card a pack is bought and
    /// sold as. One column, one set, because each is a word the product acts on by its CODE and a
    /// file could not be typed more safely any other way.
    /// </summary>
    Enum = 7,

    /// <summary>A unit the shop already has, named by its code.</summary>
    Unit = 8,

    /// <summary>Resolved fresh by name when the import saves; two rows naming one category must come out the SAME one, which a snapshot loaded once at preview cannot promise while another computer is taking categories too.</summary>
    Category = 9,
    /// <summary>
    /// Resolved by name, in the same way as Category.
    /// </summary>
    Brand = 10,
    TaxGroup = 11,

    /// <summary>'|'-separated codes — a pipe never occurs in a real name or barcode, and a comma would have had to be escaped by someone editing by hand.</summary>
    PipeList = 12,
    /// <summary>
    /// A single barcode.
    /// </summary>
    Barcode = 13,
    /// <summary>
    /// A stock code; duplicates against the shop and the file are reported as duplicates.
    /// </summary>
    Sku = 14,
    /// <summary>
    /// A tile colour.
    /// </summary>
    Colour = 15
}
