/*
 * Maps each library document to two catalogue buying-string keys, one naming the document and one
 * for its footer. Each switch has the same five arms, and any value outside Receipt, Purchase,
 * Order and Adjustment falls to the devices keys.
 */
using TalroVia.Application.Catalog;

namespace TalroVia.Presentation.Localisation;

public static class LibraryDocumentWords
{
    /// <summary>
    /// Any document outside the four named arms, including an undefined enum value, reads as the
    /// devices document. A new document kind with no arm of its own takes the devices word.
    /// </summary>
    public static ResourceKey Key(LibraryDocument document) => document switch
    {
        LibraryDocument.Receipt => CatalogueLibraryBuyingStringKeys.DocReceipt,
        LibraryDocument.Purchase => CatalogueLibraryBuyingStringKeys.DocPurchase,
        LibraryDocument.Order => CatalogueLibraryBuyingStringKeys.DocOrder,
        LibraryDocument.Adjustment => CatalogueLibraryBuyingStringKeys.DocAdjustment,
        _ => CatalogueLibraryBuyingStringKeys.DocDevices,
    };

    /// <summary>
    /// Mirrors Key arm for arm. A new document kind needs an arm in both switches, or its title and
    /// footer can name different documents.
    /// </summary>
    public static ResourceKey FooterKey(LibraryDocument document) => document switch
    {
        LibraryDocument.Receipt => CatalogueLibraryBuyingStringKeys.FooterReceipt,
        LibraryDocument.Purchase => CatalogueLibraryBuyingStringKeys.FooterPurchase,
        LibraryDocument.Order => CatalogueLibraryBuyingStringKeys.FooterOrder,
        LibraryDocument.Adjustment => CatalogueLibraryBuyingStringKeys.FooterAdjustment,
        _ => CatalogueLibraryBuyingStringKeys.FooterDevices,
    };
}
