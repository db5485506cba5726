namespace TalroVia.Application.Sales;

/// <summary>
/// Classifies a scanned or keyed code against internal barcode prefix ranges: each range is a
/// pair of equal-length numeric prefixes and the code is classified by its opening digits —
/// an absent code matches no range. Specifications are <c>"02,20-29"</c>-style lists;
/// an empty specification is no ranges at all.
/// </summary>
public sealed class InternalBarcodeRanges
{
    /// <summary>The default: GS1 prefix 02, and the 20–29 range, reserved for in-store use.</summary>
    public const string DefaultSpecification = "02,20-29";

    /// <summary>No ranges — every code classifies as manufacturer.</summary>
    public static InternalBarcodeRanges None { get; } = new(Array.Empty<(string Low, string High)>());

    private readonly (string Low, string High)[] ranges;

    private InternalBarcodeRanges((string Low, string High)[] ranges) => this.ranges = ranges;

    /// <summary>Parses a specification: comma-separated entries, each a digit prefix (<c>02</c>)
    /// or a range of equal-length prefixes (<c>20-29</c>); malformed entries are skipped, and an
    /// entirely malformed or empty specification yields <see cref="None"/>.</summary>
    /// <param name="specification">The specification text.</param>
    /// <returns>The parsed ranges.</returns>
    public static InternalBarcodeRanges Parse(string? specification)
    {
        if (string.IsNullOrWhiteSpace(specification)) return None;
        List<(string Low, string High)> parsed = [];
        foreach (string entry in specification.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int dash = entry.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0)
            {
                // A single prefix is stored as low equal to high, so Classify handles it with the
                // same range test.
                if (IsDigits(entry)) parsed.Add((entry, entry)); // a single prefix is a range of one
                continue;
            }
            // Only the first dash splits the entry, so 20-2-9 leaves a high part with a dash,
            // fails the digit check and is skipped.
            string low = entry[..dash].Trim(), high = entry[(dash + 1)..].Trim();
            // Equal lengths keep the ordinal comparison numeric; a reversed pair such as 29-20
            // would match nothing, so it is dropped.
            if (IsDigits(low) && IsDigits(high) && low.Length == high.Length
                && string.CompareOrdinal(low, high) <= 0)
                parsed.Add((low, high));
        }
        // Every entry malformed gives the shared None instance rather than an empty new one.
        return parsed.Count == 0 ? None : new(parsed.ToArray());
    }

    /// <summary>Classifies a scanned or keyed code — manufacturer for an empty code or one
    /// outside every range.</summary>
    /// <param name="code">The completed code, as scanned or keyed (and, for variable-measure
    /// codes, the whole code — opening digits compared, payload digits along for the ride).</param>
    /// <returns>The origin class.</returns>
    public BarcodeOrigin Classify(string code)
    {
        // Null or empty codes classify as manufacturer before any range is consulted, even when
        // ranges are defined.
        if (string.IsNullOrEmpty(code)) return BarcodeOrigin.Manufacturer;
        foreach ((string low, string high) in ranges)
        {
            // A code shorter than the prefix cannot carry it and falls through to the next range
            // rather than matching on a partial head.
            if (code.Length < low.Length) continue;
            string head = code[..low.Length];
            // Ordinal comparison of equal-length digit strings orders them numerically, so with
            // range 20-29 the code 2512345 has head 25 and is classed internal, while 3012345 is
            // not.
            if (string.CompareOrdinal(head, low) >= 0 && string.CompareOrdinal(head, high) <= 0)
                return BarcodeOrigin.Internal;
        }
        return BarcodeOrigin.Manufacturer;
    }

    private static bool IsDigits(string value)
    {
        // An empty side such as in "-29" is rejected here, so half-open ranges are never parsed.
        if (value.Length == 0) return false;
        foreach (char character in value)
            if (!char.IsAsciiDigit(character)) return false;
        return true;
    }

    /// <summary>The parsed range count — zero for an empty or fully malformed specification.</summary>
    public int Count => ranges.Length;
}
