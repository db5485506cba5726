namespace TalroVia.Application.Customers;

/// <summary>
/// Raised by the store when a phone number a save would add is already held by another customer;
/// the save's transaction has been rolled back by the time it is seen.
/// </summary>
public sealed class CustomerPhoneTakenException : Exception
{
    /// <summary>
    /// The message is fixed so that no phone number is written into it; the number is carried only
    /// in Canonical.
    /// </summary>
    public CustomerPhoneTakenException(string canonical, Guid holderUid)
        : base("A customer already holds a phone number this save would add (CUS-004): the transaction was rolled back.")
    {
        Canonical = canonical;
        HolderUid = holderUid;
    }

    /// <summary>The canonical form of the number that is already taken.</summary>
    public string Canonical { get; }

    /// <summary>The customer that holds the number.</summary>
    public Guid HolderUid { get; }
}
