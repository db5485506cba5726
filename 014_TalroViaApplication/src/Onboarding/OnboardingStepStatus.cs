namespace TalroVia.Application.Onboarding;

/// <summary>
/// The DTO's own vocabulary rather than reuse of anything else, because
/// "skipped because already done earlier" and "skipped by the operator's
/// choice" are different things to a later query that asks which was which
/// (the audit-row role pattern: a generic "Skipped" action with a
/// semantically-loaded role string is what the house style rejects).
/// </summary>
public enum OnboardingStepStatus
{
    /// <summary>
    /// Zero is pending, so a default value reads as not yet answered.
    /// </summary>
    Pending = 0,
    Done = 1,
    /// <summary>
    /// Skipped is kept apart from done so a later query can tell which happened.
    /// </summary>
    Skipped = 2,
}
