/*
 * Gives each offline business type an explicit number; Bakery through Cosmetics follow Other at 9
 * to 15, so numeric order does not group them.
 */
namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// One row per offline business type.
/// </summary>
public enum AccessBusinessType
{
    GroceryGeneral = 1,
    Pharmacy = 2,
    ClothingFootwear = 3,
    MobilesElectronics = 4,
    RestaurantCafe = 5,
    WholesaleDistribution = 6,
    Services = 7,
    Other = 8,
    Bakery = 9,
    Shoes = 10,
    Supermarket = 11,
    Computers = 12,
    Appliances = 13,
    Stationery = 14,
    Cosmetics = 15,
}
