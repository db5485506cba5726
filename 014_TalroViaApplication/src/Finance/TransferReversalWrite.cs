using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// One unit of work for reversing one earlier confirmed corporate transfer:
/// the new reversal document (Uid = <see cref="ReversalUid"/>, negative of the
/// original on the SAME route), its reversal journal AND its audit record.
/// </summary>
public sealed record TransferReversalWrite(
    Guid ReversalUid,
    Guid OriginalUid,
    string Reason,
    FinancialAccount From,
    FinancialAccount To,
    Money Amount,
    Money Fee,
    Guid ActorUid,
    LedgerJournal Journal,
    IReadOnlyList<Guid> LedgerUids)
{
    /// <summary>
    /// Builds the audit event from the write's outcome, so the audit record can carry the
    /// reversal's own result and document number within the same unit of work.
    /// </summary>
    public Func<TransferWriteResult, AuditEvent> AuditWithin { get; init; }
}
