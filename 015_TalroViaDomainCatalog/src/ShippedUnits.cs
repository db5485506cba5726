using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The units the catalogue ships in its vocabulary, and the ratios between them.
/// </summary>
/// <remarks>
/// A derived unit states an exact whole-number factor of its base unit, so a kilogram is a thousand grams, a pound
/// sixteen ounces, a metre a thousand millimetres and a yard three feet.
/// </remarks>
public static class ShippedUnits
{
    /// <summary>The code of the piece unit, the base of the countable units.</summary>
    public const string PieceCode = "piece";

    /// <summary>
    /// The unit of a given code, or <c>null</c> when the catalogue ships none.
    /// </summary>
    public static UnitDefinition? ByCode(string code)
    {
        // A null code throws rather than returning null, so null is kept for codes the catalogue
        // really does not ship.
        ArgumentNullException.ThrowIfNull(code);
        // An unknown code returns null instead of throwing. Callers must handle a missing unit
        // themselves.
        return ByCodeIndex.TryGetValue(code, out UnitDefinition? unit) ? unit : null;
    }

    /// <summary>A unit that is its own base.</summary>
    private static UnitDefinition Base(string code, string name, string nameUrdu, string abbreviation, int decimals,
        bool weight, string uid, UnitClass unitClass) =>
        new(new Guid(uid), code, name, nameUrdu, abbreviation, decimals, weight, code, 1, unitClass, IsArchived: false);

    /// <summary>A unit defined as an exact multiple of another unit.</summary>
    private static UnitDefinition Derived(string code, string name, string nameUrdu, string abbreviation, int decimals,
        string baseCode, long factor, string uid, UnitClass unitClass, bool weight = false) =>
        new(new Guid(uid), code, name, nameUrdu, abbreviation, decimals, weight, baseCode, factor, unitClass, IsArchived: false);

    /// <summary>
    /// The units the catalogue ships, in a fixed order.
    /// </summary>
    public static IReadOnlyList<UnitDefinition> All { get; } =
    [
        // counters
        Base(PieceCode, "Piece", "عدد", "pc", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000c1", unitClass: UnitClass.Countable),
        Derived("dozen", "Dozen", "درجن", "dz", decimals: 0, "piece", 12, uid: "0192d1a0-0000-7000-8000-0000000000c2", unitClass: UnitClass.Countable),
        Derived("pair", "Pair", "جوڑا", "pr", decimals: 0, "piece", 2, uid: "0192d1a0-0000-7000-8000-0000000000c3", unitClass: UnitClass.Countable),
        Base("box", "Box", "ڈبا", "box", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000c4", unitClass: UnitClass.Countable),
        Base("pack", "Pack", "پیک", "pk", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d8", unitClass: UnitClass.Countable),
        Base("packet", "Packet", "پیکٹ", "pkt", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000c6", unitClass: UnitClass.Countable),
        Base("carton", "Carton", "کارٹن", "ctn", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000c5", unitClass: UnitClass.Countable),
        Base("bundle", "Bundle", "گڈی", "bdl", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000c8", unitClass: UnitClass.Countable),
        Base("strip", "Strip", "پتا", "strip", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000e3", unitClass: UnitClass.Countable),
        Base("bottle", "Bottle", "بوتل", "btl", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000e4", unitClass: UnitClass.Countable),
        Base("tube", "Tube", "ٹیوب", "tube", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000e5", unitClass: UnitClass.Countable),
        Base("sachet", "Sachet", "ساشے", "sachet", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000e6", unitClass: UnitClass.Countable),

        // weights
        Base("gram", "Gram", "گرام", "g", decimals: 3, weight: true, uid: "0192d1a0-0000-7000-8000-0000000000cb", unitClass: UnitClass.Measurable),
        Derived("kilogram", "Kilogram", "کلوگرام", "kg", decimals: 3, "gram", 1000, uid: "0192d1a0-0000-7000-8000-0000000000cc", unitClass: UnitClass.Measurable, weight: true),
        Base("tola", "Tola", "تولہ", "tola", decimals: 3, weight: true, uid: "0192d1a0-0000-7000-8000-0000000000cf", unitClass: UnitClass.Measurable),
        Base("ounce", "Ounce", "اونس", "oz", decimals: 3, weight: true, uid: "0192d1a0-0000-7000-8000-0000000000e1", unitClass: UnitClass.Measurable),
        Derived("pound", "Pound", "پاؤنڈ", "lb", decimals: 3, "ounce", 16, uid: "0192d1a0-0000-7000-8000-0000000000e2", unitClass: UnitClass.Measurable, weight: true),

        // volumes, lengths and areas
        Base("litre", "Litre", "لٹر", "L", decimals: 3, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d2", unitClass: UnitClass.Measurable),
        Base("millilitre", "Millilitre", "ملی لٹر", "ml", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d1", unitClass: UnitClass.Measurable),
        Base("millimetre", "Millimetre", "ملی میٹر", "mm", decimals: 0, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d9", unitClass: UnitClass.Measurable),
        Derived("metre", "Metre", "میٹر", "m", decimals: 2, "millimetre", 1000, uid: "0192d1a0-0000-7000-8000-0000000000d4", unitClass: UnitClass.Measurable),
        Base("foot", "Foot", "فٹ", "ft", decimals: 2, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d5", unitClass: UnitClass.Measurable),
        Derived("yard", "Yard", "گز", "yd", decimals: 2, "foot", 3, uid: "0192d1a0-0000-7000-8000-0000000000d6", unitClass: UnitClass.Measurable),
        Base("square_foot", "Square Foot", "مربع فٹ", "sqft", decimals: 2, weight: false, uid: "0192d1a0-0000-7000-8000-0000000000d7", unitClass: UnitClass.Measurable),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this index must stay declared after All.
    /// Declared earlier, it would read All while it is still null and make the type's
    /// initialization fail. ToFrozenDictionary throws when two units share a code, so every Code in
    /// All must be distinct or the first use of this class fails. The ordinal comparer makes
    /// lookups case-sensitive: "gram" finds the unit but "Gram" does not.
    /// </summary>
    private static readonly FrozenDictionary<string, UnitDefinition> ByCodeIndex = All.ToFrozenDictionary(unit => unit.Code, StringComparer.Ordinal);
}
