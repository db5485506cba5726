namespace TalroVia.Domain.Sales;

public readonly record struct SaleReturnReason(string Name, ReturnDisposition Disposition);

/// <summary>The sellable/unsellable convention only takes effect when the admin configures it.</summary>
public static class SaleReturnReasons
{
    /// <summary>Joins entries in the single `sale_return_reasons` setting.</summary>
    public const char EntrySeparator = '|';

    public const char DispositionSeparator = ':';

    // "|" separated so a reason can itself contain commas. A name with no ":disposition"
    // maps to Sellable.
    //
    // The shipped profile carries a disposition for each of its reasons;
    // `app/src/ui/pages/settings.js`'s `RETURN_REASON_PROFILES` has to match it.
    public const string Shipped =
        "Defective:quarantine|Wrong item:sellable|Changed mind:sellable|Damaged:quarantine|Incorrect quantity:sellable|Warranty:quarantine|Expired:write-off|Other:sellable";

    /// <summary>
    /// The receipt dialog's reason list, read from the `sale_return_reasons`
    /// setting. A blank setting yields no reasons; blank entries and entries whose name is
    /// blank are skipped.
    /// </summary>
    public static IReadOnlyList<SaleReturnReason> Parse(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            // A blank or whitespace-only setting means an empty list, never the Shipped profile.
            return Array.Empty<SaleReturnReason>();
        }

        var reasons = new List<SaleReturnReason>();

        foreach (var entry in configured.Split(EntrySeparator))
        {
            var trimmed = entry.Trim();

            if (trimmed.Length == 0)
            {
                continue;
            }

            // The last colon splits the entry, so a name may itself contain colons. For example,
            // "Box 1:2:write-off" becomes the name "Box 1:2" with WriteOff.
            var separator = trimmed.LastIndexOf(DispositionSeparator);

            // No colon, or a colon at position 0: the whole trimmed entry, colon included, becomes
            // a Sellable name. For example, ":quarantine" is kept as that name.
            if (separator <= 0)
            {
                reasons.Add(new SaleReturnReason(trimmed, ReturnDisposition.Sellable));
                continue;
            }

            var name = trimmed[..separator].Trim();

            // "  :quarantine" trims before the split, but " x :" gives the name "x" with an empty
            // token, and that token maps to Sellable.
            if (name.Length == 0)
            {
                continue;
            }

            reasons.Add(new SaleReturnReason(name, DispositionOf(trimmed[(separator + 1)..].Trim())));
        }

        return reasons;
    }

    /// <summary>
    /// The disposition this reason is configured to carry back, matched case-insensitively.
    /// Null when the reason is not in the configured convention.
    /// </summary>
    public static ReturnDisposition? DispositionFor(string? configured, string reason)
    {
        // Names are stored trimmed, so the reason is trimmed too before matching.
        var match = reason.Trim();

        // The setting is parsed again on every call. With duplicate names, the first entry wins.
        foreach (var entry in Parse(configured))
        {
            if (string.Equals(entry.Name, match, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Disposition;
            }
        }

        return null;
    }

    /// <summary>
    /// Lower-cased with the invariant culture, so matching does not depend on the machine's
    /// culture.
    /// </summary>
    static ReturnDisposition DispositionOf(string token) => token.ToLowerInvariant() switch
    {
        "quarantine" or "damaged" => ReturnDisposition.Quarantine,
        "write-off" or "writeoff" or "write off" => ReturnDisposition.WriteOff,
        // Any other token, recognised or not, is Sellable.
        _ => ReturnDisposition.Sellable,
    };
}
