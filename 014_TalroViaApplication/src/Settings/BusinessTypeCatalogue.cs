
/*
 * Holds fixed lists of product groups and brand names for each business type and hands them out
 * through CategoriesFor and BrandsFor, whose switch expressions send any type without an arm to
 * the shared empty list. Every list is a static readonly field built once when the class is first
 * used, so each call returns the same instance. Static initializers run in textual order, so
 * SupermarketCategories and SupermarketBrands can only read lists declared above them. Some types
 * get groups but no brands: Bakery and Apparel have category arms and no brand arm.
 */
namespace TalroVia.Application.Settings;

/// <summary>
/// The product knowledge the picker offers when somebody sets up a catalogue: the
/// brands and the product groups worth naming out of the box, and when a type brings
/// none there is no packaged list to choose from at all.
/// </summary>
public static class BusinessTypeCatalogue
{
    /// <summary>A business with no packaged product knowledge gets an empty list.</summary>
    private static readonly IReadOnlyList<string> None = [];

    // ---------------------------------------------------------------- categories

    // Product *groups* — what sits one level above the item.

    private static readonly IReadOnlyList<string> GroceryCategories =
    [
        "Rice, flour and grains",
        "Pulses and beans",
        "Cooking oil and ghee",
        "Spices and condiments",
        "Sugar, salt and baking",
        "Tea and coffee",
        "Beverages",
        "Snacks, biscuits and sweets",
        "Dairy and eggs",
        "Breakfast and spreads",
        "Personal care",
        "Household and cleaning",
    ];

    /// <summary>
    /// Spreads the twelve grocery groups first and then appends nine more, giving 21 entries in
    /// that order. GroceryCategories must stay declared above this field, or it would still be null
    /// when the spread runs.
    /// </summary>
    private static readonly IReadOnlyList<string> SupermarketCategories =
    [
        .. GroceryCategories,
        "Fresh fruit and vegetables",
        "Meat, poultry and fish",
        "Frozen food",
        "Baby care",
        "Health and medicines",
        "Mobiles and accessories",
        "Electronics and appliances",
        "Clothing and footwear",
        "Home, kitchen and stationery",
    ];

    /// <summary>
    /// CategoriesFor returns this for Bakery, but BrandsFor has no Bakery arm, so a bakery is
    /// offered these groups with an empty brand list.
    /// </summary>
    private static readonly IReadOnlyList<string> BakeryCategories =
    [
        "Bread and buns",
        "Cakes",
        "Pastries",
        "Biscuits and cookies",
        "Rusks",
        "Traditional sweets",
        "Savouries",
        "Beverages",
    ];

    /// <summary>
    /// "Baby care" and "Personal care" are the same strings used in the supermarket and cosmetics
    /// lists, so a product group with one of these names carries the same text whichever type
    /// offered it.
    /// </summary>
    private static readonly IReadOnlyList<string> PharmacyCategories =
    [
        "Prescription medicines",
        "Over-the-counter medicines",
        "Vitamins and supplements",
        "Baby care",
        "Personal care",
        "Skin care",
        "First aid and surgical",
        "Medical devices",
        "Herbal and traditional",
    ];

    /// <summary>
    /// Served for BusinessType.Apparel. No garment brand list exists, so BrandsFor(Apparel) falls
    /// through to None.
    /// </summary>
    private static readonly IReadOnlyList<string> GarmentCategories =
    [
        "Men",
        "Women",
        "Kids",
        "Unstitched fabric",
        "Innerwear and nightwear",
        "Winter wear",
        "Accessories",
    ];

    private static readonly IReadOnlyList<string> ShoeCategories =
    [
        "Men's shoes",
        "Women's shoes",
        "Kids' shoes",
        "Sports shoes",
        "Sandals and slippers",
        "Formal shoes",
        "Socks and shoe care",
    ];

    /// <summary>
    /// Served for BusinessType.Electronics. The mobile lists are what an electronics business is
    /// offered, matching the phone-first groups below.
    /// </summary>
    private static readonly IReadOnlyList<string> MobileCategories =
    [
        "Smartphones",
        "Feature phones",
        "Tablets",
        "Smartwatches and wearables",
        "Chargers and cables",
        "Power banks",
        "Earphones and headphones",
        "Covers and screen protectors",
        "Memory cards",
    ];

    /// <summary>
    /// Returned by CategoriesFor for BusinessType.Computers, alongside ComputerBrands from
    /// BrandsFor.
    /// </summary>
    private static readonly IReadOnlyList<string> ComputerCategories =
    [
        "Laptops",
        "Desktops and all-in-ones",
        "Monitors",
        "Computer parts",
        "Storage",
        "Networking",
        "Keyboards and mice",
        "Printers and scanners",
        "Ink and toner",
        "Software",
        "Bags and accessories",
    ];

    /// <summary>
    /// Returned for BusinessType.Appliances. Mobile, computer and appliance groups do not appear in
    /// the supermarket list one by one; the supermarket gets broader groups such as "Electronics
    /// and appliances".
    /// </summary>
    private static readonly IReadOnlyList<string> ApplianceCategories =
    [
        "Televisions",
        "Refrigerators and freezers",
        "Air conditioners",
        "Washing machines and dryers",
        "Microwaves and ovens",
        "Kitchen appliances",
        "Fans and air coolers",
        "Water dispensers",
        "Irons and garment care",
        "Audio",
        "Power backup (UPS, inverters, stabilisers)"
    ];

    /// <summary>
    /// Returned for BusinessType.Stationery and paired with StationeryBrands, which mixes
    /// writing-goods makers with publishers to match the book groups here.
    /// </summary>
    private static readonly IReadOnlyList<string> StationeryCategories =
    [
        "Books",
        "Textbooks and school books",
        "Notebooks and registers",
        "Pens and pencils",
        "Paper and printing",
        "Files and folders",
        "Office supplies",
        "Art and craft",
        "School bags and geometry boxes",
        "Cards and gift wrap",
    ];

    /// <summary>
    /// Returned for BusinessType.Cosmetics. "Skin care" and "Personal care" also appear in the
    /// pharmacy and grocery lists.
    /// </summary>
    private static readonly IReadOnlyList<string> CosmeticsCategories =
    [
        "Make-up",
        "Skin care",
        "Hair care",
        "Fragrances",
        "Bath and body",
        "Nails",
        "Men's grooming",
        "Tools and brushes",
        "Personal care",
        "Gift sets",
    ];

    // ---------------------------------------------------------------- brands

    // The brands that commonly turn up in a shop of that kind.

    private static readonly IReadOnlyList<string> MobileBrands =
    [
        "Apple",
        "Samsung",
        "Xiaomi",
        "Oppo",
        "Vivo",
        "Realme",
        "OnePlus",
        "Google",
        "Motorola",
        "Nokia",
        "Huawei",
        "Honor",
        "Infinix",
        "Tecno",
        "itel",
        "Anker",
        "Baseus",
        "Ugreen",
        "JBL",
    ];

    /// <summary>
    /// "Apple" and "Samsung" also appear in MobileBrands, so in SupermarketBrands they keep their
    /// mobile position and these copies are dropped.
    /// </summary>
    private static readonly IReadOnlyList<string> ComputerBrands =
    [
        "HP",
        "Dell",
        "Lenovo",
        "Asus",
        "Acer",
        "Apple",
        "Microsoft",
        "MSI",
        "Samsung",
        "Gigabyte",
        "Logitech",
        "Kingston",
        "SanDisk",
        "Western Digital",
        "Seagate",
        "Crucial",
        "Corsair",
        "TP-Link",
        "Canon",
        "Epson",
        "Brother",
    ];

    /// <summary>
    /// "Samsung" and "Xiaomi" repeat names already taken from MobileBrands, so Union skips them
    /// here. The remaining eighteen are appended to the supermarket list.
    /// </summary>
    private static readonly IReadOnlyList<string> ApplianceBrands =
    [
        "Samsung",
        "LG",
        "Sony",
        "Panasonic",
        "Philips",
        "Haier",
        "TCL",
        "Hisense",
        "Whirlpool",
        "Bosch",
        "Electrolux",
        "Midea",
        "Sharp",
        "Toshiba",
        "Hitachi",
        "Gree",
        "Daikin",
        "Kenwood",
        "Black+Decker",
        "Xiaomi",
    ];

    private static readonly IReadOnlyList<string> ShoeBrands =
    [
        "Nike",
        "Adidas",
        "Puma",
        "Reebok",
        "Skechers",
        "New Balance",
        "Asics",
        "Converse",
        "Vans",
        "Crocs",
        "Clarks",
        "Bata",
    ];

    /// <summary>
    /// Several of these names reappear in CosmeticsBrands (Dove, Nivea, Vaseline, Pantene, Head
    /// &amp; Shoulders, Gillette). Because this list is passed to Union earlier, the supermarket
    /// list keeps these positions.
    /// </summary>
    private static readonly IReadOnlyList<string> GroceryBrands =
    [
        "Nestlé", "Nescafé", "Maggi", "KitKat", "Coca-Cola", "Pepsi", "Sprite", "Fanta",
        "7Up", "Lipton", "Knorr", "Lay's", "Pringles", "Cadbury", "Oreo", "Nutella",
        "Kellogg's", "Colgate", "Dove", "Lux", "Sunsilk", "Head & Shoulders", "Pantene",
        "Gillette", "Lifebuoy", "Dettol", "Nivea", "Vaseline", "Pampers", "Huggies", "Ariel",
    ];

    private static readonly IReadOnlyList<string> PharmacyBrands =
    [
        "GSK", "Haleon", "Pfizer", "Novartis", "Sanofi", "Abbott", "AstraZeneca", "Bayer",
        "Roche", "MSD", "Johnson & Johnson", "Novo Nordisk", "Eli Lilly",
        "Boehringer Ingelheim", "Reckitt",
    ];

    private static readonly IReadOnlyList<string> StationeryBrands =
    [
        "Faber-Castell", "Staedtler", "Pilot", "Parker", "Bic", "Uni-ball", "Pentel",
        "Stabilo", "Maped", "Deli", "Casio", "Post-it", "Oxford University Press",
        "Cambridge University Press", "Pearson", "Penguin Random House", "HarperCollins",
        "Macmillan",
    ];

    /// <summary>
    /// Every name also in GroceryBrands is dropped from SupermarketBrands, so cosmetics adds only
    /// its own names to the end of that list.
    /// </summary>
    private static readonly IReadOnlyList<string> CosmeticsBrands =
    [
        "L'Oréal", "Maybelline", "Garnier", "Revlon", "Rimmel", "NYX", "Essence", "MAC",
        "Estée Lauder", "Clinique", "Lancôme", "Nivea", "Olay", "Neutrogena", "CeraVe",
        "Cetaphil", "The Ordinary", "Dove", "Vaseline", "Pantene", "Head & Shoulders",
        "Schwarzkopf", "Wella", "Gillette", "Calvin Klein",
    ];

    // Supermarket carries every range, so it is offered every brand once.
    private static readonly IReadOnlyList<string> SupermarketBrands =
        Union(MobileBrands, ComputerBrands, ApplianceBrands, ShoeBrands,
            GroceryBrands, PharmacyBrands, StationeryBrands, CosmeticsBrands);

    /// <summary>
    /// Concatenates the lists in argument order and keeps only the first occurrence of each name.
    /// For example, MobileBrands' 19 names go in whole, then ComputerBrands adds 19 of its 21
    /// because Apple and Samsung are already seen.
    /// </summary>
    private static List<string> Union(params IReadOnlyList<string>[] lists)
    {
        // Compared case-insensitively by ordinal, so "Samsung" and "SAMSUNG" would count as one
        // name and the spelling met first is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A separate list is kept because the set makes no promise about order, while the merged
        // result must follow the argument order.
        var merged = new List<string>();
        foreach (var list in lists)
        {
            foreach (var value in list)
            {
                // HashSet.Add returns false for a name already recorded, so one call both tests
                // and remembers it.
                if (seen.Add(value))
                {
                    merged.Add(value);
                }
            }
        }
        // Returns a new List each call. It is called only once, by the SupermarketBrands
        // initializer, and exposed through that IReadOnlyList field.
        return merged;
    }

    /// <summary>The product groups a business with this type is offered, or none.</summary>
    public static IReadOnlyList<string> CategoriesFor(BusinessType type) => type switch
    {
        BusinessType.Kiryana => GroceryCategories,
        BusinessType.Supermarket => SupermarketCategories,
        BusinessType.Bakery => BakeryCategories,
        BusinessType.Pharmacy => PharmacyCategories,
        BusinessType.Apparel => GarmentCategories,
        BusinessType.Shoes => ShoeCategories,
        BusinessType.Electronics => MobileCategories,
        BusinessType.Computers => ComputerCategories,
        BusinessType.Appliances => ApplianceCategories,
        BusinessType.Stationery => StationeryCategories,
        BusinessType.Cosmetics => CosmeticsCategories,
        _ => None,
    };

    /// <summary>The brands a business with this type is offered, or none.</summary>
    public static IReadOnlyList<string> BrandsFor(BusinessType type) => type switch
    {
        BusinessType.Kiryana => GroceryBrands,
        BusinessType.Supermarket => SupermarketBrands,
        BusinessType.Pharmacy => PharmacyBrands,
        BusinessType.Shoes => ShoeBrands,
        BusinessType.Electronics => MobileBrands,
        BusinessType.Computers => ComputerBrands,
        BusinessType.Appliances => ApplianceBrands,
        BusinessType.Stationery => StationeryBrands,
        BusinessType.Cosmetics => CosmeticsBrands,
        _ => None,
    };
}
