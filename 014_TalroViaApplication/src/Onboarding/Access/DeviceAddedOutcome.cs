namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What the server said each time, because "already active" and "just now"
/// are not the same fact - they were recorded differently (issue #110's
/// distinction between a first add and a repeat is exactly this).
/// </summary>
public enum DeviceAddedOutcome
{
    /// <summary>Added just now.</summary>
    Joined = 1,

    /// <summary>
    /// This device already holds an account. Not an error: the app was killed
    /// between the call and writing the answer down, and the next start ran
    /// the same job again.
    /// </summary>
    Confirmed,

    /// <summary>
    /// This computer was already a trial, or already active here - P3's
    /// add_device no-ops there. Named separately because it is the quiet way
    /// a terminal's standing is left untouched by design.
    /// </summary>
    AlreadyActive,
}
