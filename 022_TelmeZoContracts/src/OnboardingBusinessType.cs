/*
 * Eight onboarding business types numbered 0 to 7; Other is value 7.
 */
namespace TelmeZo.Contracts;

public enum OnboardingBusinessType
{
    GroceryGeneral,
    Pharmacy,
    ClothingFootwear,
    MobilesElectronics,
    RestaurantCafe,
    WholesaleDistribution,
    Services,
    Other,
}
