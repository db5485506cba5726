namespace TalroVia.Core.Time;

/// <summary>
/// One record of the clock-integrity journal — a single, immutable entry in the append-only
/// chain that makes the shop's minimum-time floor auditable after the fact.
/// </summary>
/// <remarks>
/// <para>Every entry records the mark before and after, and, where one was read, what the
/// clock said, which source it came from and whether the mark accepted it. A manual
/// correction also names the audit entry that authorised it.</para>
/// <para><b>This record knows nothing about the journal around it.</b> Ordering and chaining
/// are <see cref="IClockCorrectionJournal"/>'s concern, which is why a
/// <see cref="ClockCorrectionRecord"/> is an entry plus its sequence number and not an entry
/// that embeds one.</para>
/// </remarks>
public sealed record ClockCorrectionEntry
{
    /// <summary>
    /// Every entry goes through this one constructor, and only the factory methods and Restore call
    /// it, so each kind's rules about which fields are null are enforced there and nowhere else.
    /// </summary>
    private ClockCorrectionEntry(int deviceOrdinal, ClockCorrectionEntryKind kind,
        HighWaterMark markBefore, HighWaterMark markAfter,
        DateTimeOffset? observedUtc, TrustedTimeSource? source, AdvanceOutcome? outcome,
        DocumentTimestamps evidence, Guid? authorisingAuditUid) =>
        (DeviceOrdinal, Kind, MarkBefore, MarkAfter, ObservedUtc, Source, Outcome, Evidence,
            AuthorisingAuditUid) =
            (deviceOrdinal, kind, markBefore, markAfter, observedUtc, source, outcome, evidence,
                authorisingAuditUid);

    /// <summary>The ordinal of the device this entry is about.</summary>
    public int DeviceOrdinal { get; }

    /// <summary>What happened to the mark — see <see cref="ClockCorrectionEntryKind"/>.</summary>
    public ClockCorrectionEntryKind Kind { get; }

    /// <summary>The reading the mark derived its time from <b>before</b> this entry.</summary>
    public HighWaterMark MarkBefore { get; }

    /// <summary>
    /// The reading the mark derived its time from <b>after</b> this entry. Equal to
    /// <see cref="MarkBefore"/> when nothing changed; <see cref="MarkMoved"/> is the question
    /// an entry is usually read for.
    /// </summary>
    public HighWaterMark MarkAfter { get; }

    /// <summary>What the clock said, where a sample was read; otherwise <c>null</c>.</summary>
    public DateTimeOffset? ObservedUtc { get; }

    /// <summary>Which class of reading <see cref="ObservedUtc"/> came from; otherwise <c>null</c>.</summary>
    public TrustedTimeSource? Source { get; }

    /// <summary>
    /// What the mark said about that reading — <b>null</b> when no reading was taken, as for a
    /// session start, a clock disagreement or a manual correction.
    /// </summary>
    /// <remarks>
    /// Only <see cref="AdvanceOutcome.ImplausiblyFarAhead"/> reads as a refusal; see
    /// <see cref="WasRefused"/>.
    /// </remarks>
    public AdvanceOutcome? Outcome { get; }

    /// <summary>When the record was made, against whichever clock was last trusted.</summary>
    public DocumentTimestamps Evidence { get; }

    /// <summary>
    /// The UID of the audit entry that authorised a <see cref="ClockCorrectionEntryKind.ManualCorrection"/>
    /// — <b>null</b> for every other kind.
    /// </summary>
    public Guid? AuthorisingAuditUid { get; }

    /// <summary>
    /// Whether the mark changed in any way across this entry.
    /// </summary>
    /// <remarks>
    /// <b>Deliberately not <c>MarkAfter != MarkBefore</c> alone:</b> the establishment state,
    /// the instant and the anchor are each compared, so a step that re-anchors the mark without
    /// moving its instant still counts as a move.
    /// </remarks>
    public bool MarkMoved => MarkAfter.IsEstablished != MarkBefore.IsEstablished ||
        MarkAfter.Instant != MarkBefore.Instant ||
        MarkAfter.Anchor != MarkBefore.Anchor;

    /// <summary>
    /// Whether the mark refused this observation — see <see cref="Outcome"/>. A refusal is
    /// exactly <see cref="AdvanceOutcome.ImplausiblyFarAhead"/>; a null outcome named no
    /// reading at all.
    /// </summary>
    public bool WasRefused => Outcome == AdvanceOutcome.ImplausiblyFarAhead;

    /// <summary>
    /// Records a sample the mark <i>read</i> — advanced, steady, or refused.
    /// </summary>
    public static ClockCorrectionEntry ForObservation(int deviceOrdinal, HighWaterMark markBefore,
        AdvanceResult result, DocumentTimestamps evidence) =>
        new(deviceOrdinal, ClockCorrectionEntryKind.TrustedObservation, markBefore, result.Mark,
            result.Observed, result.Source, result.Outcome, evidence, null);

    /// <summary>
    /// Records a session start. <paramref name="mark"/> is both the reading before and after,
    /// because starting a session does not move the mark.
    /// </summary>
    public static ClockCorrectionEntry ForSessionStart(int deviceOrdinal, HighWaterMark mark, DocumentTimestamps evidence) =>
        new(deviceOrdinal, ClockCorrectionEntryKind.SessionStart, mark, mark,
            observedUtc: null, source: null, outcome: null, evidence, null);

    /// <summary>
    /// Records that the clock grossly disagreed with the mark, in either direction.
    /// </summary>
    /// <remarks>
    /// <b>Not a correction</b>, which is why <see cref="MarkAfter"/> is the same reading it was
    /// before: what this entry proves is that the difference was observed.
    /// </remarks>
    public static ClockCorrectionEntry ForClockDisagreement(int deviceOrdinal,
        HighWaterMark mark, DocumentTimestamps evidence) =>
        new(deviceOrdinal, ClockCorrectionEntryKind.ClockDisagreement, mark, mark,
            observedUtc: null, source: null, outcome: null, evidence, null);

    /// <summary>
    /// Records a manual correction of the mark — the one entry whose
    /// <paramref name="authorisingAuditUid"/> is required, because it names the audit entry
    /// that authorised the change.
    /// </summary>
    /// <remarks>
    /// <paramref name="markBefore"/> and <paramref name="markAfter"/> are independent
    /// arguments: a correction may move the mark, or leave it where it was.
    /// </remarks>
    public static ClockCorrectionEntry ForManualCorrection(int deviceOrdinal,
        HighWaterMark markBefore, HighWaterMark markAfter, DocumentTimestamps evidence,
        Guid authorisingAuditUid)
    {
        // The Guid? of Restore is narrowed to a non-null Guid here, so only Empty is left to
        // refuse. An entry with an empty UID would name no audit entry while still looking
        // authorised.
        if (authorisingAuditUid == Guid.Empty)
            throw new ArgumentException(
                "A manual high-water-mark correction must name the audit entry that authorised it.",
                nameof(authorisingAuditUid));

        // The observation fields are forced to null even if the caller had a reading, so a manual
        // correction can never be mistaken for a trusted observation. WasRefused is therefore
        // always false for this kind.
        return new ClockCorrectionEntry(deviceOrdinal, ClockCorrectionEntryKind.ManualCorrection,
            markBefore, markAfter,
            observedUtc: null, source: null, outcome: null, evidence, authorisingAuditUid);
    }

    /// <summary>
    /// Rebuilds an entry from its stored columns, so a read cannot hand back a shape the
    /// writer was forbidden from producing.
    /// </summary>
    /// <remarks>
    /// A trusted observation is not a trusted observation without its source and its outcome;
    /// a manual correction must name the audit entry it was authorised by. An unknown kind is
    /// refused.
    /// </remarks>
    public static ClockCorrectionEntry Restore(int deviceOrdinal, ClockCorrectionEntryKind kind,
        HighWaterMark markBefore, HighWaterMark markAfter,
        DateTimeOffset? observedUtc, TrustedTimeSource? source, AdvanceOutcome? outcome,
        DocumentTimestamps evidence, Guid? authorisingAuditUid) =>
        kind switch
        {
            ClockCorrectionEntryKind.TrustedObservation =>
                source is null || outcome is null
                    ? throw new ArgumentException(
                        "A stored trusted observation must name its source and its outcome; " +
                        "without them the entry cannot say whether the mark accepted the " +
                        "observation or refused it.",
                        nameof(kind))
                    : new ClockCorrectionEntry(deviceOrdinal, kind, markBefore, markAfter,
                        observedUtc, source, outcome, evidence, authorisingAuditUid),

            ClockCorrectionEntryKind.ManualCorrection =>
                authorisingAuditUid is null || authorisingAuditUid == Guid.Empty
                    ? throw new ArgumentException(
                        "A stored manual high-water-mark correction must name the audit entry " +
                        "that authorised it (LIC-TIM-006). One that does not is evidence the " +
                        "authorisation gate was bypassed.",
                        nameof(authorisingAuditUid))
                    : new ClockCorrectionEntry(deviceOrdinal, kind, markBefore, markAfter,
                            observedUtc, source, outcome, evidence, authorisingAuditUid),

            // A session start and a clock disagreement differ only in their kind, so one
            // shared arm carries both.
            ClockCorrectionEntryKind.SessionStart
                or ClockCorrectionEntryKind.ClockDisagreement =>
                    new ClockCorrectionEntry(deviceOrdinal, kind, markBefore, markAfter,
                        observedUtc, source, outcome, evidence, authorisingAuditUid),

            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "The stored clock-correction kind is not a known kind."),
        };
}

/// <summary>A <see cref="ClockCorrectionEntry"/> as the database sees it — the entry plus where the journal put it.</summary>
/// <remarks>
/// Ordering by <see cref="Sequence"/> survives a clock jump in either direction, where the
/// recorded timestamps read against each other around a step would be out of order.
/// </remarks>
public sealed record ClockCorrectionRecord(long Sequence, ClockCorrectionEntry Entry);
