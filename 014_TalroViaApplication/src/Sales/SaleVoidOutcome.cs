using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>What voiding a sale came to.</summary>
/// <param name="Verdict">Voided, or why not.</param>
/// <param name="Record">The written void record on <see cref="VoidVerdict.Voided"/>; null on every refusal.</param>
/// <param name="Detail">What a refusal names — the traded device that cannot go back; empty otherwise.</param>
/// <param name="CustomerCredit">
/// What the shop owes the sale's customer once the void took the bill's debt off their account; null when
/// the void left no credit, or the sale had no customer.
/// </param>
public sealed record SaleVoidOutcome(
    VoidVerdict Verdict,
    VoidRecord? Record,
    string Detail,
    Money? CustomerCredit = null);
