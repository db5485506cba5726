using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Operational payload for one internal transfer. No financial consequence arrives here.</summary>
public sealed record TransferWrite(
    Guid TransferUid,
    Guid RequestKey,
    FinancialAccount From,
    FinancialAccount To,
    Money Amount,
    Money Fee,
    string? Note,
    Guid ActorUid,
    LedgerJournal Journal,
    IReadOnlyList<Guid> LedgerUids)
{
    /// <summary>
    /// When a card settlement has already touched the books, the ledger row that recorded
    /// it. Null for a transfer that only moves money the vendor already holds.
    /// </summary>
    public CardSettlementLink? Settlement { get; init; }

    /// <summary>Audit descriptor captured while still inside <see cref="ITransferWriteStore"/>.</summary>
    public Func<TransferWriteResult, AuditEvent>? AuditWithin { get; init; }

    /// <summary>
    /// Clearing accounts sit below zero while assets settle — accepting a card carries
    /// the customer's debt until the issuer pays it, a float temporarily receives change
    /// it was never given, and so on. <em>Every</em> ordinary transfer passes through one
    /// such account, so forbidding the source from going negative would refuse exactly
    /// the money the vendor already has in hand — which is what makes a merchant float
    /// useful. Every write made while taking a sale passes too: a tendered amount can
    /// exceed what the till was left holding.
    /// A true overdraft is the vendor withdrawing more than it holds with no settlement
    /// attached, and that <b>does</b> still fail.
    /// </summary>
    public bool AllowOverdraft { get; init; }

    /// <summary>
    /// The workstation drew the cash, and records it in this same database — so the guard
    /// must read this vendor's policy from here instead of trusting the client. It reaches
    /// the store on a field of its own rather than being smuggled into the reason string.
    /// </summary>
    public bool FollowsBelowZeroPolicy { get; init; }
}
