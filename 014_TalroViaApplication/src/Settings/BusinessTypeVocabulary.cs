using TalroVia.Core;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

/// <summary>
/// What each <see cref="BusinessType"/> gets the first time it configures a new business: the variant axes
/// it runs on.
/// </summary>
/// <remarks>
/// <para>
/// A fruit stand has never heard of variants. A clothing shop needs Size, Colour, Fabric and Waist. The variant
/// machinery can express all of that, but the only other way to get an axis is to type one in, so the axes a
/// business type runs on are offered here.
/// </para>
/// <para>
/// Every caller that seeds or offers the axes reads this one table, so they cannot drift apart.
/// </para>
/// <para>
/// <b>The sizes are letter grades, deliberately.</b> A bare "Medium" means "M".
/// </para>
/// <para>
/// <b>Cosmetics is one axis because a cosmetic is one dimension:</b> the shade.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductVariants)]
public static class BusinessTypeVocabulary
{
    /// <summary>The letter grades, with the merchant's own words alongside the codes a till is TYPED in.</summary>
    /// <remarks>
    /// Apparel and Supermarket share this one list.
    /// </remarks>
    public static IReadOnlyList<ValueSeed> ApparelSizes { get; } =
    [
        new("Double Extra Small", "2XS", ""),
        new("Extra Small", "XS", ""),
        new("Small", "S", ""),
        new("Medium", "M", ""),
        new("Large", "L", ""),
        new("Extra Large", "XL", ""),
        new("Double Extra Large", "2XL", ""),
        new("Triple Extra Large", "3XL", ""),
        new("Quadruple Extra Large", "4XL", ""),
        new("Quintuple Extra Large", "5XL", ""),
        new("Free Size", "FS", ""),
    ];

    /// <summary>Shirt collars, in half-inch steps: the size a shirt is bought BY.</summary>
    /// <remarks>
    /// An axis for Apparel and Supermarket.
    /// </remarks>
    private static readonly IReadOnlyList<ValueSeed> Collars = HalfSteps(13, 18);

    /// <summary>Trouser waist measured in inches, in steps of two.</summary>
    private static readonly IReadOnlyList<ValueSeed> Waists = Steps(26, 46, 2);

    /// <summary>Children's clothing, by age band. "2-3Y" is what the label prints, so it is what somebody at a
    /// till has to be able to type.</summary>
    /// <remarks>
    /// Carried as a single text axis rather than two integer ones.
    /// </remarks>
    private static readonly IReadOnlyList<ValueSeed> KidsSizes =
    [
        new("0-3 Months",   "0-3M",   "3M"),
        new("3-6 Months",   "3-6M",   "6M"),
        new("6-9 Months",   "6-9M",   "9M"),
        new("9-12 Months",  "9-12M",  "12M"),
        new("12-18 Months", "12-18M", "18M"),
        new("18-24 Months", "18-24M", "24M"),
        new("2-3 Years",    "2-3Y",   "3Y"),
        new("3-4 Years",    "3-4Y",   "4Y"),
        new("4-5 Years",    "4-5Y",   "5Y"),
        new("5-6 Years",    "5-6Y",   "6Y"),
        new("6-7 Years",    "6-7Y",   "7Y"),
        new("7-8 Years",    "7-8Y",   "8Y"),
        new("8-9 Years",    "8-9Y",   "9Y"),
        new("9-10 Years",   "9-10Y",  "10Y"),
        new("10-11 Years",  "10-11Y", "11Y"),
        new("11-12 Years",  "11-12Y", "12Y"),
        new("12-13 Years",  "12-13Y", "13Y"),
        new("13-14 Years",  "13-14Y", "14Y"),
    ];

    /// <summary>Children's clothing sizes that number by the inch and step by two.</summary>
    private static readonly IReadOnlyList<ValueSeed> KidsNumbers = Steps(16, 32, 2);

    /// <summary>Belt sizes, numbered by inch of waist, so a belt and the trousers it belongs with share a
    /// measurement.</summary>
    private static readonly IReadOnlyList<ValueSeed> Belts = Steps(28, 46, 2);

    /// <summary>Shoe sizes: EU in whole sizes, UK and US in half sizes.</summary>
    private static readonly IReadOnlyList<ValueSeed> ShoesEu = Steps(35, 48, 1);
    /// <summary>
    /// Half sizes from 2 to 13 inclusive give 23 values: 2, 2.5, 3 … 12.5, 13, all built by
    /// HalfSteps so none is a rounded float.
    /// </summary>
    private static readonly IReadOnlyList<ValueSeed> ShoesUk = HalfSteps(2, 13);
    /// <summary>
    /// The US range sits two sizes above the UK one, 4 to 15, which is the same 23 half sizes
    /// shifted up.
    /// </summary>
    private static readonly IReadOnlyList<ValueSeed> ShoesUs = HalfSteps(4, 15);

    /// <summary>What cloth a garment is made of.</summary>
    /// <remarks>
    /// Deliberately words, not concatenations such as Cot_CB.
    /// </remarks>
    private static readonly IReadOnlyList<ValueSeed> Fabrics =
    [
        new("Cotton", "COT", ""),
        new("Cotton Blend", "CTB", ""),
        new("Wash and Wear", "WNW", ""),
        new("Lawn", "LWN", ""),
        new("Cambric", "CMB", ""),
        new("Khaddar", "KHD", ""),
        new("Boski", "BSK", ""),
        new("Linen", "LIN", ""),
        new("Wool Blend", "WLB", ""),
        new("Denim", "DNM", ""),
        new("Fleece", "FLC", ""),
        new("Silk", "SLK", ""),
        new("Chiffon", "CHF", ""),
    ];

    /// <summary>Clothing colours: one style in several finishes.</summary>
    private static readonly IReadOnlyList<ValueSeed> ApparelColours =
    [
        new("Black", "BLK", ""),
        new("White", "WHT", ""),
        new("Grey", "GRY", ""),
        new("Navy", "NVY", ""),
        new("Blue", "BLU", ""),
        new("Sky Blue", "SKY", ""),
        new("Red", "RED", ""),
        new("Maroon", "MRN", ""),
        new("Green", "GRN", ""),
        new("Olive", "OLV", ""),
        new("Yellow", "YLW", ""),
        new("Mustard", "MST", ""),
        new("Orange", "ORG", ""),
        new("Pink", "PNK", ""),
        new("Purple", "PRP", ""),
        new("Brown", "BRN", ""),
        new("Beige", "BGE", ""),
        new("Cream", "CRM", ""),
        new("Off-White", "OFW", ""),
        new("Multicolour", "MLT", ""),
    ];

    /// <summary>Device colours, each coded by a few letters of the colour.</summary>
    public static IReadOnlyList<ValueSeed> DeviceColours { get; } =
    [
        new("Black", "BLK", ""),
        new("White", "WHT", ""),
        new("Silver", "SLV", ""),
        new("Grey", "GRY", ""),
        new("Blue", "BLU", ""),
        new("Navy", "NVY", ""),
        new("Light Blue", "LBL", ""),
        new("Green", "GRN", ""),
        new("Light Green", "LGR", ""),
        new("Gold", "GLD", ""),
        new("Rose Gold", "RSG", ""),
        new("Red", "RED", ""),
        new("Pink", "PNK", ""),
        new("Purple", "PRP", ""),
        new("Orange", "ORG", ""),
        new("Yellow", "YLW", ""),
        new("Brown", "BRN", ""),
        new("Beige", "BGE", ""),
    ];

    /// <summary>Storage a handset or tablet is made in, as marketed rather than as computed.</summary>
    /// <remarks>
    /// Kept in the spelling of the listing, not the byte count beneath it: 512GB is not 512 GiB, and a till
    /// keys what the box says.
    /// </remarks>
    public static IReadOnlyList<ValueSeed> DeviceStorage { get; } =
    [
        new("16GB", "16G", ""),
        new("32GB", "32G", ""),
        new("64GB", "64G", ""),
        new("128GB", "128G", ""),
        new("256GB", "256G", ""),
        new("512GB", "512G", ""),
        new("1TB", "1T", ""),
        new("2TB", "2T", ""),
    ];

    /// <summary>Device memory configurations.</summary>
    public static IReadOnlyList<ValueSeed> DeviceMemory { get; } =
    [
        new("2GB", "2G", ""),
        new("3GB", "3G", ""),
        new("4GB", "4G", ""),
        new("6GB", "6G", ""),
        new("8GB", "8G", ""),
        new("12GB", "12G", ""),
        new("16GB", "16G", ""),
        new("32GB", "32G", ""),
        new("64GB", "64G", ""),
    ];

    /// <summary>
    /// Paper codes repeat the name where the name is already short, and only Letter and Legal get a
    /// three-letter code.
    /// </summary>
    private static readonly IReadOnlyList<ValueSeed> PaperSizes =
    [
        new("A3", "A3", ""),
        new("A4", "A4", ""),
        new("A5", "A5", ""),
        new("A6", "A6", ""),
        new("B5", "B5", ""),
        new("Letter", "LTR", ""),
        new("Legal", "LGL", ""),
    ];

    /// <summary>
    /// One table keyed by business type; a type left out of it gets no axes at all, because For
    /// returns an empty list instead of throwing. Axes with a null value list, such as Shade or
    /// Capacity, are created as columns but left empty for the merchant to fill. The same code, for
    /// example COLOUR or SIZE, maps to the same stored axis across types, because the applier looks
    /// axes up by code.
    /// </summary>
    private static readonly Dictionary<BusinessType, IReadOnlyList<VocabularySeed>> Map = new()
    {
        [BusinessType.Apparel] =
        [
            new("Size", "SIZE", ApparelSizes),
            new("Collar", "COLLAR", Collars),
            new("Waist (in)", "WAIST", Waists),
            new("Kids Size", "KIDS", KidsSizes),
            new("Kids Number", "KIDSNO", KidsNumbers),
            new("Belt Size", "BELT", Belts),
            new("Fabric", "FABRIC", Fabrics),
            new("Colour", "COLOUR", ApparelColours),
        ],

        // Shoes have their OWN size axes; "Size" is not theirs: shirt sizes and shoe sizes are two different
        // alphabets.
        [BusinessType.Shoes] =
        [
            new("Shoe Size (EU)", "SHOEEU", ShoesEu),
            new("Shoe Size (UK)", "SHOEUK", ShoesUk),
            new("Shoe Size (US)", "SHOEUS", ShoesUs),
            new("Colour", "COLOUR", ApparelColours),
        ],

        // A supermarket sells across departments, so it gets the axes of every other type.
        [BusinessType.Supermarket] =
        [
            new("Size", "SIZE", ApparelSizes),
            new("Collar", "COLLAR", Collars),
            new("Waist (in)", "WAIST", Waists),
            new("Kids Size", "KIDS", KidsSizes),
            new("Kids Number", "KIDSNO", KidsNumbers),
            new("Belt Size", "BELT", Belts),
            new("Shoe Size (EU)", "SHOEEU", ShoesEu),
            new("Shoe Size (UK)", "SHOEUK", ShoesUk),
            new("Shoe Size (US)", "SHOEUS", ShoesUs),
            new("Fabric", "FABRIC", Fabrics),
            new("Shade", "SHADE", null),
            new("Paper Size", "PAPER", PaperSizes),
            new("Colour", "COLOUR", ApparelColours),
            new("Storage", "STORAGE", DeviceStorage),
            new("RAM", "RAM", DeviceMemory),
            new("Capacity", "CAPACITY", null),
        ],

        [BusinessType.Stationery] =
        [
            new("Paper Size", "PAPER", PaperSizes),
            new("Colour", "COLOUR", ApparelColours),
        ],
        [BusinessType.Cosmetics] = [new("Shade", "SHADE", null)],

        // A handset is sold three ways and all three are buying decisions: the colour, the storage and the
        // memory. A model name answers none of them.
        [BusinessType.Electronics] =
        [
            new("Colour", "COLOUR", DeviceColours),
            new("Storage", "STORAGE", DeviceStorage),
            new("RAM", "RAM", DeviceMemory),
        ],

        // The same axes as a phone: RAM and storage vary within a model, so they are offered as lists.
        [BusinessType.Computers] =
        [
            new("Colour", "COLOUR", DeviceColours),
            new("Storage", "STORAGE", DeviceStorage),
            new("RAM", "RAM", DeviceMemory),
        ],

        [BusinessType.Appliances] =
        [
            new("Colour", "COLOUR", null),
            new("Capacity", "CAPACITY", null),
        ],
    };

    /// <summary>The built-in axes of <paramref name="type"/>; empty for a type that has none.</summary>
    /// <param name="type">The shop's business type.</param>
    public static IReadOnlyList<VocabularySeed> For(BusinessType type)
    {
        // An unmapped type yields the shared empty array, never null, so callers can test Count
        // without a null check.
        return Map.TryGetValue(type, out var seeds) ? seeds : Array.Empty<VocabularySeed>();
    }

    /// <summary>
    /// The product's axes, OFFERED as list columns. EMPTY unless the editing seat may vary a product.
    /// </summary>
    /// <param name="type">The shop's business type.</param>
    /// <param name="has">
    /// The SEAT's right to vary a product: <c>session.Has(Feature.ProductVariants)</c>. Must not be null.
    /// </param>
    /// <returns>
    /// The type's axes when <paramref name="has"/> permits and has at least one; <c>Array.Empty</c> otherwise.
    /// </returns>
    public static IReadOnlyList<VocabularySeed> For(
        BusinessType type,
        Func<Feature, bool> has)
    {
        // The right is read through a delegate so the caller decides whose right it is, the seat's
        // or the edition's; a null delegate is refused here rather than failing later inside the
        // call.
        ArgumentNullException.ThrowIfNull(has);
        // The feature is checked before the table is read, so a seat without variants sees no axes
        // even for a type that has them.
        return has(Feature.ProductVariants) ? For(type) : Array.Empty<VocabularySeed>();
    }

    /// <summary>Sizes from <paramref name="first"/> to <paramref name="last"/> by <paramref name="step"/>.</summary>
    private static ValueSeed[] Steps(int first, int last, int step)
    {
        // Values, not labels: the label is what is typed and printed, and "8" is the same text at any culture.
        var values = new List<ValueSeed>();
        // The bounds are inclusive: Steps(26, 46, 2) yields 26, 28 … 46, which is 11 values. A
        // last value that the step skips over is never reached and is not added, so Steps(16, 31,
        // 2) would stop at 30.
        for (var value = first; value <= last; value += step)
        {
            // Invariant culture keeps the digits and the form of the number the same on every
            // machine, whatever its regional settings.
            var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The name and the code are the same text, and no label code is set.
            values.Add(new(text, text, ""));
        }

        return values.ToArray();
    }

    /// <summary>
    /// Sizes from <paramref name="first"/> to <paramref name="last"/> half a unit apart, so <c>HalfSteps(4,
    /// 15)</c> reads 4, 4.5, 5 … 15 — the sizes a shoe is bought BY.
    /// </summary>
    /// <remarks>
    /// Integers, not <c>first + i * 0.5</c>: a floating-point loop does not always land on a half, and the
    /// value is both the calculation and what is compared against what was stocked.
    /// </remarks>
    private static ValueSeed[] HalfSteps(int first, int last)
    {
        var values = new List<ValueSeed>();
        // Counting in halves keeps the loop on whole numbers: 4 becomes 8 and 15 becomes 30, so
        // HalfSteps(4, 15) runs 23 times, with even counts as whole sizes and odd counts as the
        // half sizes in between.
        for (var half = first * 2; half <= last * 2; half++)
        {
            // For an odd half, for example 9, integer division gives 4, and the text becomes
            // "4.5"; the result never has a trailing ".0".
            var value = half % 2 == 0
                ? (half / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : FormattableString.Invariant($"{half / 2}.5");

            values.Add(new(value, value, ""));
        }

        return values.ToArray();
    }
}
