namespace TalroVia.Presentation.Localisation;

using TalroVia.Domain.Catalog;

/// <summary>The string keys of the shared library screens - the Add Products page and the import
/// screen. Every word Brarivan shows on those screens cites one of these, so a word can hold one true
/// meaning everywhere. They run beside the catalogue-management screens'
/// <see cref="CatalogueStringKeys"/>, and the same rule holds: a key names what a word MEANS, not
/// where it sits - a word said in two places holds one key.</summary>
public static class CatalogueLibraryStringKeys
{
    /// <summary>
    /// What the import screen says it recognised in the chosen file, and where it will send it;
    /// each key holds one meaning on whichever screen says it.
    /// </summary>
    public static readonly ResourceKey ImportRecognised = ResourceKey.For("library.import.recognised");
    public static readonly ResourceKey ImportRouting = ResourceKey.For("library.import.routing");
    /// <summary>The product-data tile's heading.</summary>
    public static readonly ResourceKey ImportTileProducts = ResourceKey.For("library.import.tile_products");
    /// <summary>
    /// The product-data tile's explanation, the partner of the heading above it.
    /// </summary>
    public static readonly ResourceKey ImportTileProductsDesc = ResourceKey.For("library.import.tile_products_desc");
    /// <summary>The library tile's heading.</summary>
    public static readonly ResourceKey ImportTileLibrary = ResourceKey.For("library.import.tile_library");
    /// <summary>The library tile's explanation.</summary>
    public static readonly ResourceKey ImportTileLibraryDesc = ResourceKey.For("library.import.tile_library_desc");
    /// <summary>
    /// The import screen's note about the names the file brings; the import result's classification
    /// note keeps its own key under ImportNamesAllLibrary.
    /// </summary>
    public static readonly ResourceKey ImportNamesNote = ResourceKey.For("library.import.names_note");

    /// <summary>The import result's headline when the file reached the library alone.</summary>
    public static readonly ResourceKey ImportDoneHeadlineLibrary = ResourceKey.For("library.import.done_headline_library");
    /// <summary>The import result's headline when the file reached the library AND wrote records
    /// in one go.</summary>
    public static readonly ResourceKey ImportDoneHeadlineBoth = ResourceKey.For("library.import.done_headline_both");
    /// <summary>The import result's closing line when the library alone was brought.</summary>
    public static readonly ResourceKey ImportDoneMessageLibrary = ResourceKey.For("library.import.done_message_library");
    /// <summary>How a product file's tile in the import result is headed.</summary>
    public static readonly ResourceKey ImportDoneTileProducts = ResourceKey.For("library.import.done_tile_products");
    /// <summary>How the library tile in the import result is headed.</summary>
    public static readonly ResourceKey ImportDoneTileLibrary = ResourceKey.For("library.import.done_tile_library");
    /// <summary>The import result's note that everything the file brings got the chosen
    /// classification.</summary>
    public static readonly ResourceKey ImportNamesAllLibrary = ResourceKey.For("library.import.names_all_library");
    /// <summary>The import result's warning that its prices were not written.</summary>
    public static readonly ResourceKey ImportPricesWarning = ResourceKey.For("library.import.prices_warning");
    /// <summary>How the import's confirmation headlines a library-alone adding.</summary>
    public static readonly ResourceKey ImportConfirmLibrary = ResourceKey.For("library.import.confirm_library");
    /// <summary>
    /// The confirmation's headline when the library is brought beside records, kept apart from
    /// ImportConfirmLibrary so each case reads as its own sentence.
    /// </summary>
    public static readonly ResourceKey ImportConfirmAlsoLibrary = ResourceKey.For("library.import.confirm_also_library");
    /// <summary>One line of the import result's rundown.</summary>
    public static readonly ResourceKey ImportDoneLibrary = ResourceKey.For("library.import.done_library");
    /// <summary>
    /// The rundown line for records written, the partner of ImportDoneLibrary's line for the
    /// library.
    /// </summary>
    public static readonly ResourceKey ImportDoneRecord = ResourceKey.For("library.import.done_record");
    /// <summary>The import result's line when some names are waiting for someone in charge to approve them.</summary>
    public static readonly ResourceKey ImportNeedsApproval = ResourceKey.For("library.import.needs_approval");
    /// <summary>
    /// Said when this till is not the main computer; the key sits outside the import prefix, so
    /// other library screens can cite the same meaning.
    /// </summary>
    public static readonly ResourceKey NotMainComputer = ResourceKey.For("library.not_main_computer");

    /// <summary>Why an imported name was not brought in.</summary>
    public static readonly ResourceKey ReasonMissingPrice = ResourceKey.For("library.add.reason.missing_price");
    /// <summary>
    /// The reasons below share the library.add.reason prefix with ReasonMissingPrice: each one
    /// names a single cause, so one refused name maps to exactly one key.
    /// </summary>
    public static readonly ResourceKey ReasonPriceAboveMrp = ResourceKey.For("library.add.reason.price_above_mrp");
    public static readonly ResourceKey ReasonPriceBelowMinimum = ResourceKey.For("library.add.reason.price_below_minimum");
    public static readonly ResourceKey ReasonPackSizeInvalid = ResourceKey.For("library.add.reason.pack_size_invalid");
    /// <summary>
    /// A name the shop already holds, kept apart from ReasonRepeated below so the two causes stay
    /// distinct.
    /// </summary>
    public static readonly ResourceKey ReasonAlreadyInShop = ResourceKey.For("library.add.reason.already_in_shop");
    public static readonly ResourceKey ReasonUnknownItem = ResourceKey.For("library.add.reason.unknown_item");
    public static readonly ResourceKey ReasonUnknownPack = ResourceKey.For("library.add.reason.unknown_pack");
    /// <summary>
    /// The reasons from ReasonMissingPrice to here cover the name's own data; those after
    /// ReasonPermissionMissing add the remaining causes.
    /// </summary>
    public static readonly ResourceKey ReasonLotsMissing = ResourceKey.For("library.add.reason.lots_missing");

    /// <summary>Why a library or product gate refused because the caller had not the catalogue permission.</summary>
    public static readonly ResourceKey ReasonPermissionMissing = ResourceKey.For("library.add.reason.permission_missing");
    public static readonly ResourceKey ReasonNegativeFigure = ResourceKey.For("library.add.reason.negative_figure");
    /// <summary>
    /// A name given more than once, as opposed to one the shop already has.
    /// </summary>
    public static readonly ResourceKey ReasonRepeated = ResourceKey.For("library.add.reason.repeated");
    public static readonly ResourceKey ReasonNotAddable = ResourceKey.For("library.add.reason.not_addable");
    /// <summary>
    /// Refused because the record was not written, kept apart from ReasonNotAddable so each reason
    /// reads as its own cause.
    /// </summary>
    public static readonly ResourceKey ReasonNotWritten = ResourceKey.For("library.add.reason.not_written");
    /// <summary>
    /// The product's family is archived, a cause apart from an unknown item or pack.
    /// </summary>
    public static readonly ResourceKey ReasonFamilyArchived = ResourceKey.For("library.add.reason.family_archived");
}
