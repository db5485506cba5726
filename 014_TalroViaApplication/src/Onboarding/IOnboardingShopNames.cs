/*
 * Exposes the shop, location and register names that onboarding uses.
 */
namespace TalroVia.Application.Onboarding;

public interface IOnboardingShopNames
{
    string ShopName { get; }
    string LocationName { get; }
    string RegisterName { get; }
}
