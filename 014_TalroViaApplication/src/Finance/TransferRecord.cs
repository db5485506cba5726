namespace TalroVia.Application.Finance;

using TalroVia.Core.Monetary;

/// <summary>
/// TransferRecord.
/// </summary>
public sealed record TransferRecord(
    Guid Uid,
    String DocumentNumber,
    Guid FromAccountUid,
    String FromAccountName,
    Guid ToAccountUid,
    String ToAccountName,
    Money Amount,
    Money Fee,
    String Note,
    Guid? ReversesUid,
    String VoidReason,
    String ActorName,
    DateTimeOffset OccurredAt,
    DateOnly BusinessDay,
    Boolean IsVoided,
    /// <summary>
    /// The document number of the transfer this one reverses — the missing half of
    /// <see cref="IsReversal"/>. A reversal can now say what it modified
    /// instead of only <i>that</i> it did; empty for an ordinary transfer and for
    /// contributed rows whose "reversed by" number was not filled.
    /// </summary>
    String ReversesNumber = "",
    String VoidedByNumber = "")
{
    /// <summary>
    /// The day a sale moved by this transfer is settled — card only, and only when the
    /// tenant has a statement cycle configured. Null for cash, which
    /// settles the day it is taken; gets <c>= default</c> rather than a changed
    /// constructor so every transfer written before this phase re-reads unchanged.
    /// </summary>
    public DateOnly? CardSettlementDay { get; init; }

    /// <summary>
    /// Whether this is a reversal — the row that came out of voiding another transfer.
    /// Derived rather than stored, because <see cref="ReversesUid"/> already carries the
    /// whole fact; this is the home's counterpart of
    /// <c>PaymentRecord.IsSettled</c>.
    /// </summary>
    public Boolean IsReversal => ReversesUid.HasValue;
}
