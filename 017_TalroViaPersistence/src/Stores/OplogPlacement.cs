namespace TalroVia.Persistence.Stores;
/// <summary>
/// What placing one operation into the held history proved.
/// </summary>
public enum OplogPlacement
{
    /// <summary>
    /// A new operation was placed in the held history.
    /// </summary>
    Inserted = 1,

    /// <summary>
    /// The exact body was already held; a retried delivery of the same operation.
    /// </summary>
    AlreadyHeld = 2,

    /// <summary>
    /// The coordinate was held with a different body; compare DuplicateOplogCoordinate.
    /// </summary>
    Conflicted = 3,
}
