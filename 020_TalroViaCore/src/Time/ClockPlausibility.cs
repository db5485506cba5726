namespace TalroVia.Core.Time;

/// <summary>
/// Validates a proposed time against the high-water mark using thresholds the caller supplies.
/// </summary>
/// <remarks>
/// The caller supplies a policy object, so this layer has no dependency on where the
/// thresholds are stored.
/// </remarks>
public static class ClockPlausibility
{
    /// <summary>
    /// Where <paramref name="disagreement"/> falls against the thresholds of
    /// <paramref name="policy"/> — the pure rule <see cref="Assess"/> applies.
    /// </summary>
    /// <remarks>
    /// One rule per direction, each with its own tolerance and warning threshold: within
    /// tolerance is <b>Trusted</b>, beyond the warning threshold is <b>Suspect</b>, and
    /// between the two is <b>Derived</b>. Boundaries are strict so exactly at a threshold is
    /// still the nearer band.
    /// </remarks>
    public static TimeConfidence Classify(HighWaterMark mark, TimeSpan disagreement,
        ClockPlausibilityPolicy policy)
    {
        // Checked before the mark, so a null policy throws even for an unestablished mark that
        // would never read it.
        ArgumentNullException.ThrowIfNull(policy);
        if (!mark.IsEstablished)
            // There is no prior reading to disagree with. "Nothing to compare against" is not
            // the same claim as "compared and confirmed plausible", so this is never Trusted.
            return TimeConfidence.Derived;

        // Ahead and behind use separate thresholds. For example, with a behind tolerance of 2 min
        // and a warning threshold of 10 min, a reading 5 min behind is Derived and one exactly 10
        // min behind is still Derived.
        if (disagreement < TimeSpan.Zero)
            return disagreement < policy.BehindWarningThreshold.Negate()
                ? TimeConfidence.Suspect
                : disagreement < policy.BehindTolerance.Negate()
                    ? TimeConfidence.Derived
                    : TimeConfidence.Trusted;

        // Zero falls into this branch and is Trusted as long as AheadTolerance is not negative.
        return disagreement > policy.AheadWarningThreshold
            ? TimeConfidence.Suspect
            : disagreement > policy.AheadTolerance
                ? TimeConfidence.Derived
                : TimeConfidence.Trusted;
    }

    /// <summary>
    /// Resolves a reading and attaches the confidence band to the timestamp bundle.
    /// The mark is not proof, and the system clock is not proof: the band records how far the
    /// system clock disagrees with the time derived from the mark.
    /// </summary>
    public static ClockAssessment Assess(HighWaterMark mark, DateTimeOffset systemUtc,
        MonotonicReading monotonic, ClockPlausibilityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // This derived time is the reference the clock is judged against. It is separate from the
        // resolved time stamped on the document.
        DateTimeOffset effective = EffectiveTime.Derive(mark, monotonic, policy.PlausibilityFloor);

        // The disagreement stays signed, so ahead and behind are judged by their own thresholds.
        DateTimeOffset readingUtc = systemUtc.ToUniversalTime();
        // The normalised reading is passed on, so the resolved time, the stored system time and
        // the disagreement all use the same UTC offset.
        DateTimeOffset resolved = EffectiveTime.Resolve(mark, readingUtc, monotonic,
            policy.PlausibilityFloor);

        // Positive means the system clock is ahead of the derived time. For example, a clock
        // reading 10:05 against a derived 10:00 gives +5 min.
        TimeConfidence confidence = Classify(mark, readingUtc - effective, policy);
        return new ClockAssessment(new DocumentTimestamps(resolved, readingUtc, monotonic,
            confidence), mark.IsEstablished);
    }
}
