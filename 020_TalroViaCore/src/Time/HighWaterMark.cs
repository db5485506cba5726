namespace TalroVia.Core.Time;

/// <summary>
/// A running record of the latest instant this device can justify, paired with the monotonic
/// reading it was established against. The mark
/// only <em>advances</em>, and it is never advanced past anything the device has no evidence for.
///
/// <para>Advancing by ordinary arithmetic is not idempotent —
/// <c>mark(mark(t)) = mark(t) + 2d</c> — so the mark is persisted as a written value
/// (<c>MAX(mark, value)</c> is idempotent), and every consumer requires this type's guarantees
/// rather than its storage. <see cref="Offer"/> is the only way to move it forwards.</para>
///
/// <para>The type is pure: no I/O, no ambient clock. The host capability samples the clocks, the
/// persistence layer moves values, and the caller chooses an outcome policy for the differing
/// outcomes — that separation is what makes the mark testable at all.</para>
/// </summary>
public readonly record struct HighWaterMark
{
    // Not exposed: a mark with an unestablished anchor asserts wall-time while having no basis for
    // it, and the derivation falls back — consumers must carry None, not a constructed impostor.
    private HighWaterMark(DateTimeOffset instant, MonotonicReading anchor, bool established)
    {
        // The instant is stored as given; both public paths that create an established mark
        // normalise to UTC first.
        Instant = instant;
        Anchor = anchor;
        IsEstablished = established;
    }

    /// <summary>
    /// The mark's instant, in UTC. Meaningful only when <see cref="IsEstablished"/> is true —
    /// an unestablished mark reads as <see cref="DateTimeOffset.MinValue"/>, the value the
    /// derivation falls back to, so a caller that checks the flag cannot be surprised.
    /// </summary>
    public DateTimeOffset Instant { get; }

    /// <summary>
    /// The monotonic reading the mark was established against — what the derivation measures from.
    /// Present only when established: an unestablished mark has nothing to anchor.
    /// </summary>
    public MonotonicReading Anchor { get; }

    /// <summary>True once a real observation has moved the mark off nothing.</summary>
    public bool IsEstablished { get; }

    /// <summary>The mark before any observation — what a device that has never sold carries.</summary>
    public static HighWaterMark None => default;

    /// <summary>
    /// A mark anchored at a real observation's monotonic reading — what bootstrap rule 1 carries when
    /// the stamp postdates its own basis (the stamp-on-synced-boot amendment). Unlike
    /// <see cref="Offer"/> there is no starting value to advance from: the evidence is taken at face
    /// value, exactly as any first reading after it would be. Unestablished stays <see cref="None"/>.
    /// </summary>
    public static HighWaterMark Establish(DateTimeOffset instant, MonotonicReading anchor) =>
        new(instant.ToUniversalTime(), anchor, true);

    /// <summary>
    /// Re-anchors a mark established before a same-authority monotonic rebase.
    /// The instant is the durable sequence value and does not move — it is a property of the boot
    /// epoch the stamp was written under, base-accurate by the instant rule; only its base is
    /// retired. Unestablished stays <see cref="None"/>.
    /// </summary>
    public HighWaterMark ReanchorTo(MonotonicReading current) =>
        IsEstablished ? new HighWaterMark(Instant, current, true) : this;

    /// <summary>
    /// Proposes an observed instant as the mark's next value, measured against a new monotonic
    /// reading. The decision separates cleanly from acting on it: the derivation uses Advanced
    /// to persist and bases to advance; a caller outside the derivation — the remote stamp path
    /// — uses the outcome alone for its accept, reanchor and drop decisions.
    /// </summary>
    /// <param name="observed">The instant being proposed; candidates are expressed in UTC.</param>
    /// <param name="anchor">The monotonic reading to measure the mark from if the offer advances.</param>
    /// <param name="source">The evidence class of the observation, carried into the result for the caller.</param>
    /// <param name="maximumJump">The largest step from the current mark the caller is willing to trust, or null for no guard.</param>
    /// <returns>
    /// The outcome, the mark after the offer (this mark unchanged unless the outcome is
    /// <see cref="AdvanceOutcome.Advanced"/>), the proposed instant and the source.
    /// </returns>
    public AdvanceResult Offer(DateTimeOffset observed, MonotonicReading anchor, TrustedTimeSource source, TimeSpan? maximumJump = null)
    {
        // Normalising first keeps the comparisons below independent of the caller's offset.
        var normalized = observed.ToUniversalTime();
        if (!IsEstablished)
        {
            // With no established mark any observation is taken, and the jump guard is not
            // applied, since there is no starting value to step from.
            return new AdvanceResult(AdvanceOutcome.Advanced, Establish(normalized, anchor), normalized, source);
        }
        // Equal counts as not later, so re-offering the same instant never rewrites the mark.
        if (normalized <= Instant)
        {
            return new AdvanceResult(AdvanceOutcome.NotLater, this, normalized, source);
        }
        // The guard is checked only after confirming the step is positive; a step exactly equal to
        // the guard still advances.
        if (maximumJump is { } guard && normalized - Instant > guard)
        {
            return new AdvanceResult(AdvanceOutcome.ImplausiblyFarAhead, this, normalized, source);
        }
        // The new mark takes the supplied anchor, so later derivations measure from this reading
        // rather than the old one.
        return new AdvanceResult(AdvanceOutcome.Advanced, new HighWaterMark(normalized, anchor, true), normalized, source);
    }
}
