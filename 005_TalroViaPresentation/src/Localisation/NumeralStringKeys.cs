
/*
 * Holds the catalog keys for spelled-out numbers as public static fields, each built once by
 * ResourceKey.For from a literal key string. Three lookup methods turn a runtime integer into one
 * of these fields through private arrays that are built from the same fields. Word takes a value
 * from 0 to 99 and uses it directly as the index, while the two scale methods take a 1-based rung
 * and subtract one. Every lookup checks its range first, so a bad input throws
 * ArgumentOutOfRangeException before any array is read. The arrays copy the fields' values when
 * the class is initialised, so they depend on being declared after those fields.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The spelled-out number keys — <c>numeral.&lt;n&gt;</c>, rung keys, connectors, currency
/// units — mirrored literally from <c>numeral_catalog.rs</c>. Platform-enumerated like
/// <c>RealtimeStringKeys</c>, <c>SyncStringKeys</c> and <c>OwnerAlertStringKeys</c>, and for
/// the same reason: these keys arrive composed into another sentence, ten behind the figure,
/// and the companion runner already accounts for exactly this key set's ids.
///
/// The 0..99 words are enumerated one by one not because View must guess which digits exist
/// but because each one is a real catalog key a real node resolves — flattening them into a
/// lookup table would hide from anything reading View what language surface is actually
/// being asked for. <see cref="Word"/> still validates a runtime digit.
/// </summary>
public static class NumeralStringKeys
{
    /// <summary>
    /// Maps a value straight to the field with the same number by indexing Words with it, so the
    /// 100 array slots must stay in ascending order: Word(57) reads Words[57], which is Word57, the
    /// key "numeral.57".
    /// </summary>
    public static ResourceKey Word(int value)
    {
        // Both bounds are fixed literals that match the 100 entries of Words. Unlike the scale
        // lookups, this ceiling does not follow the array length, so any change to Words must also
        // change the 99. An out-of-range value such as -1 or 100 throws here, before the array is
        // read.
        ArgumentOutOfRangeException.ThrowIfLessThan(value, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 99);
        return Words[value];
    }

    // Why indexed by rung rather than per-rung accessors: the south-Asian scale is five rungs
    // deep, the western one four, and a method that validated rung 5 against a four-rung table
    // would accept a key the catalog does not have. One ceiling per scale, checked once.
    public static ResourceKey WesternScale(int rung)
    {
        // Rungs count from 1, so a rung of 0 or less is refused here rather than being passed on
        // as index -1.
        ArgumentOutOfRangeException.ThrowIfLessThan(rung, 1);
        // The upper bound is the array's length, so it moves with WesternScales: with four
        // entries, WesternScale(4) is accepted and WesternScale(5) throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rung, WesternScales.Length);
        // Turns the 1-based rung into a 0-based index: rung 4 reads index 3, which is
        // WesternScale4, the key "numeral.scale.western.4".
        return WesternScales[rung - 1];
    }

    /// <summary>
    /// Works the same way as WesternScale but checks against the five-entry SouthAsianScales table.
    /// SouthAsianScale(5) reads index 4 and returns SouthAsianScale5, while SouthAsianScale(6)
    /// throws.
    /// </summary>
    public static ResourceKey SouthAsianScale(int rung)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(rung, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rung, SouthAsianScales.Length);
        return SouthAsianScales[rung - 1];
    }

    /// <summary>
    /// Each word field holds the key "numeral.&lt;n&gt;", where n matches the field's suffix.
    /// Callers that need a fixed number can name the field directly, and callers with a runtime
    /// value go through Word(int), which returns these same instances.
    /// </summary>
    public static readonly ResourceKey Word0 = ResourceKey.For("numeral.0");
    public static readonly ResourceKey Word1 = ResourceKey.For("numeral.1");
    public static readonly ResourceKey Word2 = ResourceKey.For("numeral.2");
    public static readonly ResourceKey Word3 = ResourceKey.For("numeral.3");
    public static readonly ResourceKey Word4 = ResourceKey.For("numeral.4");
    public static readonly ResourceKey Word5 = ResourceKey.For("numeral.5");
    public static readonly ResourceKey Word6 = ResourceKey.For("numeral.6");
    public static readonly ResourceKey Word7 = ResourceKey.For("numeral.7");
    public static readonly ResourceKey Word8 = ResourceKey.For("numeral.8");
    public static readonly ResourceKey Word9 = ResourceKey.For("numeral.9");
    public static readonly ResourceKey Word10 = ResourceKey.For("numeral.10");
    public static readonly ResourceKey Word11 = ResourceKey.For("numeral.11");
    public static readonly ResourceKey Word12 = ResourceKey.For("numeral.12");
    public static readonly ResourceKey Word13 = ResourceKey.For("numeral.13");
    public static readonly ResourceKey Word14 = ResourceKey.For("numeral.14");
    public static readonly ResourceKey Word15 = ResourceKey.For("numeral.15");
    public static readonly ResourceKey Word16 = ResourceKey.For("numeral.16");
    public static readonly ResourceKey Word17 = ResourceKey.For("numeral.17");
    public static readonly ResourceKey Word18 = ResourceKey.For("numeral.18");
    public static readonly ResourceKey Word19 = ResourceKey.For("numeral.19");
    public static readonly ResourceKey Word20 = ResourceKey.For("numeral.20");
    public static readonly ResourceKey Word21 = ResourceKey.For("numeral.21");
    public static readonly ResourceKey Word22 = ResourceKey.For("numeral.22");
    public static readonly ResourceKey Word23 = ResourceKey.For("numeral.23");
    public static readonly ResourceKey Word24 = ResourceKey.For("numeral.24");
    public static readonly ResourceKey Word25 = ResourceKey.For("numeral.25");
    public static readonly ResourceKey Word26 = ResourceKey.For("numeral.26");
    public static readonly ResourceKey Word27 = ResourceKey.For("numeral.27");
    public static readonly ResourceKey Word28 = ResourceKey.For("numeral.28");
    public static readonly ResourceKey Word29 = ResourceKey.For("numeral.29");
    public static readonly ResourceKey Word30 = ResourceKey.For("numeral.30");
    public static readonly ResourceKey Word31 = ResourceKey.For("numeral.31");
    public static readonly ResourceKey Word32 = ResourceKey.For("numeral.32");
    public static readonly ResourceKey Word33 = ResourceKey.For("numeral.33");
    public static readonly ResourceKey Word34 = ResourceKey.For("numeral.34");
    public static readonly ResourceKey Word35 = ResourceKey.For("numeral.35");
    public static readonly ResourceKey Word36 = ResourceKey.For("numeral.36");
    public static readonly ResourceKey Word37 = ResourceKey.For("numeral.37");
    public static readonly ResourceKey Word38 = ResourceKey.For("numeral.38");
    public static readonly ResourceKey Word39 = ResourceKey.For("numeral.39");
    public static readonly ResourceKey Word40 = ResourceKey.For("numeral.40");
    public static readonly ResourceKey Word41 = ResourceKey.For("numeral.41");
    public static readonly ResourceKey Word42 = ResourceKey.For("numeral.42");
    public static readonly ResourceKey Word43 = ResourceKey.For("numeral.43");
    public static readonly ResourceKey Word44 = ResourceKey.For("numeral.44");
    public static readonly ResourceKey Word45 = ResourceKey.For("numeral.45");
    public static readonly ResourceKey Word46 = ResourceKey.For("numeral.46");
    public static readonly ResourceKey Word47 = ResourceKey.For("numeral.47");
    public static readonly ResourceKey Word48 = ResourceKey.For("numeral.48");
    public static readonly ResourceKey Word49 = ResourceKey.For("numeral.49");
    public static readonly ResourceKey Word50 = ResourceKey.For("numeral.50");
    public static readonly ResourceKey Word51 = ResourceKey.For("numeral.51");
    public static readonly ResourceKey Word52 = ResourceKey.For("numeral.52");
    public static readonly ResourceKey Word53 = ResourceKey.For("numeral.53");
    public static readonly ResourceKey Word54 = ResourceKey.For("numeral.54");
    public static readonly ResourceKey Word55 = ResourceKey.For("numeral.55");
    public static readonly ResourceKey Word56 = ResourceKey.For("numeral.56");
    public static readonly ResourceKey Word57 = ResourceKey.For("numeral.57");
    public static readonly ResourceKey Word58 = ResourceKey.For("numeral.58");
    public static readonly ResourceKey Word59 = ResourceKey.For("numeral.59");
    public static readonly ResourceKey Word60 = ResourceKey.For("numeral.60");
    public static readonly ResourceKey Word61 = ResourceKey.For("numeral.61");
    public static readonly ResourceKey Word62 = ResourceKey.For("numeral.62");
    public static readonly ResourceKey Word63 = ResourceKey.For("numeral.63");
    public static readonly ResourceKey Word64 = ResourceKey.For("numeral.64");
    public static readonly ResourceKey Word65 = ResourceKey.For("numeral.65");
    public static readonly ResourceKey Word66 = ResourceKey.For("numeral.66");
    public static readonly ResourceKey Word67 = ResourceKey.For("numeral.67");
    public static readonly ResourceKey Word68 = ResourceKey.For("numeral.68");
    public static readonly ResourceKey Word69 = ResourceKey.For("numeral.69");
    public static readonly ResourceKey Word70 = ResourceKey.For("numeral.70");
    public static readonly ResourceKey Word71 = ResourceKey.For("numeral.71");
    public static readonly ResourceKey Word72 = ResourceKey.For("numeral.72");
    public static readonly ResourceKey Word73 = ResourceKey.For("numeral.73");
    public static readonly ResourceKey Word74 = ResourceKey.For("numeral.74");
    public static readonly ResourceKey Word75 = ResourceKey.For("numeral.75");
    public static readonly ResourceKey Word76 = ResourceKey.For("numeral.76");
    public static readonly ResourceKey Word77 = ResourceKey.For("numeral.77");
    public static readonly ResourceKey Word78 = ResourceKey.For("numeral.78");
    public static readonly ResourceKey Word79 = ResourceKey.For("numeral.79");
    public static readonly ResourceKey Word80 = ResourceKey.For("numeral.80");
    public static readonly ResourceKey Word81 = ResourceKey.For("numeral.81");
    public static readonly ResourceKey Word82 = ResourceKey.For("numeral.82");
    public static readonly ResourceKey Word83 = ResourceKey.For("numeral.83");
    public static readonly ResourceKey Word84 = ResourceKey.For("numeral.84");
    public static readonly ResourceKey Word85 = ResourceKey.For("numeral.85");
    public static readonly ResourceKey Word86 = ResourceKey.For("numeral.86");
    public static readonly ResourceKey Word87 = ResourceKey.For("numeral.87");
    public static readonly ResourceKey Word88 = ResourceKey.For("numeral.88");
    public static readonly ResourceKey Word89 = ResourceKey.For("numeral.89");
    public static readonly ResourceKey Word90 = ResourceKey.For("numeral.90");
    public static readonly ResourceKey Word91 = ResourceKey.For("numeral.91");
    public static readonly ResourceKey Word92 = ResourceKey.For("numeral.92");
    public static readonly ResourceKey Word93 = ResourceKey.For("numeral.93");
    public static readonly ResourceKey Word94 = ResourceKey.For("numeral.94");
    public static readonly ResourceKey Word95 = ResourceKey.For("numeral.95");
    public static readonly ResourceKey Word96 = ResourceKey.For("numeral.96");
    public static readonly ResourceKey Word97 = ResourceKey.For("numeral.97");
    public static readonly ResourceKey Word98 = ResourceKey.For("numeral.98");
    public static readonly ResourceKey Word99 = ResourceKey.For("numeral.99");

    /// <summary>
    /// Hundred sits outside Words, so Word(int) never returns it and Word(100) throws. A caller
    /// that needs this word must use the field directly.
    /// </summary>
    public static readonly ResourceKey Hundred = ResourceKey.For("numeral.hundred");

    /// <summary>
    /// The number at the end of each western key is the rung that WesternScale accepts, and it is
    /// one more than the key's position in WesternScales.
    /// </summary>
    public static readonly ResourceKey WesternScale1 = ResourceKey.For("numeral.scale.western.1");
    public static readonly ResourceKey WesternScale2 = ResourceKey.For("numeral.scale.western.2");
    public static readonly ResourceKey WesternScale3 = ResourceKey.For("numeral.scale.western.3");
    public static readonly ResourceKey WesternScale4 = ResourceKey.For("numeral.scale.western.4");

    /// <summary>
    /// There are five south-Asian rungs and four western ones. Each key's final number is the rung
    /// that SouthAsianScale accepts for it.
    /// </summary>
    public static readonly ResourceKey SouthAsianScale1 = ResourceKey.For("numeral.scale.south-asian.1");
    public static readonly ResourceKey SouthAsianScale2 = ResourceKey.For("numeral.scale.south-asian.2");
    public static readonly ResourceKey SouthAsianScale3 = ResourceKey.For("numeral.scale.south-asian.3");
    public static readonly ResourceKey SouthAsianScale4 = ResourceKey.For("numeral.scale.south-asian.4");
    public static readonly ResourceKey SouthAsianScale5 = ResourceKey.For("numeral.scale.south-asian.5");

    /// <summary>
    /// These connector and currency keys have no lookup method and no range check. Callers reach
    /// them only through these fields.
    /// </summary>
    public static readonly ResourceKey Minus = ResourceKey.For("numeral.minus");
    public static readonly ResourceKey And = ResourceKey.For("numeral.and");
    public static readonly ResourceKey Only = ResourceKey.For("numeral.only");
    /// <summary>
    /// The currency unit and its subunit are two separate keys. The subunit's key string extends
    /// the unit's key string with ".subunit".
    /// </summary>
    public static readonly ResourceKey CurrencyPkr = ResourceKey.For("numeral.currency.pkr");
    public static readonly ResourceKey CurrencyPkrSubunit = ResourceKey.For("numeral.currency.pkr.subunit");

    // Indexed by value, so `Word(57)` is one array access and never walks 99 cases. The order
    // here is the order the catalog writes them in, which is also the order the words above
    // are declared — deliberately, so either list can be checked against the corpus by eye.
    private static readonly ResourceKey[] Words =
    [
        Word0, Word1, Word2, Word3, Word4, Word5, Word6, Word7, Word8, Word9,
        Word10, Word11, Word12, Word13, Word14, Word15, Word16, Word17, Word18, Word19,
        Word20, Word21, Word22, Word23, Word24, Word25, Word26, Word27, Word28, Word29,
        Word30, Word31, Word32, Word33, Word34, Word35, Word36, Word37, Word38, Word39,
        Word40, Word41, Word42, Word43, Word44, Word45, Word46, Word47, Word48, Word49,
        Word50, Word51, Word52, Word53, Word54, Word55, Word56, Word57, Word58, Word59,
        Word60, Word61, Word62, Word63, Word64, Word65, Word66, Word67, Word68, Word69,
        Word70, Word71, Word72, Word73, Word74, Word75, Word76, Word77, Word78, Word79,
        Word80, Word81, Word82, Word83, Word84, Word85, Word86, Word87, Word88, Word89,
        Word90, Word91, Word92, Word93, Word94, Word95, Word96, Word97, Word98, Word99,
    ];

    /// <summary>
    /// This array, like Words above it, must stay below the fields it lists. Static field
    /// initialisers run in textual order, so an array declared above them would capture their
    /// default values instead of the keys. The order of the entries also fixes which key each rung
    /// returns.
    /// </summary>
    private static readonly ResourceKey[] WesternScales =
    [
        WesternScale1, WesternScale2, WesternScale3, WesternScale4,
    ];

    /// <summary>
    /// Has five entries, so SouthAsianScale accepts rungs 1 to 5. Each entry's position, plus one,
    /// must equal the rung number in its key string.
    /// </summary>
    private static readonly ResourceKey[] SouthAsianScales =
    [
        SouthAsianScale1, SouthAsianScale2, SouthAsianScale3, SouthAsianScale4, SouthAsianScale5,
    ];
}
