using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// The words for why a library name was not brought into the shop, one key per reason.
/// </summary>
[EditionFeature(Feature.Library)]
public static class CatalogueLibraryWords
{
    /// <summary>
    /// A reason not listed here, including one added later, reads as "not written" rather than throwing.
    /// </summary>
    public static ResourceKey ReasonOf(AddLibraryReason reason) => reason switch
    {
        AddLibraryReason.MissingPrice => CatalogueLibraryStringKeys.ReasonMissingPrice,
        AddLibraryReason.PriceAboveMrp => CatalogueLibraryStringKeys.ReasonPriceAboveMrp,
        AddLibraryReason.AlreadyInShop => CatalogueLibraryStringKeys.ReasonAlreadyInShop,
        AddLibraryReason.UnknownItem => CatalogueLibraryStringKeys.ReasonUnknownItem,
        AddLibraryReason.UnknownPack => CatalogueLibraryStringKeys.ReasonUnknownPack,
        AddLibraryReason.LotsMissing => CatalogueLibraryStringKeys.ReasonLotsMissing,
        AddLibraryReason.PermissionMissing => CatalogueLibraryStringKeys.ReasonPermissionMissing,
        AddLibraryReason.NegativeFigure => CatalogueLibraryStringKeys.ReasonNegativeFigure,
        AddLibraryReason.Repeated => CatalogueLibraryStringKeys.ReasonRepeated,
        AddLibraryReason.NotAddable => CatalogueLibraryStringKeys.ReasonNotAddable,
        AddLibraryReason.FamilyArchived => CatalogueLibraryStringKeys.ReasonFamilyArchived,
        AddLibraryReason.PriceBelowMinimum => CatalogueLibraryStringKeys.ReasonPriceBelowMinimum,
        AddLibraryReason.PackSizeInvalid => CatalogueLibraryStringKeys.ReasonPackSizeInvalid,
        _ => CatalogueLibraryStringKeys.ReasonNotWritten,
    };
}
