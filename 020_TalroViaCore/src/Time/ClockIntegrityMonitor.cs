namespace TalroVia.Core.Time;

/// <summary>
/// One session start's clock reading and its own session-start history decision.
/// </summary>
public readonly record struct SessionStartAssessment(ClockAssessment Clock,
    SessionStartHistory History, HighWaterMark Mark)
{
    /// <summary>The history's advisory where it has one; otherwise the clock reading's.</summary>
    public ClockAdvisory Advisory => History.Advisory switch
    {
        ClockAdvisory.None => Clock.Advisory,
        _ => History.Advisory,
    };
}

/// <summary>
/// Classifies this device's clock readings against its high-water mark, keeps track of the
/// current confidence band, and journals disagreements when the band changes.
/// </summary>
public sealed class ClockIntegrityMonitor
{
    /// <summary>
    /// Appended to from Observe and handed to SessionStartHistory in BeginSession. This monitor
    /// only ever appends; it never reads journal entries back.
    /// </summary>
    private readonly IClockCorrectionJournal _journal;
    /// <summary>
    /// Holds the last classified band, not only the last journalled one. Observe updates it even
    /// when no disagreement is written, so a repeat of the same untrusted band is never journalled
    /// twice in a row.
    /// </summary>
    private TimeConfidence _lastJournalledBand;
    /// <summary>
    /// Needed because default(TimeConfidence) is a real band. Without this flag, CurrentConfidence
    /// could not tell "not yet classified" apart from that default value.
    /// </summary>
    private bool _assessed;
    /// <summary>
    /// Guards the band and the flag together, so a reader never sees _assessed set while the band
    /// is stale. The journal append stays outside the lock, so a slow journal never blocks
    /// CurrentConfidence.
    /// </summary>
    private readonly object _bandGate = new();

    /// <summary>
    /// Binds a journal, the device every record is attributed to, and the policy readings are
    /// judged against.
    /// </summary>
    public ClockIntegrityMonitor(IClockCorrectionJournal journal, int deviceOrdinal,
        ClockPlausibilityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(policy);
        _journal = journal;
        DeviceOrdinal = deviceOrdinal;
        Policy = policy;
    }

    /// <summary>The device's ordinal every record this monitor journals is attributed to.</summary>
    public int DeviceOrdinal { get; }

    /// <summary>The plausibility policy this monitor judges readings against.</summary>
    public ClockPlausibilityPolicy Policy { get; }

    /// <summary>
    /// The device's current classification band, or <c>null</c> before the first
    /// classification has been made by <see cref="BeginSession"/> or <see cref="Observe"/>.
    /// </summary>
    public TimeConfidence? CurrentConfidence
    {
        get
        {
            // Both fields are read under the same lock that writes them, so the pair stays
            // consistent.
            lock (_bandGate)
                return _assessed ? _lastJournalledBand : null;
        }
    }

    /// <summary>
    /// Called once per session start: classifies the reading, records the band and hands the
    /// start to the session-start history.
    /// </summary>
    /// <remarks>
    /// <paramref name="mark"/> is the watermark before this start observes anything; the
    /// returned assessment carries it re-anchored to <paramref name="monotonic"/>.
    /// </remarks>
    public SessionStartAssessment BeginSession(HighWaterMark mark, DateTimeOffset systemUtc,
        MonotonicReading monotonic)
    {
        // Classification runs outside the lock because it is pure and touches no monitor state.
        ClockAssessment clock = ClockPlausibility.Assess(mark, systemUtc, monotonic, Policy);
        lock (_bandGate)
        {
            // A session start only seeds the band; it never journals a disagreement here. The
            // first Observe after it compares against this seeded band, so an unchanged band is
            // not journalled again.
            _lastJournalledBand = clock.Confidence;
            _assessed = true;
        }

        // Receives the mark before re-anchoring, which matches what the clock was judged against.
        SessionStartHistory history = SessionStartHistory.RecordStart(_journal,
            DeviceOrdinal, mark, clock, Policy);

        // The re-anchored mark goes only to the caller; the journal and the history both saw the
        // original.
        return new SessionStartAssessment(clock, history, mark.ReanchorTo(monotonic));
    }

    /// <summary>Classifies a later reading and journals a disagreement when the band changes.</summary>
    public ClockAssessment Observe(HighWaterMark mark, DateTimeOffset systemUtc,
        MonotonicReading monotonic)
    {
        ClockAssessment assessment = ClockPlausibility.Assess(mark, systemUtc, monotonic, Policy);
        bool changed;
        lock (_bandGate)
        {
            // Compared and stored in one locked step, so two concurrent Observe calls cannot both
            // see the same change and journal it twice.
            changed = _lastJournalledBand != assessment.Confidence;
            _lastJournalledBand = assessment.Confidence;
            _assessed = true;
        }

        // Journals on a transition into an untrusted band only when the mark is established. A
        // move back to Trusted changes the band but writes nothing, because
        // ShouldJournalDisagreement is false for it.
        if (changed && assessment.ShouldJournalDisagreement)
            _journal.Append(ClockCorrectionEntry.ForClockDisagreement(
                DeviceOrdinal, mark, assessment.Timestamps));
        return assessment;
    }
}
