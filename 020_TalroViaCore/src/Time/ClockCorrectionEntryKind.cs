namespace TalroVia.Core.Time;

/// <summary>
/// What a <see cref="ClockCorrectionEntry"/> records happened to the high-water mark.
/// </summary>
/// <remarks>
/// The numbers are stored with the journal, so they never move; zero is no kind, which is why
/// <see cref="ClockCorrectionEntry.Restore"/> refuses a row that carries it.
/// </remarks>
public enum ClockCorrectionEntryKind
{
    /// <summary>A clock sample the mark read: advanced, not later, or refused as implausibly far ahead.</summary>
    TrustedObservation = 1,

    /// <summary>A session started; the mark is the same before and after.</summary>
    SessionStart = 2,

    /// <summary>The system clock disagreed with the derived time; observed, not corrected.</summary>
    ClockDisagreement = 3,

    /// <summary>An authorised operator lowered the mark; the entry names the audit row that authorised it.</summary>
    ManualCorrection = 4,
}
