namespace TalroVia.Core.Time;

/// <param name="Timestamps">The <see cref="EffectiveTime.Resolve"/> outcome.</param>
/// <param name="HasEstablishedMark">
/// Whether the mark ever had an accepted reading. Those are the only disagreements worth
/// journalling: there is no previous observation to compare a first sample against.
/// </param>
/// <summary>What this device knows about the clock it is running on, in the small.</summary>
public readonly record struct ClockAssessment(DocumentTimestamps Timestamps, bool HasEstablishedMark)
{
    /// <summary>The band <see cref="ClockPlausibility.Classify"/> put the reading in.</summary>
    public TimeConfidence Confidence => Timestamps.Confidence;

    /// <summary>Signed wall-clock minus derived, so callers can show the magnitude of the mistake.</summary>
    public TimeSpan Disagreement => Timestamps.SystemClockDisagreement;

    /// <summary>Whether the reading fell within tolerance.</summary>
    public bool IsPlausible => Timestamps.Confidence == TimeConfidence.Trusted;

    /// <summary>Whether this disagreement is worth a row in the correction log.</summary>
    public bool ShouldJournalDisagreement => HasEstablishedMark && !IsPlausible;

    /// <summary>Whether an audited warning should be written for this reading.</summary>
    public bool RequiresAuditedWarning => Confidence == TimeConfidence.Suspect;

    /// <summary>The advisory for this reading: a disagreement worth journalling, or none.</summary>
    public ClockAdvisory Advisory => ShouldJournalDisagreement
        ? ClockAdvisory.SystemClockDisagreesWithDerivedTime
        : ClockAdvisory.None;
}
