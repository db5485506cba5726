namespace TalroVia.Application.Onboarding;

/// <summary>
/// Restart-safe wizard progress. Two rows behind one small interface (a
/// small contract, Business and Data stay ignorant of each other - and what is
/// here does not even need the UI/Data split, it is <c>Data.SettingsStore</c>
/// underneath with a shape of its own, not a schema dependency).
///
/// <para>
/// <b>Why two rows, because there is no atomic compare-and-swap to lean on.</b>
/// The audited-write pattern
/// (<c>AuditedSynchronisableEntityWriter</c>, "compare active → archived for
/// half-archive recovery") is mandatory for <i>synchronisable entities</i> - a
/// settings row is not one, and SQLite settings today have no compare-and-swap
/// at all. The foundation contract names resumption a <i>workflow state</i> owned by explicit
/// phases, not by reconstructing foundation rows: so the question "did
/// onboarding get finished" and the question "where was the operator when they
/// left" are separate things, and the second one is allowed to be stale - a
/// stale <i>resume point</i> costs the operator a re-confirmation, a stale
/// <i>completion flag</i> silently skips a step they never saw.
/// </para>
/// </summary>
public interface IOnboardingStateStore
{
    /// <summary>
    /// Unknown settings are the default, never adopted as state: a Grey
    /// foundation clone copied before this key existed, or one carrying
    /// something newer, must not be guessed at.
    /// </summary>
    OnboardingProgress Read();

    /// <summary>
    /// Starting is not a finish line: pressing back past step 3 is not a
    /// completion request, so "started" is recorded only when
    /// there is somewhere to come back <i>to</i>.
    ///
    /// Every resume point passed in is validated against the emitted-step set
    /// before anything is written: an unreorderable tax boundary
    /// must never be resumable, however
    /// plausible its placeholder id reads.
    /// </summary>
    void RecordStep(OnboardingStep answered, OnboardingStepStatus status, OnboardingStep resumeAt);

    /// <summary>
    /// Moves where <i>Continue</i> takes the operator without recording that anything
    /// was answered. Backing up is the case that needs it: going back past a step and
    /// forward again must land where the operator was, and nothing in `RecordStep`'s
    /// contract - which says it never runs on `back` - allowed that without writing a
    /// resume point there. The same emitted-set check applies, for the same reason.
    /// </summary>
    void MoveTo(OnboardingStep resumeAt);

    /// <summary>
    /// Records an answer without moving where Continue lands.
    /// </summary>
    void RecordAnswer(OnboardingStep answered, OnboardingStepStatus status);

    /// <summary>
    /// The completion flag is kept apart from the resume point, because a stale completion would
    /// skip steps the operator never saw.
    /// </summary>
    void RecordCompletion(DateTimeOffset completedAtEffectiveUtc);
}
