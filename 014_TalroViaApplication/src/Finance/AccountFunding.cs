using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>What a funding write writes, and who owns the transaction around it.</summary>
/// <param name="FundingUid">The idempotency key — and the funding's own uid if it is posted.</param>
/// <param name="Account">The account the funding moves. Its currency is the currency of the movement.</param>
/// <param name="Direction">Whether the money comes in or goes out.</param>
/// <param name="Amount">What moves, in the account's currency. Strictly positive.</param>
/// <param name="Note">Free text explaining the movement, kept for the audit trail.</param>
/// <param name="ActorUid">The signed-in operator who recorded it — the funding's creator.</param>
/// <param name="Day">The day the movement belongs to, already checked against today.</param>
/// <param name="At">When it was recorded, for the ledger postings made with it.</param>
/// <param name="Journal">
/// The balanced double-entry journal carrying the movement, built by the operation from
/// <see cref="AccountFundingPostings"/>.
/// </param>
/// <param name="LedgerUids">
/// One identifier per ledger posting in <paramref name="Journal"/>.
/// </param>
public sealed record AccountFundingWrite(
    Guid FundingUid,
    FinancialAccount Account,
    AccountFundingDirection Direction,
    Money Amount,
    string Note,
    Guid ActorUid,
    DateOnly Day,
    DateTimeOffset At,
    LedgerJournal Journal,
    IReadOnlyList<Guid> LedgerUids)
{
    /// <summary>
    /// Builds the audit event within the store's transaction, from what the write did. Present only
    /// when the store binds its audit events into its own transaction and says so; the operation
    /// then passes this delegate into the store's write rather than awaiting the audit writer
    /// afterwards.
    /// </summary>
    public Func<AccountFundingWriteResult, AuditEvent>? AuditWithin { get; init; }
}

/// <summary>The outcome of the account store's atomic write.</summary>
/// <param name="Status">What happened.</param>
/// <param name="Balance">The balance the account ends with; the balance it still has if nothing moved.</param>
public readonly record struct AccountFundingWriteResult(AccountFundingWriteStatus Status, Money Balance);
