namespace TalroVia.Core.Time;

/// <summary>
/// What the record of past starts says about the present clock — and it says a different thing from
/// what the clock itself can.
/// </summary>
/// <remarks>
/// <para>
/// A clock wrong at every start is not the same fault as a clock wrong on one start. One
/// implausible start is ordinary life — the device comes up after a long power-off and the time is
/// out — so nothing should be offered then, and this is what keeps a single boot quiet. Several in
/// a row is the shape of a device that cannot keep time at all: a coin cell, which is why the
/// advisory is battery-shaped rather than on-site-support-shaped.
/// </para>
/// <para>
/// Counting <i>sessions</i> rather than incidents is the load-bearing choice. A wall clock that keeps
/// stepping within one sitting is annoying, but it is not a battery, and reading it as one would hand
/// every operator in a large store a false finding.
/// </para>
/// </remarks>
public readonly record struct SessionStartHistory(
    int ConsecutiveImplausibleStarts,
    int StartsExamined,
    bool HistoryTruncated,
    bool StartsShareOneEpoch,
    int StartsRequiredForGuidance)
{
    /// <summary>Whether the history warrants the battery advisory.</summary>
    public bool ShouldOfferBatteryGuidance => ConsecutiveImplausibleStarts >= StartsRequiredForGuidance;

    /// <summary>The advisory to surface — <see cref="ClockAdvisory.None"/> when not warranted.</summary>
    public ClockAdvisory Advisory => ShouldOfferBatteryGuidance
        ? ClockAdvisory.ComputerBatteryMayNeedReplacing
        : ClockAdvisory.None;

    /// <summary>
    /// Reads the recent start records and counts how many starts in a row had an untrustworthy clock.
    /// </summary>
    public static SessionStartHistory Read(
        IClockCorrectionJournal journal, int deviceOrdinal, ClockPlausibilityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(policy);

        // Reads at most the policy's limit of entries. The loop below treats whatever comes back
        // as newest first.
        var recent = journal.ReadMostRecent(deviceOrdinal, policy.StartHistoryReadLimit);

        var examined = 0;
        var untrusted = 0;
        var everyEpochIntact = true;

        var untrustedEpochLow = default(DateTimeOffset);
        var untrustedEpochHigh = default(DateTimeOffset);

        // Most recent first.
        for (var index = 0; index < recent.Count; index++)
        {
            var entry = recent[index].Entry;

            // Other kinds of journal entry, such as manual corrections, are skipped without ending
            // the run or being counted as examined.
            if (entry.Kind != ClockCorrectionEntryKind.SessionStart)
            {
                continue;
            }

            examined++;

            // Once the run has ended, later (older) starts are still counted as examined but no
            // longer affect the run.
            if (!everyEpochIntact)
            {
                continue;
            }

            if (entry.Evidence.Confidence is TimeConfidence.Unknown or TimeConfidence.Trusted)
            {
                // A trusted start ends the run of implausible ones. A record of a start that judged
                // nothing cannot be lumped with the implausible ones either, and treating it as
                // "not trusted" would let an unexamined device read as a battery problem. It ends
                // the run instead.
                everyEpochIntact = false;
                continue;
            }

            // The system clock recorded at each counted start. Its spread decides whether the
            // starts all came up at one repeated instant.
            var epoch = entry.Evidence.SystemClockUtc;

            // The first counted entry seeds both ends of the range, so the default values never
            // take part in the spread.
            if (untrusted == 0)
            {
                untrustedEpochLow = epoch;
                untrustedEpochHigh = epoch;
            }
            else
            {
                if (epoch < untrustedEpochLow) untrustedEpochLow = epoch;
                if (epoch > untrustedEpochHigh) untrustedEpochHigh = epoch;
            }

            untrusted++;
        }

        // A read that ran into the bound may have hidden further implausible starts behind it, so
        // the count is a floor rather than a total and is reported as one.
        var truncated = recent.Count >= policy.StartHistoryReadLimit;

        return new SessionStartHistory(
            untrusted,
            examined,
            HistoryTruncated: truncated && everyEpochIntact,
            StartsShareOneEpoch: untrusted >= 2
                && untrustedEpochHigh - untrustedEpochLow <= policy.RepeatedEpochTolerance,
            policy.ImplausibleStartsBeforeBatteryGuidance);
    }

    /// <summary>
    /// Appends this start's record and reads the updated history — the usual sequence, because the
    /// journal is an append-only sequence rather than a single cell.
    /// </summary>
    public static SessionStartHistory RecordStart(
        IClockCorrectionJournal journal, int deviceOrdinal,
        HighWaterMark mark, ClockAssessment assessment, ClockPlausibilityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(policy);

        // Appended before the read, so this start is the newest entry in the history returned.
        journal.Append(ClockCorrectionEntry.ForSessionStart(deviceOrdinal, mark, assessment.Timestamps));

        return Read(journal, deviceOrdinal, policy);
    }
}
