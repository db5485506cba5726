using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// The customer display's presentation switches, read as one plain value.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayOptions
{
    /// <summary>Which arrangement of the lines to draw.</summary>
    public CustomerDisplayLayout Layout { get; init; }

    /// <summary>Dark theme, or the bright default.</summary>
    public bool Dark { get; init; }

    /// <summary>Discounts shown on each line rather than only at the total.</summary>
    /// <remarks>
    /// The setting is stored as "total" for discounts at the total only; any other
    /// value shows them on the lines.
    /// </remarks>
    public bool DiscountsOnLines { get; init; } = true;

    /// <summary>Where the tax lives on the display.</summary>
    public CustomerDisplayTaxMode Tax { get; init; }

    /// <summary>The per-piece price of each ringing line.</summary>
    public bool ShowUnitPrice { get; init; } = true;

    /// <summary>What the customer saved.</summary>
    public bool ShowSavings { get; init; } = true;

    /// <summary>The running piece count.</summary>
    public bool ShowItemCount { get; init; } = true;

    /// <summary>The chosen customer.</summary>
    public bool ShowCustomer { get; init; }

    /// <summary>Chrome scale as a percentage (25–150); 100 is the design size.</summary>
    public int ScalePercent { get; init; } = 100;

    /// <summary>Draw the shop logo.</summary>
    public bool ShowLogo { get; init; } = true;

    /// <summary>Logo scale as a percentage (50–300); 100 is the arrangement's reference size.</summary>
    public int LogoSizePercent { get; init; } = 100;

    /// <summary>Show the shop-name headline.</summary>
    public bool ShowShopName { get; init; } = true;

    /// <summary>The shop-name headline.</summary>
    public string ShopName { get; init; } = string.Empty;

    /// <summary>Size for the shop-name headline (60–200); 100 is the chrome reference.</summary>
    public int ShopNameSizePercent { get; init; } = 100;

    /// <summary>The Urdu shop-name headline.</summary>
    public string ShopNameUrdu { get; init; } = string.Empty;

    /// <summary>Size for the Urdu headline (60–200).</summary>
    public int ShopNameUrduSizePercent { get; init; } = 100;

    /// <summary>Whether only the Urdu shop name is shown.</summary>
    public bool ShopNameUrduOnly { get; init; }

    /// <summary>Size for the idle screen text (60–200).</summary>
    public int IdleSizePercent { get; init; } = 100;

    /// <summary>Optional Urdu idle line.</summary>
    public string IdleMessageUrdu { get; init; } = string.Empty;

    /// <summary>Size for the idle Urdu line (60–200).</summary>
    public int IdleUrduSizePercent { get; init; } = 100;

    /// <summary>Reads the whole display section, resolving each choice through <see cref="SettingsCatalog"/>'s safe tokens.</summary>
    /// <param name="settings">The settings resolution service.</param>
    /// <param name="scope">The requesting station's scope.</param>
    /// <param name="businessType">The database's business type, for the layout fallback.</param>
    public static CustomerDisplayOptions Read(SettingsService settings, SettingScopeContext scope, BusinessType businessType)
    {
        // Only the settings service is checked here; the scope and business type pass through
        // unchecked to the calls that use them.
        ArgumentNullException.ThrowIfNull(settings);

        // Every choice resolves to a definite value, so an unknown or unreadable stored token
        // never throws. A theme other than exactly "dark" gives the bright theme, and a discount
        // value other than exactly "total" keeps discounts on the lines. Any tax token besides
        // "line" or "off" falls back to the total. All three token checks are ordinal and
        // case-sensitive, so "Dark" or "LINE" take the fallback. The four size percentages are
        // clamped by their own helpers, and each range differs: scale 25–150, logo 50–300, text
        // 60–200. For example, a stored scale of "400" becomes 150, a logo size of "20" becomes
        // 50, and an unparsable text size becomes 100. The boolean switches and the free texts are
        // taken as the settings service returns them, with no change. Because the fallbacks here
        // decide the defaults, the initializer defaults on the properties only apply when the
        // record is built some other way.
        return new CustomerDisplayOptions
        {
            Layout = CustomerDisplayLayouts.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayLayout, in scope).Value, businessType),
            Dark = string.Equals(settings.Effective(SettingsCatalog.CustomerDisplayTheme, in scope).Value, "dark", StringComparison.Ordinal),
            DiscountsOnLines = !string.Equals(settings.Effective(SettingsCatalog.CustomerDisplayShowDiscounts, in scope).Value, "total", StringComparison.Ordinal),
            Tax = settings.Effective(SettingsCatalog.CustomerDisplayShowTax, in scope).Value switch
            {
                "line" => CustomerDisplayTaxMode.Line,
                "off" => CustomerDisplayTaxMode.Off,
                _ => CustomerDisplayTaxMode.Total
            },
            ShowUnitPrice = settings.Effective(SettingsCatalog.CustomerDisplayShowUnitPrice, in scope).Value,
            ShowSavings = settings.Effective(SettingsCatalog.CustomerDisplayShowSavings, in scope).Value,
            ShowItemCount = settings.Effective(SettingsCatalog.CustomerDisplayShowItemCount, in scope).Value,
            ShowCustomer = settings.Effective(SettingsCatalog.CustomerDisplayShowCustomer, in scope).Value,
            ScalePercent = CustomerDisplayScales.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayScale, in scope).Value),
            ShowLogo = settings.Effective(SettingsCatalog.CustomerDisplayShowLogo, in scope).Value,
            LogoSizePercent = CustomerDisplayLogoSizes.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayLogoSize, in scope).Value),
            ShowShopName = settings.Effective(SettingsCatalog.CustomerDisplayShowShopName, in scope).Value,
            ShopName = settings.Effective(SettingsCatalog.CustomerDisplayShopName, in scope).Value,
            ShopNameSizePercent = CustomerDisplayTextSizes.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayShopNameSize, in scope).Value),
            ShopNameUrdu = settings.Effective(SettingsCatalog.CustomerDisplayShopNameUrdu, in scope).Value,
            ShopNameUrduSizePercent = CustomerDisplayTextSizes.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayShopNameUrduSize, in scope).Value),
            ShopNameUrduOnly = settings.Effective(SettingsCatalog.CustomerDisplayShopNameUrduOnly, in scope).Value,
            IdleSizePercent = CustomerDisplayTextSizes.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayIdleSize, in scope).Value),
            IdleMessageUrdu = settings.Effective(SettingsCatalog.CustomerDisplayIdleMessageUrdu, in scope).Value,
            IdleUrduSizePercent = CustomerDisplayTextSizes.Resolve(settings.Effective(SettingsCatalog.CustomerDisplayIdleUrduSize, in scope).Value),
        };
    }
}
