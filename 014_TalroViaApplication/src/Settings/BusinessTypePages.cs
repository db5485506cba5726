namespace TalroVia.Application.Settings;

/// <summary>
/// The four surfaces a business type can retire from the shell.
/// </summary>
public static class BusinessTypePages
{
    /// <summary>The shape of a hardware-specific surface — IMEIs on an apparel floor is noise.</summary>
    public const string Devices = "products.devices";

    /// <summary>Batches and expiry.</summary>
    public const string Batches = "stock.batches";

    /// <summary>Generic product options (size, colour) — apparel, footwear.</summary>
    public const string Variants = "products.variants";

    /// <summary>The store-credit ledger and its till entry point.</summary>
    public const string StoreCredits = "money.store_credits";

    /// <summary>
    /// The widest value the stored hidden-pages setting is ever allowed to hold.
    /// </summary>
    public const int StoredMaxLength = 256;

    /// <summary>
    /// This array fixes both which codes are recognised and the order Format writes them in.
    /// </summary>
    private static readonly string[] Hideable = [Devices, Batches, Variants, StoreCredits];

    /// <summary>Every surface a business type may switch off — the tokens the Settings checklist renders.</summary>
    public static IReadOnlyList<string> All => Hideable;

    /// <summary>
    /// Which of the retirable surfaces <paramref name="type"/>'s preset switches off.
    /// </summary>
    public static IReadOnlyList<string> HiddenBy(BusinessType type)
    {
        // Each flag is worked out independently, so one type can hide any mix of the four
        // surfaces.
        var devices = type is BusinessType.Kiryana or BusinessType.Pharmacy or BusinessType.Apparel or BusinessType.Bakery
            or BusinessType.Shoes or BusinessType.Stationery or BusinessType.Cosmetics;

        // No expiry on hardware or a clothing floor, and no colour-and-size matrix in a grocery or a dispensary.
        var batches = type is BusinessType.Apparel or BusinessType.Electronics or BusinessType.Shoes or BusinessType.Computers
            or BusinessType.Appliances or BusinessType.Stationery;
        var variants = type is BusinessType.Kiryana or BusinessType.Pharmacy;

        var storeCredits = type is BusinessType.Kiryana or BusinessType.Pharmacy or BusinessType.Apparel or BusinessType.Electronics
            or BusinessType.Bakery or BusinessType.Shoes or BusinessType.Computers or BusinessType.Appliances or BusinessType.Stationery or BusinessType.Cosmetics;

        var hidden = new List<string>(capacity: 3);
        if (devices)
        {
            hidden.Add(Devices);
        }

        if (batches)
        {
            hidden.Add(Batches);
        }

        if (variants)
        {
            hidden.Add(Variants);
        }

        if (storeCredits)
        {
            hidden.Add(StoreCredits);
        }

        return hidden;
    }

    /// <summary>
    /// Decodes the stored value into the set of surfaces a business type hid. Unknown codes are DROPPED rather
    /// than refused.
    /// </summary>
    public static IReadOnlySet<string> Parse(string? stored)
    {
        // Codes are case-sensitive. "Stock.Batches" is not recognised and is dropped.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        // Null, empty or blank stored values mean nothing is hidden.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return codes;
        }

        foreach (var token in stored.Split(','))
        {
            var code = token.Trim();
            // Unknown or misspelt tokens are skipped, so an old or hand-edited value never fails
            // to load.
            if (Hideable.Contains(code, StringComparer.Ordinal))
            {
                codes.Add(code);
            }
        }

        return codes;
    }

    /// <summary>
    /// Writes a hidden set into the stored form: recognised codes only, in <see cref="All"/> order — so the SAME
    /// set always produces the SAME value, and a round trip through <see cref="Parse"/> settles.
    /// </summary>
    /// <remarks>
    /// A set that names an unrecognised code normalises to the recognised share of itself; the unrecognised code
    /// does not survive.
    /// </remarks>
    public static string Format(IEnumerable<string> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);

        // Duplicates collapse here, so passing the same code twice writes it once.
        var chosen = new HashSet<string>(codes, StringComparer.Ordinal);
        // Output follows the Hideable order, not the input order. For example, {"stock.batches",
        // "products.devices"} becomes "products.devices,stock.batches". All four codes joined come
        // to 68 characters, well under StoredMaxLength.
        return string.Join(',', Hideable.Where(chosen.Contains));
    }
}
