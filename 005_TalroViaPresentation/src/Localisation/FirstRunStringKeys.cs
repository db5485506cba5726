namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words onboarding fills the first shop in with. They are stored values, not chrome: the unprovisioned demo
/// named that first shop "TalroVia", which read as the product's name on the provisioning and login screens and
/// as the shop's name on Sales and the receipt — every place the shop identifies itself. Held in the catalogs so
/// the customer decides what that shop is called, and so no invoice ever prints the product's name where the
/// customer's shop belongs.
/// </summary>
public static class FirstRunStringKeys
{
    /// <summary>
    /// These three defaults fill the first shop's name, location and register. As stored values,
    /// editing the catalog later does not change a shop that already exists.
    /// </summary>
    public static readonly ResourceKey ShopDefaultName = ResourceKey.For("onboarding.shop.default-name");
    public static readonly ResourceKey ShopDefaultLocation = ResourceKey.For("onboarding.shop.default-location");
    public static readonly ResourceKey ShopDefaultRegister = ResourceKey.For("onboarding.shop.default-register");
}
