using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>What the settlement service told the caller — a present or replayed result, or the
///   reason it did not.</summary>
public readonly record struct CardSettlementOutcome(
    CardSettlementVerdict Verdict,
    Guid TransferUid,
    string DocumentNumber);

/// <summary>Lands a vouched credit-card settlement on the bank — the only balance-affecting call in
///   the card-settlement feature. Whoever drives it, the bank figure moves through this one method.
///   <para>A single posting is one transfer (card down, bank up, gross = net + fee), so the transfer
///   store's own balance check is the whole apply: a card that would go negative reports
///   <see cref="CardSettlementVerdict.CardHoldsLess"/> from the same transaction that would have posted
///   it, never from a check that ran a moment earlier. An applied result is audited inside the
///   transfer's transaction when the transfer store supports it, and right after the write otherwise.</para>
///   <para>Sequential only on one connection.</para></summary>
public sealed class CardSettlementPoster
{
    private readonly IFinancialAccountStore accounts;
    private readonly ICardSettlementStore settlements;
    private readonly ITransferStore transfers;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;

    public CardSettlementPoster(
        IFinancialAccountStore accounts,
        ICardSettlementStore settlements,
        ITransferStore transfers,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(settlements);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        this.accounts = accounts;
        this.settlements = settlements;
        this.transfers = transfers;
        this.ids = ids;
        this.audit = audit;
        this.branchUid = branchUid;
    }

    public async Task<CardSettlementOutcome> PostAsync(
        Guid settlementUid,
        Money? received,
        Guid actorUid,
        CancellationToken cancellationToken)
    {
        var settlement = settlements.Find(settlementUid);
        if (settlement is null)
        {
            return new CardSettlementOutcome(CardSettlementVerdict.Unknown, Guid.Empty, string.Empty);
        }

        if (settlement.Status != CardSettlementStatus.Waiting)
        {
            return new CardSettlementOutcome(CardSettlementVerdict.NotWaiting, Guid.Empty, string.Empty);
        }

        // A refused figure — zero, or above what was charged — posts nothing and changes nothing.
        var amount = received ?? settlement.Net;
        // With no received figure the settlement's net is vouched. The range is one scaled unit up
        // to the gross: receiving exactly the gross makes the fee zero, and anything above would
        // make the fee negative.
        if (amount.ScaledUnits <= 0 || amount > settlement.Gross)
        {
            return new CardSettlementOutcome(CardSettlementVerdict.ReceivedInvalid, Guid.Empty, string.Empty);
        }

        // The fee is whatever the bank withheld, so gross = net + fee always holds for the
        // posting; e.g. gross 100.00 received as 97.50 gives a fee of 2.50.
        var fee = settlement.Gross - amount;

        var card = accounts.Find(settlement.CardAccountUid);
        // The bank account is only looked up once the card is known active; an inactive or missing
        // card never costs a second lookup, and either account missing or inactive gives the same
        // verdict.
        var bank = card is { IsActive: true } ? accounts.Find(settlement.BankAccountUid) : null;
        if (card is null || !card.IsActive || bank is null || !bank.IsActive)
        {
            return new CardSettlementOutcome(
                CardSettlementVerdict.AccountUnavailable, Guid.Empty, string.Empty);
        }

        var journal = TransferPostings.Move(
            LedgerAccountRef.Of(card),
            LedgerAccountRef.Of(bank),
            amount,
            fee);
        var transferUid = ids.NewId();
        // One id per journal line, drawn before the write so the store receives every key it needs
        // in a single call.
        var ledgerUids = journal.Lines.Select(each => ids.NewId()).ToArray();
        // Decided once here and reused after the write, so the audit is written exactly once:
        // inside the transaction when the store supports it, otherwise after it.
        var auditsWithin = transfers is IWritesAuditWithinTransaction witnessed && witnessed.AuditsWithinTransaction;

        var write = new TransferWrite(
            transferUid,
            settlement.Uid,
            card,
            bank,
            amount,
            fee,
            Note: string.Empty,
            actorUid,
            journal,
            ledgerUids)
        {
            Settlement = new CardSettlementLink(settlement.Uid),
            // When the transfer store can write the audit event itself, it rides with the transfer in
            // one transaction.
            AuditWithin = auditsWithin
                ? result => SettledAudit(actorUid, card, bank, amount, fee, settlement.Uid, result)
                : null,
        };

        // The store's own balance check is the authority on whether the card can cover the move;
        // no balance is read here beforehand.
        var written = transfers.Post(write);
        switch (written.Status)
        {
            case TransferWriteStatus.InsufficientBalance:
                // The card holds less than vouched: nothing moved, and the reason is noted on the
                // settlement.
                settlements.NoteReason(settlement.Uid, CardSettlementReason.CardHoldsLess);
                return new CardSettlementOutcome(
                    CardSettlementVerdict.CardHoldsLess, Guid.Empty, string.Empty);
            case TransferWriteStatus.NoNumberingSeries:
                return new CardSettlementOutcome(
                    CardSettlementVerdict.NoNumberingSeries, Guid.Empty, string.Empty);
            case TransferWriteStatus.SettlementClosed:
                // Another actor settled it between the check above and the write.
                return new CardSettlementOutcome(
                    CardSettlementVerdict.NotWaiting, Guid.Empty, string.Empty);
            // A replay is reported as applied with the stored transfer's uid and number, and falls
            // out before the audit below, so a repeated post writes no second audit event.
            case TransferWriteStatus.Replayed:
                return new CardSettlementOutcome(
                    CardSettlementVerdict.Applied, written.Uid, written.DocumentNumber);
        }

        // Only a fresh applied write reaches this point; every refusal and every replay has
        // already returned.
        if (!auditsWithin)
        {
            await audit.WriteAsync(
                SettledAudit(actorUid, card, bank, amount, fee, settlement.Uid, written),
                cancellationToken).ConfigureAwait(false);
        }

        return new CardSettlementOutcome(
            CardSettlementVerdict.Applied, written.Uid, written.DocumentNumber);
    }

    private AuditEvent SettledAudit(
        Guid actorUid,
        FinancialAccount card,
        FinancialAccount bank,
        Money amount,
        Money fee,
        Guid settlementUid,
        TransferWriteResult written)
    {
        // After-values are derived from the before-figures the store read inside the write, not
        // re-read, so they match that transaction; e.g. card 500.00 with amount 97.50 and fee 2.50
        // ends at 400.00.
        var cardAfter = written.FromBefore - amount - fee;
        var bankAfter = written.ToBefore + amount;
        return new AuditEvent
        {
            Action = AuditAction.AccountTransferMade,
            EntityType = AuditEntityType.AccountTransfer,
            EntityUid = written.Uid,
            ActorUid = actorUid,
            BranchUid = branchUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant(
                $"{card.Name}={written.FromBefore.ScaledUnits}; {bank.Name}={written.ToBefore.ScaledUnits}")),
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{written.DocumentNumber}: {card.Name}={cardAfter.ScaledUnits}; {bank.Name}={bankAfter.ScaledUnits}; amount={amount.ScaledUnits}; fee={fee.ScaledUnits}; card_settlement={settlementUid}")),
        };
    }
}
