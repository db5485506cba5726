namespace TalroVia.Persistence.Network;

/// <summary>
/// Which way adoption of the branch secret went at this store.
/// </summary>
public enum BranchSecretAdoption
{
    /// <summary>
    /// The secret was taken on for the first time at this store.
    /// </summary>
    Adopted = 1,

    /// <summary>
    /// This store already holds the secret, and it is the same secret arriving again.
    /// A second one that disagrees is <see cref="Diverged"/>, which is fatal rather than
    /// a quiet winner.
    /// </summary>
    AlreadyHeld = 2,

    /// <summary>
    /// Fatal: the second secret is never taken over the held one.
    /// </summary>
    Diverged = 3,

    /// <summary>
    /// This machine holds no custody of its own, so there is no secret here to adopt.
    /// </summary>
    NotGranted = 4,
}
