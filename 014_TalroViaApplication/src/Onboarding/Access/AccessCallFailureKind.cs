namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What kind of thing went wrong with one call. The named values the issue
/// quotes are here; everything else stays Other rather than each adding a
/// member the screen is not yet ready to treat differently.
/// </summary>
public enum AccessCallFailureKind
{
    /// <summary>
    /// The first eight values are fixed numbers; the rest follow in declaration order, so members
    /// are only ever appended.
    /// </summary>
    Unreachable = 1,
    TicketExpired = 2,
    UsernameTaken = 3,
    TrialUsedOnThisComputer = 4,
    FieldRejected = 5,
    BusinessExists = 6,
    DeviceRevoked = 7,
    IdTokenRefused = 8,
    EmailUnverified,
    ClockSkew,
    RateLimited,
    NoBusinessForAccount,
    UpdateRequired,
    /// <summary>
    /// Anything the screen does not yet treat on its own lands here rather than adding a member.
    /// </summary>
    Other,
    TicketRequired,
    TicketDeviceMismatch,
    DeviceBusinessMismatch,
    NotActivated,
    IdempotencyKeyConflict,
}
