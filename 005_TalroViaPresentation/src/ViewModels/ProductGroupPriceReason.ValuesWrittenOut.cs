/*
 * Why a group price applies: retail, set for group, percentage, held at minimum.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductGroupPriceReason
{
    Retail = 1,
    SetForGroup = 2,
    GroupPercentage = 3,
    HeldAtMinimum = 4,
}
