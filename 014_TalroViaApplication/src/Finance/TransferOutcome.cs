namespace TalroVia.Application.Finance;

using TalroVia.Core.Monetary;

/// <summary>
/// TransferOutcome.
/// </summary>
public readonly record struct TransferOutcome(
    TransferVerdict Verdict,
    Guid TransferUid,
    String DocumentNumber,
    Boolean Replayed = false)
{
    /// <summary>
    /// The source's balance at the refusal — a rejected draw can be politely explained
    /// only if the number that refused it travels out too (the same discipline as
    /// <c>PaymentOutcome.InsufficientTender</c>).
    /// </summary>
    public Money? Available { get; init; }

    /// <summary>
    /// How far below zero the source would have gone — the overdraft's shape, reported
    /// for a sale but refused for a transfer (overdraw is
    /// unrepresentable between two wallets).
    /// </summary>
    public Money? OverdrawnFrom { get; init; }
}
