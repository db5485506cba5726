using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// What the device remembers about the account it is managed by: the account's identity and the last
/// standing the operator saw. This is a fact about the world the device has been shown, not something
/// the device may revert — a device that has once been managed cannot be made to forget it.
/// </summary>
/// <param name="BusinessUid">The account, learned only from a licence that has been believed.
/// <see langword="null"/> until then, and silence when it is something else that has been read.</param>
/// <param name="ManagedSince">When the device first believed a licence from this account.</param>
/// <param name="LastStanding">The last standing the operator saw, remembered so that a change can be
/// told and so that nothing already written under a standing is ever taken back. <see langword="null"/>
/// before the first judgement has been written down.</param>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed record LicenceBinding(Guid? BusinessUid, DateTimeOffset ManagedSince, LicenceStandingKind? LastStanding);

/// <summary>
/// What a device says about its licence, read from the licence, that remembered binding and what the
/// device has otherwise been shown.
/// </summary>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed class LicenceGate
{
    private readonly Func<LicenceLifecycleResult> licence;
    private readonly ILicenceBindingStore bindings;
    private readonly IClock clock;
    private readonly IAuditWriter audit;
    private readonly Guid actorUid;
    private readonly Func<Guid> branchUid;
    private readonly Func<TalroVia.Domain.Licensing.DecodedLicenceToken?>? aside;
    private readonly ITelephoneGrantStore? telephone;
    private readonly Func<DeviceCheckInState>? checkIn;
    private readonly Func<LicenceStanding>? delegated;
    private readonly LicenceMemory? memory;
    private readonly ILicenceEvidenceSource? evidence;
    private readonly Lock judging = new();
    private LicenceStanding current;

    /// <param name="licence">Where the licence currently is &#8212; run once per read of the licence, so
    /// it is fallible and may be anything from nothing on offer to a token already checked.</param>
    /// <param name="bindings">Where what the device remembers about its account lives.</param>
    /// <param name="clock">The clock the grace window is measured against.</param>
    /// <param name="audit">Where a change between judgements is recorded; never the same thing twice.</param>
    /// <param name="actorUid">Who is recorded as causing a change.</param>
    /// <param name="branchUid">Which branch the change is recorded against.</param>
    public LicenceGate(Func<LicenceLifecycleResult> licence,
                       ILicenceBindingStore bindings,
                       IClock clock,
                       IAuditWriter audit,
                       Guid actorUid,
                       Func<Guid> branchUid,
                       Func<TalroVia.Domain.Licensing.DecodedLicenceToken?>? aside = null,
                       ITelephoneGrantStore? telephone = null,
                       Func<DeviceCheckInState>? checkIn = null,
                       Func<LicenceStanding>? delegated = null,
                       LicenceMemory? memory = null,
                       ILicenceEvidenceSource? evidence = null)
    {
        this.memory = memory;
        this.evidence = evidence;
        this.aside = aside;
        this.telephone = telephone;
        this.checkIn = checkIn;
        this.delegated = delegated;
        this.licence = licence ?? throw new ArgumentNullException(nameof(licence));
        this.bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.audit = audit ?? throw new ArgumentNullException(nameof(audit));
        this.actorUid = actorUid;
        this.branchUid = branchUid ?? throw new ArgumentNullException(nameof(branchUid));

        current = new LicenceStanding(LicenceStandingKind.NotManaged, null, LicenceLifecycleFailure.None,
            null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>Raised when a judgement changes what the device ought to say about its licence.</summary>
    public event EventHandler? Changed;

    /// <summary>What the device said about its licence last. Starts at <see cref="LicenceStandingKind.NotManaged"/>,
    /// which is what the required operations actually see until a first judgement has been made.</summary>
    public LicenceStanding Current => Volatile.Read(ref current);

    /// <summary>Whether what the business may do is being held by the licence &#8212; <see langword="true"/>
    /// only in <see cref="LicenceStandingKind.Locked"/> or <see cref="LicenceStandingKind.Unknown"/>.</summary>
    public bool IsLocked => Current.IsLocked;

    /// <summary>
    /// Reads the licence once and works out what the device should say about it now. Serialised, so that
    /// two judgements never interleave their writes.
    /// </summary>
    public LicenceStanding Judge(LicenceBoundary boundary)
    {
        using (judging.EnterScope())
        {
            return JudgeAlone();
        }
    }

    private LicenceStanding JudgeAlone()
    {
        var now = clock.Effective;
        // The licence is read exactly once per judgement; every later step, including the audit
        // entries, works from this one result, so a second read could not make the steps disagree.
        var result = licence();
        var binding = bindings.Read();

        // The account is learned only from a licence that has actually been believed, and then only
        // once: how long the device has been managed is a fact about the device, not a property that
        // moves when another company's licence happens to be read here.
        if (binding?.BusinessUid is null)
        {
            // Only a token that came back on the result counts here, and RecordAccepted runs only
            // while no account is on file, so a later read of another account's licence never
            // moves ManagedSince or the account.
            var token = result.Token;
            if (token is not null)
            {
                bindings.RecordAccepted(token.Claims.BusinessId, now);
                // Re-read after writing so the rest of the judgement sees the stored binding, not
                // the one read before it.
                binding = bindings.Read();
            }
        }

        // At most once per promotion, and never where no binding has been learned, because the audit
        // timeline is what an operator reads after a device has changed edition without anyone deciding
        // to change it, and the enforcement in this slice never decides that.
        if (result.Promoted && result.Token is { } replacing && binding is not null)
        {
            // Blocks on the audit write because the judgement runs inside the lock and must not
            // return before the record exists; an exception from the writer escapes Judge before
            // the standing is published.
            audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.LicenceEditionApplied,
                EntityType = AuditEntityType.Licence,
                EntityUid = binding.BusinessUid,
                ActorUid = actorUid,
                BeforeValue = result.ReplacedEditionCode is { } was
                    ? AuditValue.FromNumber(was) : AuditValue.Absent,
                AfterValue = replacing.Claims.EditionCode is { } edition
                    ? AuditValue.FromNumber(edition) : AuditValue.Absent,
                BranchUid = branchUid(),
            }).GetAwaiter().GetResult();
        }

        // The device's own word about its standing, where one is given, takes precedence over anything a
        // licence line can only infer from a date.
        var delegatedTo = delegated?.Invoke();
        LicenceStanding standing;
        if (delegatedTo is not null)
        {
            standing = delegatedTo;
        }
        else
        {
            // The check-in state is read once and passed to both Superseded and WithCheckIn, so
            // they cannot see different values.
            var learned = checkIn?.Invoke();
            // The unaltered result is kept because memory and evidence must see the token the
            // device actually holds, even when Superseded below refuses it for a stale revocation
            // epoch.
            var genuine = result;
            result = Superseded(result, learned);
            // LiveGrant may write a managed record and hand back a fresh binding through ref, so
            // this call must come before anything that asks whether a binding exists.
            var grant = LiveGrant(result, ref binding, now);

            var readAside = aside?.Invoke();

            // What the device has been shown, in force or waiting, is remembered together with the grant.
            memory?.Observe(genuine.Token, grant, now, true);
            if (readAside is not null)
            {
                memory?.Observe(readAside, grant, now, true);
            }

            // The gate folds everything it can see about whether there is an account to be managed into one
            // word about it, because the UID up here is learned from a read that has already been believed
            // and the grant is read live: between the two the same account can read differently.
            var reading = Evidence(genuine, binding, grant, learned, readAside);

            // A telephone activation counts only once the remembered copy has confirmed it.
            if (memory is not null && (grant?.Kind == TelephoneGrantKind.Activation) &&
                !memory.PhoneActivationConfirmed)
            {
                // Dropped only when a memory is present; with no memory the activation grant is
                // taken as it stands.
                grant = null;
            }

            // The business UID already on file is left strictly alone: it is recorded once, and whether it
            // still matches what the device sees is deliberately not decided here this slice.
            if (binding is null && reading.IsManaged && memory is not null)
            {
                // This runs only while nothing is on file, so RecordManaged writes a fact for the
                // first time and never overwrites one; the account is added only when the
                // remembered view has one.
                var view = memory.GetView();
                bindings.RecordManaged(now);
                if (view.BusinessUid is { } seen)
                {
                    bindings.RecordAccepted(seen, now);
                }
                binding = bindings.Read();
            }

            // Order matters: Judge forms the base standing, then the aside, check-in and lockout
            // each adjust it in turn, and the lockout last so that it sees all evidence.
            standing = LicenceStanding.Judge(result, binding is not null, now, grant)
                .WithAside(readAside?.Claims)
                .WithCheckIn(learned, now)
                .WithLockout(memory?.GetView(), reading, now);
        }

        // Written only when it differs from what was overwritten: most judgements change nothing, and a
        // standing record for every check would be noise rather than evidence.
        if (binding is not null && binding.LastStanding != standing.Kind)
        {
            // Before and after are the enum values cast to int; a first judgement with no
            // LastStanding writes Absent as the before value.
            audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.EntitlementStateChanged,
                EntityType = AuditEntityType.Licence,
                EntityUid = binding.BusinessUid,
                ActorUid = actorUid,
                BeforeValue = binding.LastStanding is { } was
                    ? AuditValue.FromNumber((int)was) : AuditValue.Absent,
                AfterValue = AuditValue.FromNumber((int)standing.Kind),
                BranchUid = branchUid(),
            }).GetAwaiter().GetResult();

            // Stored after the audit write, so if that write throws, the next judgement sees the
            // old standing again and retries the record.
            bindings.RecordStanding(standing.Kind, now);
        }

        var previous = Current;
        // Published with a volatile write so that Current, which reads without the lock, sees a
        // whole standing.
        Volatile.Write(ref current, standing);
        // Compared with !=, which for a record is value equality, so an identical standing raises
        // no Changed event.
        if (previous != standing)
        {
            // Raised while the lock is still held, so a handler that calls Judge on another thread
            // waits until this judgement returns.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return standing;
    }

    private LicenceEvidence Evidence(
        LicenceLifecycleResult genuine,
        LicenceBinding? binding,
        TelephoneGrant? grant,
        DeviceCheckInState? learned,
        TalroVia.Domain.Licensing.DecodedLicenceToken? waiting)
    {
        // Live evidence is combined with what this judgement saw through Or; with no source, only
        // the local facts count.
        var live = evidence?.Current ?? LicenceEvidence.None;
        return live.Or(new LicenceEvidence(
            BindingRow: binding is not null,
            BindingNamesBusiness: binding?.BusinessUid is not null,
            TokenFile: genuine.Token is not null,
            AsideTokenFile: waiting is not null,
            TelephoneRows: grant is not null,
            CheckInRow: learned is not null && learned != DeviceCheckInState.None,
            MemoryCopyPresent: memory?.AnyCopyPresent ?? false));
    }

    private static LicenceLifecycleResult Superseded(LicenceLifecycleResult result, DeviceCheckInState? learned)
    {
        // Only an accepted token older than the revocation epoch the device checked in with is
        // refused; with no check-in state the result is left unchanged.
        if (result is { Accepted: true, Token: { } held } && learned is not null
            && held.Claims.RevocationEpoch < learned.RevocationEpoch)
        {
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.Superseded);
        }

        return result;
    }

    private TelephoneGrant? LiveGrant(LicenceLifecycleResult result, ref LicenceBinding? binding, DateTimeOffset now)
    {
        var grants = telephone;
        if (grants is null)
        {
            return null;
        }

        var held = grants.ReadLive();
        // A loop because each superseded grant may reveal another live one; it ends when none is
        // left or the accepted licence no longer supersedes the held grant.
        while (held is not null && result.Accepted && result.Token is { } accepted
               && held.IsSupersededBy(accepted.Claims))
        {
            grants.Supersede(held.CeremonyUid, accepted.Claims.TokenId, now);
            held = grants.ReadLive();
        }

        // The trial has a termination date of its own, which only tightens, and once a licence is what is
        // being believed the trial adds nothing: the account already came from that licence, and
        // recording one from here could only be by overwriting what the licence itself said.
        if (held is { Kind: TelephoneGrantKind.Trial } && binding?.BusinessUid is not null)
        {
            return null;
        }

        // A second arrival only when this account has never been recorded, because anything behind this
        // line is writing down a fact rather than overwriting one.
        if (held is not null && binding is null)
        {
            // The managed time is taken from when the grant was made, not from now, so it reflects
            // when the device first came under management.
            bindings.RecordManaged(held.GrantedAt);
            binding = bindings.Read();
        }

        return held;
    }
}

/// <summary>
/// What came of answering a telephone activation, and the grant it wrote.
/// </summary>
/// <param name="Answer">What came of the submission.</param>
/// <param name="Activation">The grant written, if any.</param>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed record TelephoneActivationResult(TelephoneAnswer Answer, TelephoneGrant? Activation);

/// <summary>
/// Puts a ceremony in front of somebody who cannot be asked to find a keyboard: shows them the challenge,
/// takes what they read back, and writes a grant only for an answer the ceremony accepts.
/// </summary>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed class TelephoneActivation
{
    private readonly TelephoneCeremony ceremony;
    private readonly ITelephoneGrantStore grants;
    private readonly Guid deviceId;
    private readonly Func<Guid?> heldTokenId;
    private readonly IAuditWriter audit;
    private readonly Func<Guid> actorUid;
    private readonly Func<Guid> branchUid;
    private readonly IClock clock;
    private readonly Action? granted;

    public TelephoneActivation(TelephoneCeremony ceremony, ITelephoneGrantStore grants, Guid deviceId,
        Func<Guid?> heldTokenId, IAuditWriter audit, Func<Guid> actorUid, Func<Guid> branchUid, IClock clock,
        Action? granted = null)
    {
        this.ceremony = ceremony ?? throw new ArgumentNullException(nameof(ceremony));
        this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
        this.deviceId = deviceId;
        this.heldTokenId = heldTokenId ?? throw new ArgumentNullException(nameof(heldTokenId));
        this.audit = audit ?? throw new ArgumentNullException(nameof(audit));
        this.actorUid = actorUid ?? throw new ArgumentNullException(nameof(actorUid));
        this.branchUid = branchUid ?? throw new ArgumentNullException(nameof(branchUid));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.granted = granted;
    }

    public TelephoneChallengeRecord Show() =>
        ceremony.Show(TelephoneChallengePurpose.Activate, deviceId);

    public async Task<TelephoneActivationResult> AnswerAsync(string typed,
                                                             CancellationToken cancellationToken = default)
    {
        // An empty string is passed on to the ceremony; only null is refused here.
        ArgumentNullException.ThrowIfNull(typed);

        var answer = ceremony.Answer(TelephoneChallengePurpose.Activate, deviceId, typed);
        // Any answer but Accepted returns with no grant, no audit record and no callback.
        if (answer.Kind != TelephoneAnswerKind.Accepted)
        {
            return new TelephoneActivationResult(answer, null);
        }

        var held = heldTokenId();
        // The audit record is written before the grant, so a failed or cancelled write leaves no
        // grant without a record.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.LicenceActivatedManually,
            EntityType = AuditEntityType.Licence,
            EntityUid = answer.Challenge.CeremonyUid,
            ActorUid = actorUid(),
            AfterValue = AuditValue.FromText(answer.Challenge.Challenge),
            BranchUid = branchUid(),
        }, cancellationToken).ConfigureAwait(false);

        // heldTokenId is read before the audit write, so the grant is tied to the token that was
        // held when the answer was accepted.
        var grant = grants.GrantActivation(answer.Challenge.CeremonyUid, held, clock.Effective);
        // Invoked only after a grant is written, typically so the caller can judge the licence
        // again.
        granted?.Invoke();

        return new TelephoneActivationResult(answer, grant);
    }
}

/// <summary>
/// A ceremony that was issued. The operator is shown <see cref="Challenge"/> and nothing else.
/// </summary>
/// <param name="WrongAttempts">How many answers this challenge has already refused.</param>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed record TelephoneChallengeRecord(
    Guid CeremonyUid, TelephoneChallengePurpose Purpose, Guid DeviceId, string Challenge,
    DateTimeOffset IssuedAt, int WrongAttempts);
