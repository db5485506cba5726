/*
 * Confirmable actions numbered implicitly from ArchiveProduct at 1 to RemoveLine at 13, so
 * inserting a member partway renumbers every later one.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ConfirmableAction
{
    ArchiveProduct = 1,

    ArchiveCategory,

    ArchiveBrand,

    ArchiveLocation,

    ArchiveCustomer,

    ClearSale,

    CloseRegister,

    ResetReplenishmentLevels,

    ArchivePaymentMethod,

    HoldSale,

    ClearAllHeldOrders,

    CloseWithCartInProgress,

    RemoveLine
}
