using System.Security.Cryptography;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

[EditionFeature(Feature.Licensing)]
public sealed record TelephoneAnswer(
    TelephoneAnswerKind Kind,
    /// <summary>The group the typed answer belonged to. 0 unless Kind is WrongGroup.</summary>
    int Group,
    /// <summary>Attempts still open on the challenge now in focus.</summary>
    int AttemptsLeft,
    /// <summary>The challenge in focus after the answer — a replacement when this answer
    /// burned the last one.</summary>
    TelephoneChallengeRecord Challenge);

/// <summary>
/// The telephone ceremony for one challenge purpose: show the open challenge (so a quit and
/// return resumes instead of resetting), check an answer, count the wrong guesses.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class TelephoneCeremony
{
    /// <summary>
    /// Three wrong answers burn a challenge; this bound is also handed to the store when a wrong
    /// answer is recorded.
    /// </summary>
    public const int AttemptsPerChallenge = 3;

    private readonly ITelephoneChallengeStore store;
    private readonly ICloudRecoverySecretStore secrets;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// Null is passed on to the codec as is when a challenge is minted.
    /// </summary>
    private readonly RandomNumberGenerator? random;

    public TelephoneCeremony(
        ITelephoneChallengeStore store,
        ICloudRecoverySecretStore secrets,
        IIdGenerator ids,
        IClock clock,
        RandomNumberGenerator? random = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        this.ids = ids ?? throw new ArgumentNullException(nameof(ids));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.random = random;
    }

    /// <summary>The open challenge for (purpose, device), minting one when the row is empty.</summary>
    public TelephoneChallengeRecord Show(TelephoneChallengePurpose purpose, Guid deviceId)
    {
        RequireTelephonePurpose(purpose);
        var open = store.ReadOpen(purpose);
        // An open challenge for another device is never reused; a new one is minted and opened in
        // the store instead.
        return open is not null && open.DeviceId == deviceId ? open : OpenNew(purpose, deviceId);
    }

    public TelephoneAnswer Answer(
        TelephoneChallengePurpose purpose, Guid deviceId, string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Going through Show means an answer with no open challenge first mints one, then checks
        // the typed text against it.
        var open = Show(purpose, deviceId);
        var check = TelephoneChallengeCodec.CheckResponse(ExpectedResponse(open), typed);
        // A correct or half-typed answer reports what was already left, e.g. one wrong guess
        // leaves 2.
        int attemptsLeft = AttemptsPerChallenge - open.WrongAttempts;

        switch (check.Verdict)
        {
            case TelephoneResponseVerdict.Accepted:
            {
                // A correct answer never counts against the attempts.
                return new TelephoneAnswer(
                    TelephoneAnswerKind.Accepted, 0, attemptsLeft, open);
            }
            case TelephoneResponseVerdict.Incomplete:
            {
                // A half-typed code is an answer still being written, not a wrong one —
                // nothing counts until the writer finished and chose to press Continue.
                return new TelephoneAnswer(
                    TelephoneAnswerKind.Incomplete, 0, attemptsLeft, open);
            }
            default:
                // A wrong guess counts against the 3 — and burning the third mints the fresh
                // challenge in the same breath, so the writer is never left staring at a block
                // on the very screen that showed the code.
                int wrong = store.RecordWrongAttempt(
                    open.CeremonyUid, AttemptsPerChallenge, clock.Effective);
                // The count comes back from the store, so it is compared instead of adding one to
                // the record read earlier.
                if (wrong >= AttemptsPerChallenge)
                {
                    // A burned answer reports the full 3, because the attempts belong to the
                    // replacement it carries.
                    return new TelephoneAnswer(
                        TelephoneAnswerKind.Burned,
                        0,
                        AttemptsPerChallenge,
                        OpenNew(purpose, deviceId));
                }

                // The record is copied with the stored count so the caller sees the guess just
                // made without reading it again.
                var current = open with { WrongAttempts = wrong };
                return check.Verdict == TelephoneResponseVerdict.WrongGroup
                    ? new TelephoneAnswer(
                        TelephoneAnswerKind.WrongGroup,
                        check.Group,
                        AttemptsPerChallenge - wrong,
                        current)
                    : new TelephoneAnswer(
                        TelephoneAnswerKind.Wrong,
                        0,
                        AttemptsPerChallenge - wrong,
                        current);
        }
    }

    // The recovery purpose is refused here — it keeps its own operation row.
    private static void RequireTelephonePurpose(TelephoneChallengePurpose purpose)
    {
        // Only Setup and AccountLogin pass; every other purpose throws.
        if (purpose is not (TelephoneChallengePurpose.Setup or TelephoneChallengePurpose.AccountLogin))
        {
            throw new ArgumentOutOfRangeException(
                nameof(purpose), purpose, "Recovery keeps its own operation row.");
        }
    }

    private TelephoneChallengeRecord OpenNew(
        TelephoneChallengePurpose purpose, Guid deviceId)
    {
        // A new challenge starts at zero wrong attempts and is stamped with the effective clock
        // time.
        var challenge = new TelephoneChallengeRecord(
            ids.NewId(),
            purpose,
            deviceId,
            TelephoneChallengeCodec.Create(purpose, deviceId.ToString(), random),
            clock.Effective,
            0);
        // The challenge is stored before it is returned, so the next Show finds and resumes it.
        store.Open(challenge);
        return challenge;
    }

    /// <summary>
    /// The expected answer is computed again on each check from the active secret, not kept
    /// alongside the challenge.
    /// </summary>
    private string ExpectedResponse(TelephoneChallengeRecord challenge)
    {
        // The secret's bytes are zeroed as soon as the code is computed.
        var bytes = secrets.LoadActive();
        try
        {
            return TelephoneChallengeCodec.ComputeResponse(bytes, challenge.Challenge);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
