using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>What undoing a return came to.</summary>
/// <param name="Verdict">Voided, or why not.</param>
/// <param name="Record">The written record on <see cref="ReturnVoidVerdict.Voided"/>; null on every refusal.</param>
/// <param name="Detail">What a refusal names (a product, a voucher, a number); empty otherwise.</param>
/// <param name="Available">The quantity a stock refusal had to stand on; null otherwise.</param>
/// <param name="Refundable">What the return refunded and must be repaid, on success; null on a refusal.</param>
public sealed record ReturnVoidOutcome(
    ReturnVoidVerdict Verdict,
    ReturnVoidRecord? Record,
    string Detail,
    Quantity? Available,
    Money? Refundable = null);
