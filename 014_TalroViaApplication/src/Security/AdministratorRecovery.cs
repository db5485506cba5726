namespace TalroVia.Application.Security;

/// <summary>How proving an administrator's linked Google account ended.</summary>
public enum GoogleRecoveryProofVerdict
{
    /// <summary>
    /// The linked Google account was proven for that administrator.
    /// </summary>
    Proven = 1,
    /// <summary>
    /// Sign-in succeeded but with an account other than the linked one.
    /// </summary>
    DifferentAccount = 2,
    Cancelled = 3,
    Failed = 4,
    /// <summary>
    /// The administrator has no Google account link stored.
    /// </summary>
    NoLinkStored = 5,
    NotAnActiveAdministrator = 6,
}

/// <summary>How a recovery password reset ended.</summary>
public enum GoogleRecoveryResetVerdict
{
    /// <summary>
    /// The new password was stored.
    /// </summary>
    Accepted = 1,
    /// <summary>
    /// The authorisation given does not allow this reset.
    /// </summary>
    NotAuthorised = 2,
    PasswordRejected = 3,
    TargetNotAnActiveAdministrator = 4,
}

/// <summary>Recovers an administrator's password through their linked Google account.</summary>
public interface IGoogleAdministratorRecovery
{
    /// <summary>
    /// When false, Google recovery is not offered.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The shortest password the reset accepts.
    /// </summary>
    int PasswordMinimumLength { get; }

    Task<GoogleRecoveryTarget> DescribeAsync(Guid administratorUid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drives a browser sign-in back to the callback page; the outcome is a proof, not a reset.
    /// </summary>
    Task<GoogleRecoveryProof> ProveAsync(Guid administratorUid, TalroVia.Application.Licensing.GoogleSignInBrowserPage callbackPage, CancellationToken cancellationToken);

    /// <summary>
    /// The reset needs an authorisation obtained from a proof.
    /// </summary>
    Task<GoogleRecoveryResetOutcome> ResetPasswordAsync(GoogleRecoveryAuthorisation authorisation, ReadOnlyMemory<char> newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops an authorisation that was not used.
    /// </summary>
    void Discard(GoogleRecoveryAuthorisation authorisation);
}

/// <summary>The stored link to the vendor account.</summary>
public interface IEvdeVelAccountLinkStore
{
    /// <summary>
    /// Null when no link is stored.
    /// </summary>
    Task<StoredAccountLink?> ReadAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(StoredAccountLink link, CancellationToken cancellationToken = default);
}
