namespace TalroVia.Application.Sales;

/// <summary>The outcome of an operation on a held order, with the one bound out-parameter beside it.</summary>
public enum HeldOrderVerdict
{
    /// <summary>
    /// Every verdict except Applied leaves the held order and the cart as they were.
    /// </summary>
    Applied = 1,
    NothingToHold = 2,
    Unknown = 3,
    AlreadyClaimed = 4,

    /// <summary>The till must be empty before a held order is taken on; confirmation does not override this.</summary>
    CartNotEmpty = 5,
    /// <summary>
    /// A held order must be given a name before it is stored.
    /// </summary>
    NameRequired = 6,
    /// <summary>
    /// 8 is not used; the numbering goes from 7 to 9, so do not give 8 a new meaning.
    /// </summary>
    RestoreFailed = 7,

    /// <summary>The card reference budget is withdrawn. The reason belongs in the mutation notice.</summary>
    ReferenceNotGranted = 9,

    /// <summary>HELD_MAX_PER_BRANCH held orders already exist; release or delete one first.</summary>
    ReferenceExhausted = 10,

    /// <summary>
    /// The order is owned by a till that is still running, so it cannot be taken from a
    /// different machine. The name of the owning till comes back with it.
    /// </summary>
    OwnedByAnotherTill = 11,

    /// <summary>
    /// This till does not know whether anyone else is already working on the order. Refused
    /// rather than claimed, because the whole point of taking ownership is to be told about one
    /// that is already taken - deciding it is yours without knowing is what two machines doing
    /// it at once would have been.
    /// </summary>
    CoordinatorUnreachable = 12,
}
