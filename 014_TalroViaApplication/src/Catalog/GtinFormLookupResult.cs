namespace TalroVia.Application.Catalog;

/// <summary>
/// What the typed-barcode path resolves: the outcome, the barcode lookup behind it, and the catalogue rows the value selects.
/// <see cref="None"/> is the empty no-match result.
/// </summary>
public readonly record struct GtinFormLookupResult(
    GtinFormOutcome Outcome,
    BarcodeLookupResult Barcode,
    IReadOnlyList<ProductHit> Products)
{
    /// <summary>
    /// A default barcode lookup and an empty product list, so callers can read Products without a
    /// null check.
    /// </summary>
    public static GtinFormLookupResult None { get; } = new(
        GtinFormOutcome.NoMatch,
        default,
        Array.Empty<ProductHit>());
}
