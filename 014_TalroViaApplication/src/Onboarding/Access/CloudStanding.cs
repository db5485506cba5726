namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Where this installation sits at the account server. The client's own word
/// for <c>state</c>, narrowed to what behaviour asks rather than the seven
/// storage values, four of which mean nothing here.
/// </summary>
public enum CloudStanding
{
    /// <summary>The cloud protection question already has its answer.</summary>
    Active = 1,

    /// <summary>Inside the server trial, answered once by check-in.</summary>
    Trial,

    /// <summary>Past trial_ends_at. The next check-in must say logged_out.</summary>
    TrialEnded,

    /// <summary>Deliberately stopped, inside the offline grace window.</summary>
    Blocked,

    /// <summary>Registered locally, not yet sent; the next call that runs repairs it.</summary>
    Registered,
}
