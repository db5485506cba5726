using System.Collections.Generic;

using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The **edition-gated setting registry** for point-of-sale setup. One <see cref="SettingSpec"/> per setting;
/// the merged list (<see cref="All"/>, grouped by the spec's <see cref="SettingSpec.Tab"/>) is what the setup screen
/// renders. Each setting is gated on an edition feature, and can also carry its **own**
/// <see cref="TalroVia.Application.Security.PermissionKey"/> gate on top of it.
/// </summary>
/// <remarks>
/// The catalog-backed settings take their id from the shared settings catalog (<see cref="SettingsCatalog"/>), so the
/// key is defined once for this screen and the server.
/// </remarks>
[EditionFeature(Feature.PointOfSale)]
public static class PointOfSaleSettings
{
    // ---- the six setting tabs, in display order ----

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabSelling">"Selling"</see>: the home tab.</summary>
    public const string SellingTab = "selling";

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabHeld">"Held bills"</see>: just <see cref="HoldName"/>.</summary>
    public const string HeldTab = "held";

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabGoods">"Goods"</see>: the buy-side settings.</summary>
    public const string GoodsTab = "goods";

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabShortcuts">"Shortcuts"</see>: the shortcut binding panel, hosted by the Setup screen.</summary>
    public const string ShortcutsTab = "shortcuts";

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabPay">"Pay"</see>: the attendance-payout settings, hosted by the Setup screen.</summary>
    public const string PayTab = "pay";

    /// <summary>Tab key — <see cref="SetupPosStringKeys.TabMore">"More"</see>: holds <see cref="Locations"/>, hosted by the Setup screen.</summary>
    public const string MoreTab = "more";

    /// <summary>Id of the <see cref="Keys"/> setting (the shortcut customisation).</summary>
    public const string KeysId = "pos.shortcuts";

    /// <summary>Id of the <see cref="Pay"/> setting (the attendance payout settings).</summary>
    public const string PayId = "pos.attendance_pay";

    /// <summary>Id of the <see cref="Locations"/> setting — the multi-location toggle.</summary>
    public const string LocationsId = "pos.locations";

    /// <summary>The six setting tabs in display order.</summary>
    public static IReadOnlyList<SettingsTabSpec> Tabs { get; } =
    [
        new(SellingTab, SetupPosStringKeys.TabSelling),
        new(HeldTab, SetupPosStringKeys.TabHeld),
        new(GoodsTab, SetupPosStringKeys.TabGoods),
        new(ShortcutsTab, SetupPosStringKeys.TabShortcuts),
        new(PayTab, SetupPosStringKeys.TabPay),
        new(MoreTab, SetupPosStringKeys.TabMore),
    ];

    /// <summary>True for the three hosted tabs ("Shortcuts", "Pay" and "More") — their content is a composed view, not a list of setting rows.</summary>
    public static bool IsHosted(string tabKey) => tabKey is ShortcutsTab or PayTab or MoreTab;

    // ---- the catalog-backed settings ----

    /// <summary>The negative-stock policy — <see cref="SellingTab">Selling</see>.</summary>
    public static SettingSpec Stock { get; } = new(
        SettingsCatalog.NegativeStockPolicySetting.Id, SetupPosStringKeys.StockLabel,
        SetupPosStringKeys.StockHint, SellingTab,
        Synonyms: SetupPosStringKeys.StockSynonyms, Feature: Feature.PointOfSale);

    /// <summary>The below-zero policy — <see cref="SellingTab">Selling</see>.</summary>
    public static SettingSpec BelowZero { get; } = new(
        SettingsCatalog.BelowZeroPolicySetting.Id, SetupPosStringKeys.BelowZeroLabel,
        SetupPosStringKeys.BelowZeroHint, SellingTab,
        Synonyms: SetupPosStringKeys.BelowZeroSynonyms, Feature: Feature.PointOfSale);

    /// <summary>The credit-breach policy — <see cref="SellingTab">Selling</see>, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.CreditBreachPolicySetting"/>.</summary>
    public static SettingSpec Breach { get; } = new(
        SettingsCatalog.CreditBreachPolicySetting.Id, SetupPosStringKeys.BreachLabel,
        SetupPosStringKeys.BreachHint, SellingTab,
        Synonyms: SetupPosStringKeys.BreachSynonyms, Feature: Feature.PointOfSale);

    /// <summary>The default credit limit — <see cref="SellingTab">Selling</see>, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.CreditDefaultLimitSetting"/>.</summary>
    public static SettingSpec DefaultLimit { get; } = new(
        SettingsCatalog.CreditDefaultLimitSetting.Id, SetupPosStringKeys.DefaultLimitLabel,
        SetupPosStringKeys.DefaultLimitHint, SellingTab,
        Synonyms: SetupPosStringKeys.DefaultLimitSynonyms, Feature: Feature.PointOfSale);

    /// <summary>The trade-in limit — <see cref="SellingTab">Selling</see>; gated on the returns feature.</summary>
    public static SettingSpec TradeInLimit { get; } = new(
        SettingsCatalog.TradeInLimitSetting.Id, SetupPosStringKeys.TradeInLimitLabel,
        SetupPosStringKeys.TradeInLimitHint, SellingTab,
        Synonyms: SetupPosStringKeys.TradeInLimitSynonyms, Feature: Feature.ReturnsRefunds);

    /// <summary>Buying from customers — <see cref="SellingTab">Selling</see>.</summary>
    public static SettingSpec BuyFromCustomers { get; } = new(
        SettingsCatalog.BuyFromCustomers.Id, SetupPosStringKeys.BuyFromCustomersLabel,
        SetupPosStringKeys.BuyFromCustomersHint, SellingTab,
        Synonyms: SetupPosStringKeys.BuyFromCustomersSynonyms, Feature: Feature.PointOfSale);

    /// <summary>Whether receiving goods requires a lot and expiry — <see cref="SellingTab">Selling</see>; gated on the lots feature.</summary>
    public static SettingSpec ReceiveRequiresLot { get; } = new(
        SettingsCatalog.ReceiveRequiresLotAndExpiry.Id, SetupPosStringKeys.ReceiveRequiresLotLabel,
        SetupPosStringKeys.ReceiveRequiresLotHint, SellingTab,
        Synonyms: SetupPosStringKeys.ReceiveRequiresLotSynonyms, Feature: Feature.Lots);

    /// <summary>Show the price boxes when purchasing — <see cref="GoodsTab">Goods</see>, next to its group-mates
    /// <see cref="PriceRoundStep"/> and <see cref="SetLotMrp"/>.</summary>
    public static SettingSpec ShowPriceBoxes { get; } = new(
        SettingsCatalog.PurchaseShowPriceBoxes.Id, SetupPosStringKeys.ShowPriceBoxesLabel,
        SetupPosStringKeys.ShowPriceBoxesHint, GoodsTab,
        Synonyms: SetupPosStringKeys.ShowPriceBoxesSynonyms,
        Feature: Feature.PointOfSale);

    /// <summary>Purchase price round step — <see cref="GoodsTab">Goods</see>, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.PurchasePriceRoundStep"/>.</summary>
    public static SettingSpec PriceRoundStep { get; } = new(
        SettingsCatalog.PurchasePriceRoundStep.Id, SetupPosStringKeys.PriceRoundStepLabel,
        SetupPosStringKeys.PriceRoundStepHint, GoodsTab,
        Synonyms: SetupPosStringKeys.PriceRoundStepSynonyms,
        Feature: Feature.PointOfSale);

    /// <summary>Set the lot's MRP when purchasing — <see cref="GoodsTab">Goods</see>; gated on the lots feature.</summary>
    public static SettingSpec SetLotMrp { get; } = new(
        SettingsCatalog.PurchaseSetLotMrp.Id, SetupPosStringKeys.SetLotMrpLabel,
        SetupPosStringKeys.SetLotMrpHint, GoodsTab,
        Synonyms: SetupPosStringKeys.SetLotMrpSynonyms,
        Feature: Feature.Lots);

    /// <summary>Auto-add on repeat scan — <see cref="SellingTab">Selling</see>; no synonyms.</summary>
    public static SettingSpec Repeat { get; } = new(
        SettingsCatalog.RepeatScanIncrements.Id, SetupPosStringKeys.RepeatLabel,
        SetupPosStringKeys.RepeatHint, SellingTab,
        Synonyms: null, Feature: Feature.PointOfSale);

    /// <summary>The "Other Item" feature — <see cref="SellingTab">Selling</see>.</summary>
    public static SettingSpec OtherItem { get; } = new(
        SettingsCatalog.OtherItemEnabled.Id, SetupPosStringKeys.OtherItemLabel,
        SetupPosStringKeys.OtherItemHint, SellingTab,
        Synonyms: SetupPosStringKeys.OtherItemSynonyms, Feature: Feature.PointOfSale);

    /// <summary>Play the scan beep — <see cref="SellingTab">Selling</see>; default-on, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.ScanSound"/>.</summary>
    public static SettingSpec Beep { get; } = new(
        SettingsCatalog.ScanSound.Id, SetupPosStringKeys.BeepLabel,
        SetupPosStringKeys.BeepHint, SellingTab,
        Synonyms: null, Feature: Feature.PointOfSale);

    /// <summary>Scanner Enter does Tender — <see cref="SellingTab">Selling</see>; default-on, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.TenderPrefilled"/>.</summary>
    public static SettingSpec Tender { get; } = new(
        SettingsCatalog.TenderPrefilled.Id, SetupPosStringKeys.TenderLabel,
        SetupPosStringKeys.TenderHint, SellingTab,
        Synonyms: null, Feature: Feature.PointOfSale);

    /// <summary>Ask quantity on add — <see cref="SellingTab">Selling</see>; default-on, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.AskQuantityOnAdd"/>.</summary>
    public static SettingSpec AskQuantity { get; } = new(
        SettingsCatalog.AskQuantityOnAdd.Id, SetupPosStringKeys.AskQuantityLabel,
        SetupPosStringKeys.AskQuantityHint, SellingTab,
        Synonyms: SetupPosStringKeys.AskQuantitySynonyms, Feature: Feature.PointOfSale);

    /// <summary>Hold name required — <see cref="HeldTab">Held bills</see>, backed by
    /// <see cref="TalroVia.Application.Settings.SettingsCatalog.HoldNameRequired"/>.</summary>
    public static SettingSpec HoldName { get; } = new(
        SettingsCatalog.HoldNameRequired.Id, SetupPosStringKeys.HoldNameLabel,
        SetupPosStringKeys.HoldNameHint, HeldTab,
        Synonyms: SetupPosStringKeys.HoldNameSynonyms, Feature: Feature.PointOfSale);

    // ---- settings rendered by hosted tab views ----

    /// <summary>The <see cref="KeysId">Keys</see> setting — the <see cref="ShortcutsTab">Shortcuts</see> tab, whose content
    /// is the key-binding panel hosted by the Setup screen.</summary>
    public static SettingSpec Keys { get; } = new(
        KeysId, SetupPosStringKeys.KeysLabel,
        SetupPosStringKeys.KeysHint, ShortcutsTab,
        Synonyms: SetupPosStringKeys.KeysSynonyms, Feature: Feature.PointOfSale);

    /// <summary>The <see cref="PayId">Pay</see> setting — the <see cref="PayTab">Pay</see> tab. Gated twice: the edition
    /// (<see cref="Feature.HrAttendance"/>) and the permission (<see cref="Permissions.PaySetup"/>).</summary>
    public static SettingSpec Pay { get; } = new(
        PayId, SetupPosStringKeys.PayLabel,
        SetupPosStringKeys.PayHint, PayTab,
        Synonyms: SetupPosStringKeys.PaySynonyms,
        Permission: Permissions.PaySetup, Feature: Feature.HrAttendance);

    /// <summary>The <see cref="LocationsId">Locations</see> setting — the multi-location toggle in the
    /// <see cref="MoreTab">More</see> tab. Gated on <see cref="Feature.Locations"/> only, with no own permission.</summary>
    public static SettingSpec Locations { get; } = new(
        LocationsId, SetupPosStringKeys.LocationsLabel,
        SetupPosStringKeys.LocationsHint, MoreTab,
        Synonyms: SetupPosStringKeys.LocationsSynonyms,
        Feature: Feature.Locations);

    /// <summary>Every setting, in display order.</summary>
    public static IReadOnlyList<SettingSpec> All { get; } =
    [
        Stock, BelowZero, Breach, DefaultLimit, TradeInLimit, BuyFromCustomers, ReceiveRequiresLot, Repeat, OtherItem, Beep, Tender, AskQuantity, HoldName,
        ShowPriceBoxes, PriceRoundStep, SetLotMrp,
        Keys, Pay, Locations,
    ];
}
