using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Resolves which products a bulk edit works on.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IBulkEditSources
{
    /// <summary>
    /// bringOptions says whether the options of a product family come in with it.
    /// </summary>
    BulkEditSourceResult Resolve(BulkEditSource source, bool bringOptions);

    /// <summary>
    /// search narrows the documents offered, and limit caps how many come back.
    /// </summary>
    IReadOnlyList<BulkEditDocumentChoice> RecentDocuments(BulkEditDocumentKind kind, string search, int limit);

    BulkEditFilterIndex ReadFilterIndex();
}

/// <summary>The kinds of document a bulk edit can start from.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditDocumentKind
{
    /// <summary>
    /// Starts at 1. ImportRecord lets an edit start from an import record's products.
    /// </summary>
    GoodsReceived = 1,
    PurchaseOrder,
    PurchaseBill,
    PurchaseReturn,
    StockCount,
    StockAdjustment,
    Transfer,
    PriceList,
    Promotion,
    ImportRecord,
}

/// <summary>Where the products of a bulk edit come from.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditSourceKind
{
    /// <summary>
    /// AllActive is 1 and the default choice. Worklist and Document need a worklist or a document
    /// chosen with them.
    /// </summary>
    AllActive = 1,
    Filter,
    Category,
    Brand,
    Supplier,
    OptionValue,
    Document,
    Worklist,
    Codes,
    Products,
}

/// <summary>Ready-made product lists a bulk edit can start from.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditWorklist
{
    Incomplete = 1,
    NoBarcode,
    NoCategory,
    /// <summary>
    /// The 90-day window is fixed by the member name.
    /// </summary>
    NotSoldIn90Days,
    LowStock,
    OutOfStock,
    Reorder,
    Expiring,
}
