namespace TalroVia.Application.Network;

/// <summary>
/// The branch this computer is joined to, or nothing when it has not been
/// joined. Pairing establishes this; trust checks this; and so, later, does
/// sync, so that two genuine copies of Brarivan on one LAN cannot mix data.
/// </summary>
public interface IBranchIdentity
{
    /// <summary>
    /// Null means not joined; callers must treat that as having no branch to compare against, not
    /// as a match.
    /// </summary>
    Task<Guid?> CurrentAsync(CancellationToken cancellationToken = default);
}
