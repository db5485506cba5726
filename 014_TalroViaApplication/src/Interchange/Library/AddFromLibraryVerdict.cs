using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// How an Add from Library run ended. <see cref="Added"/> and <see cref="PartlyAdded"/> both mean
/// something went into the shop.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public enum AddFromLibraryVerdict
{
    /// <summary>
    /// No member has an explicit value, so Added is 0 and the default. Inserting or reordering
    /// members renumbers every later verdict.
    /// </summary>
    Added,
    PartlyAdded,
    Refused,
    NeedsApproval,
    NotMainComputer,
    NothingAdded,
    Stopped,

    /// <summary>Too many items at once, so nothing was done at all.</summary>
    TooMany,
}

/// <summary>
/// Why an item from the library was not added.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public enum AddLibraryReason
{
    /// <summary>
    /// Numbering starts at 1, so 0 is not a reason. A default value reads as "no reason given".
    /// </summary>
    MissingPrice = 1,
    PriceAboveMrp,
    AlreadyInShop,
    UnknownItem,
    UnknownPack,
    LotsMissing,
    PermissionMissing,
    NegativeFigure,
    Repeated,

    /// <summary>The model refused to add the item.</summary>
    NotAddable,

    NotWritten,

    FamilyArchived,

    /// <summary>
    /// The price was below the item's own minimum selling price.
    /// </summary>
    PriceBelowMinimum,

    PackSizeInvalid,
}
