namespace TalroVia.Application.Finance;

/// <summary>Posts, reverses and reads transfers between money accounts.</summary>
public interface ITransferStore
{
    TransferRecord Find(Guid uid);

    TransferList Read(DateRange range, int limit);

    /// <summary>
    /// A write that returns Replayed was already applied, so a repeated post does not double the
    /// transfer.
    /// </summary>
    TransferWriteResult Post(TransferWrite write);

    /// <summary>
    /// Reversal is its own write. AlreadyVoided and DestinationSpent are the store's refusals for
    /// it.
    /// </summary>
    TransferWriteResult Reverse(TransferReversalWrite write);
}

/// <summary>How a transfer request ended.</summary>
public enum TransferVerdict
{
    /// <summary>
    /// Starts at 1, so 0 is never a verdict. The store's statuses map onto several of these by
    /// matching name.
    /// </summary>
    Applied = 1,
    SameAccount,
    AmountRequired,
    FeeBelowZero,
    FeeTooLarge,
    UnknownAccount,
    AccountArchived,
    InsufficientBalance,
    NoNumberingSeries,
    UnknownTransfer,
    ReasonRequired,
    AlreadyVoided,
    DestinationSpent,
    IsAVoid,
    KeyRequired,
}

/// <summary>What the store did with a transfer write.</summary>
public enum TransferWriteStatus
{
    Written = 1,
    Replayed,
    InsufficientBalance,
    NoNumberingSeries,
    UnknownTransfer,
    AlreadyVoided,
    DestinationSpent,
    /// <summary>
    /// SettlementClosed has no TransferVerdict of the same name, so a caller must map it
    /// explicitly.
    /// </summary>
    SettlementClosed,
}
