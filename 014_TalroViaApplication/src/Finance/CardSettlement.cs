using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// A card settlement: the card sales of one sale day, moved from the card account to a bank account.
/// </summary>
public sealed record CardSettlementRecord(
    Guid Uid,
    Guid CardAccountUid,
    string CardAccountName,
    Guid BankAccountUid,
    string BankAccountName,
    DateOnly SaleDay,
    DateOnly DueDay,
    Money Gross,
    Money Fee,
    int FeeHundredths,
    CardSettlementStatus Status,
    CardSettlementReason Reason,
    Guid? TransferUid,
    string? TransferNumber,
    DateOnly? SettledOn)
{
    /// <summary>
    /// Net is derived, never stored: gross less fee, so a gross of 100.00 with a fee of 2.50 gives
    /// 97.50. It stays in step with Gross and Fee as records are copied with changes.
    /// </summary>
    public Money Net => Gross - Fee;
}

/// <summary>One unsettled card-sale transaction on a card account.</summary>
public readonly record struct UnsettledLeg(Guid LedgerUid, DateOnly BusinessDay, long NetScaled);

/// <summary>
/// The data needed to create one card settlement.
/// </summary>
public sealed record CardSettlementWrite(
    Guid Uid,
    FinancialAccount Card,
    FinancialAccount Bank,
    DateOnly SaleDay,
    DateOnly DueDay,
    Money Gross,
    Money Fee,
    int FeeHundredths,
    IReadOnlyList<Guid> LedgerUids,
    Guid ActorUid);

/// <summary>
/// Ties one ledger entry to the settlement that paid it out, by the settlement's Uid only.
/// </summary>
public readonly record struct CardSettlementLink(Guid SettlementUid);
