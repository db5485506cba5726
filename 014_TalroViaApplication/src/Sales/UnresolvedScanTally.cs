namespace TalroVia.Application.Sales;

/// <summary>
/// A code that was scanned and matched no product — its text, how it arrived,
/// and how often it was seen.
/// </summary>
/// <remarks>
/// <para>
/// The origin is carried so the person reading the log can tell a code scanned at the
/// bench, typed in by mistake, or pasted in — three different problems wanting three
/// different fixes.
/// </para>
/// </remarks>
public readonly record struct UnresolvedScanTally(
    string Code,
    BarcodeOrigin Origin,
    int Count);
