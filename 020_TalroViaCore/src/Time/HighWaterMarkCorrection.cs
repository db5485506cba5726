namespace TalroVia.Core.Time;

/// <summary>
/// What correcting the high-water mark did — or why it did not happen.
/// </summary>
/// <remarks>
/// A refused correction leaves <see cref="MarkBefore"/> and <see cref="MarkAfter"/> equal
/// and carries no audit uid, so a caller can tell a no-op apart from a lowered mark.
/// </remarks>
public readonly record struct HighWaterMarkCorrectionResult(
    HighWaterMarkCorrectionOutcome Outcome,
    HighWaterMark MarkBefore,
    HighWaterMark MarkAfter,
    Guid? AuthorisingAuditUid)
{
    /// <summary>Whether the mark was actually lowered.</summary>
    public bool Applied => Outcome == HighWaterMarkCorrectionOutcome.Applied;
}

/// <summary>
/// Lowers the high-water mark because the clock was wrong — and journals the fact.
/// </summary>
/// <remarks>
/// <para>
/// Two rules make this safe, and a third makes it more than a convenience. A correction may only
/// move the mark <i>earlier</i>: raising it needs no mechanism at all — stamping
/// <see cref="HybridLogicalClock"/> with the corrected instant is enough. Correction is for making
/// the mark honest again after the clock said something implausible.
/// </para>
/// <para>
/// A lower bound exists because a mark may have landed on a badly wrong clock reading. An operator
/// who knows a clock sits decades out must not be able to walk the mark backwards through
/// everything that legitimately follows. <see cref="TalroVia.Core.Capabilities.IClock.Now"/> is the
/// natural floor.
/// </para>
/// <para>
/// And the correction is journalled rather than silent, because <i>who set the mark back</i>
/// otherwise exists nowhere recoverable. The entry records the mark it replaced, and carries the
/// authorising audit uid so the grant is traceable to an identity and a permission like any other
/// settings change.
/// </para>
/// </remarks>
public sealed class HighWaterMarkCorrection
{
    /// <summary>
    /// The permission that authorises lowering the mark.
    /// </summary>
    /// <remarks>
    /// Named rather than left to the caller because the journal can then point back at it — an
    /// entry that says only "someone authorised this" names nothing anyone can go and fix.
    /// </remarks>
    public const string RequiredPermission = "settings.time.correct";

    private readonly IHighWaterMarkStore _store;
    private readonly IClockCorrectionJournal _journal;
    private readonly IClockCorrectionAuthoriser _authoriser;

    /// <summary>
    /// Wires a correction to its mark, journal and authoriser.
    /// </summary>
    public HighWaterMarkCorrection(
        IHighWaterMarkStore store, IClockCorrectionJournal journal, IClockCorrectionAuthoriser authoriser)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(authoriser);

        _store = store;
        _journal = journal;
        _authoriser = authoriser;
    }

    /// <summary>
    /// Lowers the mark to <paramref name="correctedInstantUtc"/>, provided the cause is recorded,
    /// the instant is earlier and plausible, and the authoriser agrees.
    /// </summary>
    /// <param name="deviceOrdinal">Which device's clock is being corrected.</param>
    /// <param name="correctedInstantUtc">The instant the mark is lowered to.</param>
    /// <param name="reason">
    /// Why — wording the operator wrote themselves, not a canned category.
    /// </param>
    /// <param name="evidence">
    /// The assessment the proposal is grounded in. Must carry a live monotonic reading, because
    /// correcting is a lowering, and a lowering needs the same session discipline as a tick: anchor
    /// it, or it has nothing to lock onto and makes things worse.
    /// </param>
    /// <param name="plausibilityFloor">
    /// The earliest instant a correction is permitted to set. Normally
    /// <see cref="TalroVia.Core.Capabilities.IClock.Now"/>; <c>null</c> means no floor, which is
    /// for tests alone — production always has the current clock to offer.
    /// </param>
    /// <returns>What happened, and what the mark was and is now.</returns>
    /// <exception cref="ArgumentException">
    /// The reason is blank, or the evidence carries no monotonic anchor.
    /// </exception>
    public HighWaterMarkCorrectionResult Apply(
        int deviceOrdinal,
        DateTimeOffset correctedInstantUtc,
        string reason,
        DocumentTimestamps evidence,
        DateTimeOffset? plausibilityFloor = null)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException(
                "A high-water-mark correction must record why it was made.", nameof(reason));
        }

        // Checked before the store is read, so a request missing its session anchor fails the same
        // way whether or not a mark exists yet.
        if (!evidence.Monotonic.Session.IsSpecified)
        {
            throw new ArgumentException(
                "A high-water-mark correction must be anchored to the live boot session.", nameof(evidence));
        }

        // The mark read here is the one compared against, authorised and journalled as "before".
        // Whatever happens to the store between this read and the write is not seen.
        var before = _store.Read();

        // Normalised to UTC so that the comparisons below and the stored mark do not depend on the
        // offset the caller passed in.
        var proposed = correctedInstantUtc.ToUniversalTime();

        // With no mark yet, there is nothing to lower. This is reported as its own outcome rather
        // than by establishing a first mark here.
        if (!before.IsEstablished)
        {
            return Refused(HighWaterMarkCorrectionOutcome.NothingToCorrect, before);
        }

        // Equal counts as not earlier. Raising the mark goes through the hybrid clock, never
        // through this method.
        if (proposed >= before.Instant)
        {
            return Refused(HighWaterMarkCorrectionOutcome.NotEarlierThanCurrentMark, before);
        }

        // The floor is converted to UTC too. A floor of 09:00+02:00 is 07:00Z, and a proposal of
        // 06:59Z is refused.
        if (plausibilityFloor is { } floor && proposed < floor.ToUniversalTime())
        {
            return Refused(HighWaterMarkCorrectionOutcome.BeforePlausibilityFloor, before);
        }

        // The new mark carries the evidence's monotonic reading, which the session check above
        // guaranteed is present.
        var after = HighWaterMark.Establish(proposed, evidence.Monotonic);

        // The request names the permission rather than borrowing the caller's word for it. An
        // authoriser can refuse another operation's grant, never widen this one's.
        var request = new HighWaterMarkCorrectionRequest(
            RequiredPermission, deviceOrdinal, before, after, reason, evidence);

        // The authoriser only sees the request after every local check has passed, so refusals for
        // cheaper reasons never reach it.
        var authorisation = _authoriser.Authorise(request);

        // A null answer is treated as a refusal, just like an explicit denial.
        if (authorisation is null || !authorisation.IsGranted)
        {
            return Refused(HighWaterMarkCorrectionOutcome.NotAuthorised, before);
        }

        // Journal first, then move the mark: a crash between the two leaves a recorded intent over
        // an unmoved mark, which the journal can explain — the reverse would change the gate with
        // nothing throwing any light on who did it.
        _journal.Append(ClockCorrectionEntry.ForManualCorrection(
            deviceOrdinal, before, after, evidence, authorisation.AuditUid));

        // Runs only after the journal append returns. If the append throws, the mark is left
        // unmoved.
        _store.Write(after);

        return new HighWaterMarkCorrectionResult(
            HighWaterMarkCorrectionOutcome.Applied, before, after, authorisation.AuditUid);
    }

    /// <summary>
    /// A refusal reports the same mark as both before and after, with no audit uid. That is how the
    /// result's Applied flag and the caller tell it apart from a correction.
    /// </summary>
    private static HighWaterMarkCorrectionResult Refused(
        HighWaterMarkCorrectionOutcome outcome, HighWaterMark mark)
        => new(outcome, mark, mark, AuthorisingAuditUid: null);
}
