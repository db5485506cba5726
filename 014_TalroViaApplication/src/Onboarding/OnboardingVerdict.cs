namespace TalroVia.Application.Onboarding;

/// <summary>
/// Distinct from <i>could not record</i> (which is <see cref="InvalidOperationException"/>
/// on this path - see <see cref="IOnboardingStateStore.RecordCompletion"/> for why a
/// broken database is a fault, not a verdict).
/// </summary>
public enum OnboardingVerdict
{
    /// <summary>
    /// The change was written.
    /// </summary>
    Applied = 1,
    NameRequired,
    NotSkippable,
    AlreadyComplete,
    /// <summary>
    /// This computer holds no bootstrap authority to make the change.
    /// </summary>
    NoBootstrapAuthority,

    /// <summary>
    /// A switch this page would perform under a confirmed tax
    /// boundary would leave this page but not the phase it creates - unreachable
    /// from anywhere later. Nothing was written yet, and the operator's context
    /// was left untouched; crossing is their decision and changing context
    /// destroys exactly that.
    /// </summary>
    Refused,

    /// <summary>
    /// <c>StorageLayout.VerifyAccessControl</c> found the containing folder
    /// granting this computer's signed-in user write or modify, which would let
    /// that user read and replace the administrator's database and signing keys.
    /// Changing the business type here would write every default area into a
    /// store that is not actually private.
    /// </summary>
    AdministratorRequired,

    /// <summary>
    /// The time zone could not be resolved to one this computer knows.
    /// </summary>
    TimeZoneUnresolvable,

    /// <summary>
    /// After the two seeding steps already committed, so the operator's business
    /// is exactly as they configured it; only the sign-in (a second, bounded
    /// action) failed. Carries the account verdict's own wording
    /// rather than a second phrasing of it here.
    /// </summary>
    AccountSignInUnavailable,
}
