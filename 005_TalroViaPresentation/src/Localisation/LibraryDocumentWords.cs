using TalroVia.Application.Catalog;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Maps each library document to its title and footer keys, one pair per document kind.
/// </summary>
public static class LibraryDocumentWords
{
    /// <summary>
    /// Any document not listed here, including a value added later, falls to the devices wording
    /// rather than throwing.
    /// </summary>
    public static ResourceKey Key(LibraryDocument document) => document switch
    {
        LibraryDocument.Receipt => CatalogueLibraryBuyingStringKeys.DocReceipt,
        LibraryDocument.PurchaseInvoice => CatalogueLibraryBuyingStringKeys.DocPurchase,
        LibraryDocument.SupplierOrder => CatalogueLibraryBuyingStringKeys.DocOrder,
        LibraryDocument.StockAdjustment => CatalogueLibraryBuyingStringKeys.DocAdjustment,
        _ => CatalogueLibraryBuyingStringKeys.DocDevices,
    };

    /// <summary>
    /// Keep this switch in step with Key, so a document's title and footer always come from the
    /// same kind.
    /// </summary>
    public static ResourceKey FooterKey(LibraryDocument document) => document switch
    {
        LibraryDocument.Receipt => CatalogueLibraryBuyingStringKeys.FooterReceipt,
        LibraryDocument.PurchaseInvoice => CatalogueLibraryBuyingStringKeys.FooterPurchase,
        LibraryDocument.SupplierOrder => CatalogueLibraryBuyingStringKeys.FooterOrder,
        LibraryDocument.StockAdjustment => CatalogueLibraryBuyingStringKeys.FooterAdjustment,
        _ => CatalogueLibraryBuyingStringKeys.FooterDevices,
    };
}
