namespace TalroVia.Application.Interchange.Products;

using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

/// <summary>
/// The accepted spellings of the controlled product-sheet columns.
/// </summary>
/// <remarks>
/// The importer and the workbook's drop-downs read the same token lists, so
/// the words offered and the words decoded cannot drift apart. Input is
/// compacted with <see cref="Compact"/> before its meaning is looked up.
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
public static class ProductImportVocabulary
{
    /// <summary>Spell-outs accepted for true.</summary>
    private static readonly string[] Yes = ["yes", "y", "true", "1"];

    /// <summary>Spell-outs accepted for false.</summary>
    private static readonly string[] No = ["no", "n", "false", "0"];

    /// <summary>Words accepted for true.</summary>
    public static IReadOnlyList<string> YesTokens => Yes;

    /// <summary>Words accepted for false.</summary>
    public static IReadOnlyList<string> NoTokens => No;

    /// <summary>
    /// The canonical drop-down spelling of each yes/no answer.
    /// </summary>
    public static IReadOnlyList<string> YesNoChoices => YesNoChoiceValues;

    /// <summary>
    /// Kept separate from the Yes and No arrays, so the drop-down offers one word per answer while
    /// every spelling in those arrays still decodes.
    /// </summary>
    private static readonly string[] YesNoChoiceValues = ["yes", "no"];

    // The canonical code of each enumerated spelling appears ONCE. Every
    // English synonym for the same code is written because people type the
    // word they have; it is an alias, never a second column value.
    /// <summary>A stocked product.</summary>
    public const string TypeStocked = "stocked";
    /// <summary>Physical but not stocked — no movement at all.</summary>
    public const string TypeNonStocked = "non_stocked";
    /// <summary>A service.</summary>
    public const string TypeService = "service";

    /// <summary>
    /// Each entry pairs a typed spelling with its canonical code; an entry whose spelling equals
    /// its code is the canonical one that CanonicalOf offers in the drop-down.
    /// </summary>
    private static readonly ImportToken[] TypeTokens =
    [
        new(TypeStocked, TypeStocked),
        new(TypeNonStocked, TypeNonStocked),
        new(TypeService, TypeService)
    ];

    /// <summary>
    /// Block the sale at expiry.
    /// </summary>
    public const string ExpiryBlock = "block";

    /// <summary>Warn, but let the sale continue.</summary>
    public const string ExpiryWarn = "warn";

    /// <summary>Allow the sale silently.</summary>
    public const string ExpiryAllow = "allow";

    /// <summary>
    /// "warn_and_allow" is an alias of warn, so CanonicalOf leaves it out and the drop-down offers
    /// only block, warn and allow.
    /// </summary>
    private static readonly ImportToken[] OnExpiryTokens =
    [
        new(ExpiryBlock, ExpiryBlock),
        new(ExpiryWarn, ExpiryWarn),
        new("warn_and_allow", ExpiryWarn),
        new(ExpiryAllow, ExpiryAllow)
    ];

    /// <summary>No scan required.</summary>
    public const string SerialOff = "off";

    /// <summary>
    /// One code captured at sale.
    /// </summary>
    public const string SerialOne = "one";

    /// <summary>
    /// Both dual words decode to "one", so a sheet using them imports as single-code capture;
    /// IsRetiredDualWord lets the caller tell them apart after decoding.
    /// </summary>
    private static readonly ImportToken[] SerialCaptureTokens =
    [
        new(SerialOff, SerialOff),
        new("none", SerialOff),
        new(SerialOne, SerialOne),
        new("one_code", SerialOne),
        new("dual_optional", SerialOne),
        new("dual_required", SerialOne)
    ];

    /// <summary>Handset, smartphone, mobile.</summary>
    public const string DevicePhone = "phone";

    /// <summary>Tablet.</summary>
    public const string DeviceTablet = "tablet";

    /// <summary>Laptop.</summary>
    public const string DeviceLaptop = "laptop";

    /// <summary>Ear buds.</summary>
    public const string DeviceEarbuds = "earbuds";

    /// <summary>Headphones, headset.</summary>
    public const string DeviceHeadphones = "headphones";

    /// <summary>Fridge, air conditioner.</summary>
    public const string DeviceAppliance = "appliance";

    /// <summary>Router and other network equipment.</summary>
    public const string DeviceNetworking = "networking";

    /// <summary>Miscellaneous electronics.</summary>
    public const string DeviceOther = "other_electronics";

    /// <summary>
    /// Only the eight self-mapped entries reach DeviceTypeChoices; aliases such as "router" or
    /// "other" decode but are never offered.
    /// </summary>
    private static readonly ImportToken[] DeviceTypeTokens =
    [
        new(DevicePhone, DevicePhone),
        new("mobile", DevicePhone),
        new("mobile_phone", DevicePhone),
        new("smartphone", DevicePhone),
        new(DeviceTablet, DeviceTablet),
        new(DeviceLaptop, DeviceLaptop),
        new(DeviceEarbuds, DeviceEarbuds),
        new(DeviceHeadphones, DeviceHeadphones),
        new(DeviceAppliance, DeviceAppliance),
        new(DeviceNetworking, DeviceNetworking),
        new("router", DeviceNetworking),
        new(DeviceOther, DeviceOther),
        new("other", DeviceOther)
    ];

    /// <summary>
    /// Every device-type spelling the importer decodes, with its canonical code.
    /// </summary>
    public static IReadOnlyList<ImportToken> DeviceTypeValues => DeviceTypeTokens;

    /// <summary>
    /// The device-type spelling the workbook offers a shopkeeper.
    /// </summary>
    public static IReadOnlyList<string> DeviceTypeChoices => DeviceTypeChoiceValues;

    /// <summary>
    /// This static initializer must sit below DeviceTypeTokens, because static fields initialize in
    /// text order and an earlier position would read a null array.
    /// </summary>
    private static readonly string[] DeviceTypeChoiceValues = CanonicalOf(DeviceTypeTokens);

    private static readonly Dictionary<string, string> DeviceTypeIndex = IndexOf(DeviceTypeTokens);

    /// <summary>
    /// These indexes are built from the token arrays above, so they have to stay below them in the
    /// file for the same initialization-order reason.
    /// </summary>
    private static readonly Dictionary<string, string> TypeIndex = IndexOf(TypeTokens);
    private static readonly Dictionary<string, string> OnExpiryIndex = IndexOf(OnExpiryTokens);
    private static readonly Dictionary<string, string> SerialCaptureIndex = IndexOf(SerialCaptureTokens);

    /// <summary>
    /// Every product-type spelling the importer decodes.
    /// </summary>
    public static IReadOnlyList<ImportToken> Types => TypeTokens;

    /// <summary>
    /// Every on-expiry spelling the importer decodes.
    /// </summary>
    public static IReadOnlyList<ImportToken> OnExpiryValues => OnExpiryTokens;

    /// <summary>
    /// Every serial-capture spelling the importer decodes.
    /// </summary>
    public static IReadOnlyList<ImportToken> SerialCaptureValues => SerialCaptureTokens;

    /// <summary>
    /// The product-type spelling the workbook offers a shopkeeper.
    /// </summary>
    public static IReadOnlyList<string> TypeChoices => TypeChoiceValues;

    /// <summary>
    /// The on-expiry spelling the workbook offers a shopkeeper — the ONE
    /// canonical word per action, synonyms excluded.
    /// </summary>
    public static IReadOnlyList<string> OnExpiryChoices => OnExpiryChoiceValues;

    /// <summary>
    /// The serial-capture spelling the workbook offers a shopkeeper.
    /// </summary>
    public static IReadOnlyList<string> SerialCaptureChoices => SerialCaptureChoiceValues;

    /// <summary>
    /// These arrays must follow the token arrays they read; moving them above would make
    /// CanonicalOf see null.
    /// </summary>
    private static readonly string[] TypeChoiceValues = CanonicalOf(TypeTokens);
    private static readonly string[] OnExpiryChoiceValues = CanonicalOf(OnExpiryTokens);
    private static readonly string[] SerialCaptureChoiceValues = CanonicalOf(SerialCaptureTokens);

    /// <summary>
    /// The preset tile-colour codes the product register recognises.
    /// </summary>
    public static IReadOnlyList<string> TileColourCodes => Palette;

    /// <summary>
    /// Matching against this list is ordinal and case-sensitive, so "Red" is not recognised as a
    /// preset colour.
    /// </summary>
    private static readonly string[] Palette =
        ["slate", "red", "amber", "lime", "cyan", "blue", "violet", "pink"];

    /// <summary>
    /// Lower-cases <paramref name="text"/> and removes spaces, hyphens and
    /// underscores, so separator and case variants land on the same key.
    /// </summary>
    internal static string Compact(string text)
    {
        // Passing null throws here; callers must supply text.
        System.Text.StringBuilder compacted = new(text.Length);
        foreach (char character in text)
        {
            // Dropping these separators makes "Mobile Phone", "mobile-phone" and "mobile_phone"
            // all compact to "mobilephone".
            if (character is ' ' or '-' or '_')
            {
                continue;
            }

            // The invariant culture keeps the compacted key the same on every machine locale.
            compacted.Append(char.ToLowerInvariant(character));
        }

        return compacted.ToString();
    }

    /// <summary>
    /// Decodes a yes/no word; returns false when the text is neither.
    /// </summary>
    internal static bool TryYesNo(string text, out bool value)
    {
        // Only the case is folded here, not the spacing, so " yes" with a leading space matches
        // neither list and returns false.
        string folded = text.ToLowerInvariant();
        if (Array.IndexOf(Yes, folded) >= 0)
        {
            value = true;
            return true;
        }

        if (Array.IndexOf(No, folded) >= 0)
        {
            value = false;
            return true;
        }

        // The out value must be assigned on every path; false carries no meaning when the method
        // returns false.
        value = false;
        return false;
    }

    /// <summary>
    /// The canonical code for one device-type spelling, or null when the
    /// spelling is unrecognised. The caller must have compacted the input.
    /// </summary>
    internal static string? DeviceTypeMeaning(string compacted) =>
        DeviceTypeIndex.GetValueOrDefault(compacted);

    /// <summary>
    /// Decodes a product-type token against the generated vocabulary.
    /// </summary>
    internal static string? TypeMeaning(string compacted) =>
        TypeIndex.GetValueOrDefault(compacted);

    /// <summary>
    /// Decodes an on-expiry token against the generated vocabulary.
    /// </summary>
    internal static string? OnExpiryMeaning(string compacted) =>
        OnExpiryIndex.GetValueOrDefault(compacted);

    /// <summary>
    /// Decodes a serial-capture token against the generated vocabulary.
    /// </summary>
    internal static string? SerialCaptureMeaning(string compacted) =>
        SerialCaptureIndex.GetValueOrDefault(compacted);

    /// <summary>
    /// Whether a compacted serial-capture token is one of the two retired
    /// dual-capture words the importer still decodes as
    /// <see cref="SerialOne"/> without offering them in
    /// <see cref="SerialCaptureChoices"/>.
    /// </summary>
    internal static bool IsRetiredDualWord(string compacted) =>
        compacted is "dualoptional" or "dualrequired";

    /// <summary>
    /// Whether <paramref name="code"/> is one of the preset tile colours the
    /// register recognises.
    /// </summary>
    internal static bool IsTileColour(string? code) => code is not null && Palette.Contains(code);

    /// <summary>
    /// The canonical code of each token, in entry order — the spelling the
    /// drop-down offers and the diagnostic names.
    /// </summary>
    private static string[] CanonicalOf(ImportToken[] tokens) =>
        [.. tokens.Where(token => token.IsCanonical).Select(token => token.Text)];

    /// <summary>
    /// Token spelling (compacted) → canonical code.
    /// </summary>
    private static Dictionary<string, string> IndexOf(ImportToken[] tokens)
    {
        // Ordinal comparison is enough because every key has already been lower-cased by Compact.
        Dictionary<string, string> index = new(StringComparer.Ordinal);
        foreach (ImportToken token in tokens)
        {
            // The indexer overwrites instead of throwing, so two spellings that compact to the
            // same key keep the later entry's meaning.
            index[Compact(token.Text)] = token.Meaning;
        }

        return index;
    }
}
