namespace TalroVia.Core.Time;

/// <summary>
/// The result of offering an observation to a mark: the outcome, the mark after the offer, the
/// observed instant in UTC and the evidence class it came from.
/// </summary>
public readonly record struct AdvanceResult(
    AdvanceOutcome Outcome,
    HighWaterMark Mark,
    DateTimeOffset Observed,
    TrustedTimeSource Source)
{
    /// <summary>True when the offer moved the mark.</summary>
    public bool Advanced => Outcome == AdvanceOutcome.Advanced;
}

/// <summary>
/// The three ways an observation can meet a mark — the enumeration of outcomes that must not be
/// left implicit: a write that may only move the mark later cannot take a presentation
/// that does not already contain the mark and turn it into a negative span.
/// </summary>
public enum AdvanceOutcome
{
    /// <summary>The observation lies at or before the mark: the clock has not moved forward, so the mark stays put and nothing is written.</summary>
    NotLater,

    /// <summary>The observation lies later than the mark and within any plausible-step guard: the mark becomes the observation.</summary>
    Advanced,

    /// <summary>
    /// The observation's step from an established mark exceeds the plausible-step guard
    /// (30 calendar days at the remote boundary) — a forward pull of the kind
    /// the high-water mark was designed to resist, so the caller must not extend it. Distinct from
    /// <see cref="NotLater"/> because conflating them would cause the forward-jump tolerance
    /// decision to discard evidence the host could otherwise use; the accept or record decision
    /// remains the caller's, per the pure-decision separation.
    /// </summary>
    ImplausiblyFarAhead,
}
