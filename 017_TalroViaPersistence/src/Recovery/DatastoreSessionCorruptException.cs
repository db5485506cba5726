namespace TalroVia.Persistence.Recovery;

/// <summary>
/// The stored <c>datastore_session</c> row contradicts the invariants of the journal:
/// an open-or-closed <c>state</c> that is neither 1 nor 2, or a
/// <c>state</c> that disagrees with whether <c>closed_at_utc</c> is set — see <see cref="DatastoreSession.Restore"/>.
/// </summary>
public sealed class DatastoreSessionCorruptException : Exception
{
    /// <summary>
    /// Raised by Restore when a row breaks these rules, rather than building a session from it.
    /// </summary>
    public DatastoreSessionCorruptException(string message)
        : base(message)
    {
    }

    public DatastoreSessionCorruptException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// The parameterless and inner-exception constructors follow the standard exception pattern.
    /// Neither is called in the code shown.
    /// </summary>
    public DatastoreSessionCorruptException()
    {
    }
}
