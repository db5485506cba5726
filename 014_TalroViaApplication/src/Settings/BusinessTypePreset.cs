/*
 * Builds, on first use, a fixed table of the settings each business type is seeded with, and hands
 * out one type's list through For. Build starts from hand-written entries, appends a hidden-pages
 * entry taken from BusinessTypePages and a return-window entry taken from
 * BusinessTypeReturnWindows, and then checks every entry against SettingsCatalog. Any entry that
 * fails a check throws while the table is being built, so the class never serves a partial map.
 */
using TalroVia.Application.Inventory;

namespace TalroVia.Application.Settings;

/// <summary>
/// The settings each business type is given the moment it is chosen, so that what the store offers
/// suits it before the shopkeeper has been asked a single question. A preset writes through ordinary
/// defined settings only.
/// </summary>
public static class BusinessTypePreset
{
    /// <summary>
    /// Each reason list holds entries separated by '|'. Each entry is a reason label, a ':', and
    /// one handling: write-off, quarantine or sellable. The bakery list sends every reason to
    /// write-off.
    /// </summary>
    private const string FoodReasons = "Expired:write-off|Damaged or leaking:quarantine|Wrong item:sellable|Incorrect quantity:sellable|Changed mind:sellable|Other:sellable";
    private const string SupermarketReasons = "Expired:write-off|Damaged or leaking:quarantine|Defective on arrival:quarantine|Warranty claim:quarantine|Wrong item:sellable|Not compatible:sellable|Incorrect quantity:sellable|Changed mind:sellable|Other:sellable";
    private const string BakeryReasons = "Stale or spoiled:write-off|Damaged:write-off|Wrong item:write-off|Incorrect quantity:write-off|Other:write-off";
    private const string PharmacyReasons = "Expired:write-off|Near expiry:quarantine|Damaged packing:quarantine|Wrong medicine:sellable|Prescription changed:sellable|Incorrect quantity:sellable|Recalled:quarantine|Other:sellable";
    private const string GarmentReasons = "Wrong size:sellable|Does not fit:sellable|Defective or stitching fault:quarantine|Colour or style:sellable|Wrong item:sellable|Changed mind:sellable|Other:sellable";
    private const string ShoeReasons = "Wrong size:sellable|Does not fit:sellable|Defective sole or stitching:quarantine|Changed mind:sellable|Wrong item:sellable|Other:sellable";
    private const string DeviceReasons = "Defective on arrival:quarantine|Warranty claim:quarantine|Not as described:quarantine|Wrong model:sellable|Not compatible:sellable|Damaged in transit:quarantine|Changed mind:sellable|Other:sellable";
    private const string StationeryReasons = "Damaged or misprinted:quarantine|Missing pages:quarantine|Wrong edition:sellable|Wrong item:sellable|Changed mind:sellable|Other:sellable";
    private const string CosmeticsReasons = "Seal broken:write-off|Damaged or leaking:quarantine|Expired:write-off|Wrong shade:sellable|Skin reaction:write-off|Wrong item:sellable|Changed mind:sellable|Other:sellable";

    /// <summary>
    /// Because this is a static readonly initializer, an exception thrown by Check reaches callers
    /// wrapped in a TypeInitializationException. Every later use of the class then fails the same
    /// way.
    /// </summary>
    private static readonly IReadOnlyDictionary<BusinessType, IReadOnlyList<PresetSetting>> Map = Build();

    /// <summary>
    /// The settings a type is given, already checked against the catalogue; empty for a type that
    /// has no preset.
    /// </summary>
    public static IReadOnlyList<PresetSetting> For(BusinessType type) =>
        Map.TryGetValue(type, out IReadOnlyList<PresetSetting>? settings) ? settings : Array.Empty<PresetSetting>();

    /// <summary>
    /// The whole map, checked against <see cref="SettingsCatalog"/>: a preset that names a setting the
    /// catalogue does not define, that is scoped to a person or a branch only, that is irreversible, or
    /// that carries a value its own definition refuses, fails the first time this class is used.
    /// </summary>
    private static Dictionary<BusinessType, IReadOnlyList<PresetSetting>> Build()
    {
        // Each type's list holds only the entries written here. Hardware and Wholesale get a stock
        // policy and nothing else, while Restaurant and Wholesale get no return reasons. A type
        // left out of this dictionary never receives hidden pages, but it can still receive a
        // return window from the later loop.
        var map = new Dictionary<BusinessType, IReadOnlyList<PresetSetting>>
        {
            [BusinessType.Kiryana] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                DiscountColumn(),
                ReturnReasons(FoodReasons),
            ],
            [BusinessType.Supermarket] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                DiscountColumn(),
                ReturnReasons(SupermarketReasons),
            ],
            [BusinessType.Bakery] = [StockPolicy(NegativeStockPolicy.Allowed), ReturnReasons(BakeryReasons)],
            [BusinessType.Pharmacy] =
            [
                StockPolicy(NegativeStockPolicy.Blocked),
                Flag(SettingsCatalog.ReceiptShowsBatch),
                Flag(SettingsCatalog.AskQuantityOnAdd),
                ReturnReasons(PharmacyReasons),
            ],
            [BusinessType.Apparel] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                Flag(SettingsCatalog.ReceiptDesignBarcode),
                ReturnReasons(GarmentReasons),
            ],
            [BusinessType.Shoes] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                Flag(SettingsCatalog.ReceiptDesignBarcode),
                ReturnReasons(ShoeReasons),
            ],
            [BusinessType.Stationery] = [StockPolicy(NegativeStockPolicy.Allowed), ReturnReasons(StationeryReasons)],
            [BusinessType.Cosmetics] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                DiscountColumn(),
                ReturnReasons(CosmeticsReasons),
            ],
            [BusinessType.Wholesale] = [StockPolicy(NegativeStockPolicy.Blocked)],
            [BusinessType.Restaurant] =
            [
                StockPolicy(NegativeStockPolicy.Allowed),
                new PresetSetting(SettingsCatalog.HoldNameRequired, SettingValue.FromFlag(true)),
            ],
            [BusinessType.Electronics] = [StockPolicy(NegativeStockPolicy.Blocked), .. DeviceShop()],
            [BusinessType.Computers] = [StockPolicy(NegativeStockPolicy.Blocked), .. DeviceShop()],
            [BusinessType.Appliances] = [StockPolicy(NegativeStockPolicy.Blocked), .. DeviceShop()],
            [BusinessType.Hardware] = [StockPolicy(NegativeStockPolicy.AllowedWithApproval)],
            [BusinessType.General] = [StockPolicy(NegativeStockPolicy.Allowed), DiscountColumn()],
        };

        // The keys are copied first so the loop can replace each type's list without enumerating
        // the dictionary it is changing.
        foreach (BusinessType type in map.Keys.ToArray())
        {
            IReadOnlyList<string> hidden = BusinessTypePages.HiddenBy(type);
            if (hidden.Count > 0)
            {
                // The spread builds a new list rather than adding to the old one, and the
                // hidden-pages entry lands after the hand-written entries. A type with no hidden
                // pages gets no entry at all, rather than an empty one.
                map[type] = [.. map[type], new PresetSetting(SettingsCatalog.NavigationHiddenPages, SettingValue.FromText(BusinessTypePages.Format(hidden)))];
            }
        }

        // This loop runs after the hidden-pages loop, so the return window is always the last
        // entry of a type's list.
        foreach (BusinessType type in BusinessTypeReturnWindows.Types)
        {
            // The null-forgiving Value cannot fail, because Types yields exactly the keys DaysFor
            // looks up. GetValueOrDefault covers a type that has a window but no hand-written
            // list. For example, Bakery ends as its stock policy, its return reasons, any hidden
            // pages and then 1 day.
            map[type] = [.. map.GetValueOrDefault(type, Array.Empty<PresetSetting>()), new PresetSetting(SettingsCatalog.ReturnsWindowDays, SettingValue.FromNumber(BusinessTypeReturnWindows.DaysFor(type)!.Value))];
        }

        // Validation runs last so that the derived entries are checked as well as the hand-written
        // ones.
        foreach ((BusinessType type, IReadOnlyList<PresetSetting> settings) in map)
        {
            foreach (PresetSetting entry in settings)
            {
                Check(type, entry);
            }
        }

        return map;
    }

    /// <summary>
    /// Turns on the discount column on the receipt design. Kiryana, Supermarket, Cosmetics and
    /// General share this entry.
    /// </summary>
    private static PresetSetting DiscountColumn() =>
        new(SettingsCatalog.ReceiptDesignDiscountColumn, SettingValue.FromFlag(true));

    /// <summary>
    /// Always writes true; no preset here uses this helper to turn a flag off.
    /// </summary>
    private static PresetSetting Flag(SettingDefinition<bool> definition) =>
        new(definition, SettingValue.FromFlag(true));

    private static PresetSetting ReturnReasons(string reasons) =>
        new(SettingsCatalog.SaleReturnReasons, SettingValue.FromText(reasons));

    /// <summary>
    /// Electronics, Computers and Appliances share this group, spread after their Blocked stock
    /// policy. It sets the over-receipt tolerance to exactly zero percent.
    /// </summary>
    private static PresetSetting[] DeviceShop() =>
    [
        Flag(SettingsCatalog.BuyFromCustomers),
        Flag(SettingsCatalog.ReceiptDesignWarranty),
        Flag(SettingsCatalog.ReceiptDesignCustomer),
        new PresetSetting(SettingsCatalog.OverReceiptTolerancePercent, SettingValue.FromNumber(0L)),
        ReturnReasons(DeviceReasons),
    ];

    /// <summary>
    /// Stores the policy as text through NegativeStock.TokenOf rather than as the enum, so the
    /// setting holds the same token that module reads back.
    /// </summary>
    private static PresetSetting StockPolicy(NegativeStockPolicy policy) =>
        new(SettingsCatalog.NegativeStockPolicySetting, SettingValue.FromText(NegativeStock.TokenOf(policy)));

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure, so the exception names only
    /// one fault per entry. Catalogue membership is tested by reference, not by Id, which means a
    /// separate definition object with a matching Id still fails. The kind check via Accepts comes
    /// before IsValid, so IsValid only ever sees a value of the right kind.
    /// </summary>
    private static void Check(BusinessType type, PresetSetting entry)
    {
        if (!SettingsCatalog.All.Any(each => ReferenceEquals(each, entry.Definition)))
        {
            throw new InvalidOperationException(Complaint(type, entry, "is not in SettingsCatalog.All, so nothing can change it and a preset writing it would be refused as an unknown setting"));
        }

        // Only Business and Register pass this check. Any other narrowest scope throws.
        if (entry.Definition.NarrowestScope is not (SettingScope.Business or SettingScope.Register))
        {
            throw new InvalidOperationException(Complaint(type, entry, "is scoped to a person or a branch only, and a preset is a statement about the shop rather than about one person"));
        }

        if (entry.Definition.Consequence == ConsequenceClass.Irreversible)
        {
            throw new InvalidOperationException(Complaint(type, entry, "is Irreversible, and CFG-SET-007 gates those behind a verified backup -- which does not exist during onboarding, so the preset would be refused at the one moment it matters most"));
        }

        if (!entry.Definition.Accepts(entry.Value))
        {
            throw new InvalidOperationException(Complaint(type, entry, "carries a value of the wrong kind for its own definition, so the write would be refused after the shopkeeper had chosen"));
        }

        if (!entry.Definition.IsValid(entry.Value))
        {
            throw new InvalidOperationException(Complaint(type, entry, "carries a value its own definition refuses -- for a Choice, one that is not among its options -- so the write would be rejected after the shopkeeper had chosen"));
        }
    }

    /// <summary>
    /// Invariant formatting keeps the message text the same whatever the current culture is.
    /// </summary>
    private static string Complaint(BusinessType type, PresetSetting entry, string fault) =>
        FormattableString.Invariant($"BusinessTypePreset maps {type} to '{entry.Definition.Id}', which {fault} (CFG-POS-006, BR7).");
}
