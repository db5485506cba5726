using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Keeps this device registered with the cloud and records what the cloud answers about it.
///
/// <para>
/// <list type="bullet">
/// <item><b>One attempt at a time.</b> A second check-in waits until the one in flight has finished.</item>
/// <item>The answer's next-check hint is held between <see cref="Floor"/> and <see cref="Ceiling"/>.</item>
/// <item>A cloud that rejects the machine signals is not offered them again for the rest of the session.</item>
/// </list>
/// </para>
/// </summary>
[EditionFeature(Feature.LanSealing)]
public sealed class DeviceCheckInService : IDisposable
{
    /// <summary>
    /// The first check comes a quarter hour after start; after that the regular interval is two
    /// hours unless the cloud hints otherwise.
    /// </summary>
    public static readonly TimeSpan FirstAfterStart = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan Every = TimeSpan.FromHours(2);

    /// <summary>
    /// Bounds for any cloud hint or retry time: a hint of one minute becomes five, and one of
    /// thirty hours becomes twenty-four.
    /// </summary>
    public static readonly TimeSpan Floor = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Ceiling = TimeSpan.FromHours(24);

    private readonly IAccessCloudClient client;
    private readonly IDeviceCheckInStore store;
    private readonly ISoftFingerprintSource fingerprint;
    private readonly Func<Guid?> heldTokenId;
    private readonly Func<string, LicenceLifecycleResult> acceptToken;
    private readonly Func<LicenceStanding> judge;
    private readonly IClock clock;
    private readonly string appVersion;
    private readonly ProductEdition edition;
    private readonly ITelephoneGrantStore? telephone;
    private readonly IAuditWriter? audit;
    private readonly Guid actorUid;
    private readonly Func<Guid>? branchUid;
    private readonly Func<MachineSignalHashes>? machineSignals;

    // The first refusal of the machine signals ends them for the session; a restart offers them again.
    private volatile bool signalsRefused;

    /// <summary>
    /// A single permit, so the read-modify-write of the stored state in one check-in never
    /// interleaves with another's.
    /// </summary>
    private readonly SemaphoreSlim oneAtATime = new(1, 1);

    public DeviceCheckInService(
        IAccessCloudClient client,
        IDeviceCheckInStore store,
        ISoftFingerprintSource fingerprint,
        Func<Guid?> heldTokenId,
        Func<string, LicenceLifecycleResult> acceptToken,
        Func<LicenceStanding> judge,
        IClock clock,
        string appVersion,
        ProductEdition edition,
        ITelephoneGrantStore? telephone = null,
        IAuditWriter? audit = null,
        Guid actorUid = default,
        Func<Guid>? branchUid = null,
        Func<MachineSignalHashes>? machineSignals = null)
    {
        // Telephone grants are retired with an audit record and a branch, so accepting them
        // without both would fail later at the first blocked answer; the constructor refuses them
        // up front instead.
        if (telephone is not null && (audit is null || branchUid is null))
            throw new ArgumentException(
                "Telephone grants need an audit writer and a branch, so their retirement is recorded.", nameof(audit));

        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        this.heldTokenId = heldTokenId ?? throw new ArgumentNullException(nameof(heldTokenId));
        this.acceptToken = acceptToken ?? throw new ArgumentNullException(nameof(acceptToken));
        this.judge = judge ?? throw new ArgumentNullException(nameof(judge));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.appVersion = appVersion ?? throw new ArgumentNullException(nameof(appVersion));
        this.edition = edition;
        this.telephone = telephone;
        this.audit = audit;
        this.actorUid = actorUid;
        this.branchUid = branchUid;
        this.machineSignals = machineSignals;
    }

    /// <summary>One check-in with the cloud; a concurrent call waits for this one to finish.</summary>
    public async Task<DeviceCheckInOutcome> CheckInAsync(CheckInReason reason, CancellationToken cancellationToken = default)
    {
        // Waiting honours cancellation; a cancelled wait throws before the try, so the permit is
        // never released without having been taken.
        await oneAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Taken before the cloud is asked, so a grant handed out while the call was in flight
            // is not retired by this answer.
            var asked = clock.Effective;
            var request = new CheckInRequest(
                heldTokenId(), fingerprint.Read(), appVersion, reason, edition,
                signalsRefused ? null : machineSignals?.Invoke());

            var answer = await client.CheckInAsync(request, cancellationToken).ConfigureAwait(false);

            // A cloud that rejects the machine signals is asked again at once without them, and is not offered them
            // again this session. The flag is not persisted — a restart simply offers the machine again.
            if (request.MachineSignals is not null && RefusedSignals(answer.Failure))
            {
                // Set before the retry, so a concurrent session read after this point already
                // leaves the signals out.
                signalsRefused = true;
                answer = await client.CheckInAsync(request with { MachineSignals = null }, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (answer.Value is { } result)
                return await LearnAsync(result, asked, cancellationToken).ConfigureAwait(false);

            return await RefusedAsync(answer.Failure, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            oneAtATime.Release();
        }
    }

    public void Dispose() => oneAtATime.Dispose();

    /// <summary>
    /// Whether the failure is the cloud rejecting the <b>machine signals</b> field or one of its members.
    /// </summary>
    internal static bool RefusedSignals(AccessCallFailure? failure) =>
        failure is { Kind: AccessCallFailureKind.FieldRejected, Field: var field }
        && (field == "/machine_signals" || field.StartsWith("/machine_signals/", StringComparison.Ordinal));

    #region Answers

    /// <summary>
    /// The cloud's hint held between <see cref="Floor"/> and <see cref="Ceiling"/>; no hint means <see cref="Every"/>.
    /// </summary>
    internal static TimeSpan Honour(TimeSpan hint) =>
        hint <= TimeSpan.Zero ? Every
        : hint < Floor ? Floor
        : hint > Ceiling ? Ceiling
        : hint;

    private async Task<DeviceCheckInOutcome> LearnAsync(
        CheckInResult answer, DateTimeOffset asked, CancellationToken cancellationToken)
    {
        var now = clock.Effective;
        var next = Honour(answer.NextCheckInAfter);

        // A device with no stored state starts from the empty state, so the first answer fills
        // every field.
        var stored = store.Read() ?? DeviceCheckInState.None;
        // The epoch never goes down: a cloud answer lower than the stored one keeps the stored
        // value.
        var epoch = Math.Max(stored.RevocationEpoch, answer.RevocationEpoch);

        // Without a fresh token the raised epoch is written now; with one, the stored epoch is
        // kept until the token has been accepted below.
        store.Write(stored with
        {
            ComputerNumber = answer.ComputerNumber,
            RevocationEpoch = answer.FreshToken is null ? epoch : stored.RevocationEpoch,
            ConfirmByUtc = answer.ConfirmComputerByUtc,
            NextCheckInUtc = now + next,
            BusinessName = answer.BusinessName,
            LastStanding = answer.Standing.Standing,
            LastCheckInUtc = now,
            SupportPhoneE164 = answer.SupportContact.PhoneE164,
            SupportWhatsAppE164 = answer.SupportContact.WhatsAppE164,
        });

        // Blocked retires every live telephone grant; any other standing short of active retires only an activation
        // grant handed out no later than this check was asked.
        if (answer.Standing.Standing == CloudStanding.Blocked)
            await RetireTelephoneGrantsAsync(now, answer.Standing.Standing, _ => true, cancellationToken)
                .ConfigureAwait(false);
        else if (answer.Standing.Standing != CloudStanding.Active)
            await RetireTelephoneGrantsAsync(
                now,
                answer.Standing.Standing,
                grant => grant.Kind == TelephoneGrantKind.Activation && grant.GrantedAt <= asked,
                cancellationToken).ConfigureAwait(false);

        // A fresh token from the cloud is handed to the licence lifecycle.
        if (answer.FreshToken is { } fresh)
        {
            // If accepting the token throws, the raised epoch is never written, so the next
            // check-in can raise it again.
            acceptToken(fresh.Token);

            // With a fresh token the raised epoch is written only once the token has been handed over.
            if (epoch > stored.RevocationEpoch)
            {
                // Read again rather than reusing the earlier state, so only the epoch changes on
                // top of what was just written.
                var current = store.Read();
                if (current is not null)
                    store.Write(current with { RevocationEpoch = epoch });
            }
        }

        // The outcome comes from the local judgement after the token is taken up, not from the
        // cloud's standing alone.
        var judged = judge();

        return judged.Kind == LicenceStandingKind.Active
            ? new DeviceCheckInOutcome(LicenceCheckOutcome.Activated, next)
            : new DeviceCheckInOutcome(LicenceCheckOutcome.NotYet, next);
    }

    /// <summary>
    /// Records and supersedes each live telephone grant the rule retires, at most four in one pass.
    /// </summary>
    private async Task RetireTelephoneGrantsAsync(
        DateTimeOffset now,
        CloudStanding answered,
        Func<TelephoneGrant, bool> retires,
        CancellationToken cancellationToken)
    {
        if (telephone is null)
            return;

        // With no held token the grants are recorded as superseded by the empty identifier.
        var retiredBy = heldTokenId() ?? Guid.Empty;
        // Each pass reads the live grant again after superseding the previous one; the cap of four
        // bounds the loop if a store keeps returning a grant.
        for (var superseded = 0; superseded < 4; superseded++)
        {
            // Stops at the first live grant the rule does not retire, even if older ones behind it
            // would match.
            if (telephone.ReadLive() is not { } grant || !retires(grant))
                break;

            // The audit entry is written before the grant is superseded, so a grant is never
            // retired without its record.
            await audit!.WriteAsync(new AuditEvent
            {
                Action = AuditAction.TelephoneGrantRetired,
                EntityType = AuditEntityType.Licence,
                EntityUid = grant.CeremonyUid,
                ActorUid = actorUid,
                BeforeValue = AuditValue.FromNumber((long)grant.Kind),
                AfterValue = AuditValue.FromNumber((long)answered),
                BranchUid = branchUid!(),
            }, cancellationToken).ConfigureAwait(false);

            telephone.Supersede(grant.CeremonyUid, retiredBy, now);
        }
    }

    private async Task<DeviceCheckInOutcome> RefusedAsync(AccessCallFailure? failure, CancellationToken cancellationToken)
    {
        // A revoked device records itself blocked, retires its telephone grants and asks again after the regular interval.
        if (failure?.Kind == AccessCallFailureKind.DeviceRevoked)
        {
            // A revoked device has no answer body, so only standing and timing are written; the
            // rest of the stored state is kept.
            var now = clock.Effective;
            var stored = store.Read() ?? DeviceCheckInState.None;
            store.Write(stored with
            {
                LastStanding = CloudStanding.Blocked,
                LastCheckInUtc = now,
                NextCheckInUtc = now + Every,
            });

            await RetireTelephoneGrantsAsync(now, CloudStanding.Blocked, _ => true, cancellationToken)
                .ConfigureAwait(false);

            // Judge once now so the blocked standing is taken up at once.
            _ = judge();

            return new(LicenceCheckOutcome.NotYet, Every);
        }

        // A rate limit that names a retry time is honoured within the floor and ceiling; anything else waits the
        // regular interval.
        var back = failure?.Kind == AccessCallFailureKind.RateLimited && failure.RetryAfter is { } wanted
            ? Honour(wanted)
            : Every;

        // Anything that is not a missing reply, including a null failure, is reported as a server error.
        return new(failure?.NoReply == true ? LicenceCheckOutcome.Unreachable : LicenceCheckOutcome.ServerError, back);
    }
    #endregion
}
