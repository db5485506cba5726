using System.Runtime.CompilerServices;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>The merged answer the owner page shows, fed by the copies and the laptop presence.</summary>
[EditionFeature(Feature.LaptopVerification)]
public sealed record LicenceEvidence(
    bool BindingRow = false,
    bool BindingNamesBusiness = false,
    bool TokenFile = false,
    bool AsideTokenFile = false,
    bool DeviceBindingFile = false,
    bool TelephoneRows = false,
    bool CheckInRow = false,
    bool LicenceAuditRows = false,
    bool MasterPcSeal = false,
    bool MemoryCopyPresent = false)
{
    /// <summary>
    /// BindingRow is left out on purpose: per IsManaged, a binding row alone does not make the
    /// device licensed.
    /// </summary>
    public bool IsLicenceBearing => BindingNamesBusiness || TokenFile || AsideTokenFile ||
        DeviceBindingFile || TelephoneRows || CheckInRow || LicenceAuditRows ||
        MasterPcSeal || MemoryCopyPresent;

    /// <summary>Managed from the office: one row binding our business is home-issued. Not a licence.</summary>
    public bool IsManaged => BindingRow || IsLicenceBearing;

    /// <summary>
    /// Field-by-field OR of every flag, so merging evidence only ever adds flags; None is the
    /// identity.
    /// </summary>
    public LicenceEvidence Or(LicenceEvidence other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return new LicenceEvidence(
            BindingRow || other.BindingRow,
            BindingNamesBusiness || other.BindingNamesBusiness,
            TokenFile || other.TokenFile,
            AsideTokenFile || other.AsideTokenFile,
            DeviceBindingFile || other.DeviceBindingFile,
            TelephoneRows || other.TelephoneRows,
            CheckInRow || other.CheckInRow,
            LicenceAuditRows || other.LicenceAuditRows,
            MasterPcSeal || other.MasterPcSeal,
            MemoryCopyPresent || other.MemoryCopyPresent);
    }

    public static LicenceEvidence None { get; } = new();
}

/// <summary>
/// The maintained in-memory twin of the licence memory. Every start the host merges what the
/// copies yield with what is held and writes the union back to each present copy, authenticated
/// or not: the memory can never be diluted, only joined. <para/>
/// Lock rule: the copy reads and writes never run under the protected state, and the single
/// <see cref="LicenceSessionMeter"/> and clock tick reads happen before it is taken.
/// </summary>
[EditionFeature(Feature.LaptopVerification)]
public sealed class LicenceMemory
{
    private readonly IReadOnlyList<ILicenceMemoryCopy> copies;
    private readonly ILicenceTokenSignatureVerifier verify;
    private readonly ITickSource ticks;
    private readonly IOsLogonSession logon;
    private readonly Func<Guid?> sealedBusiness;
    private readonly Func<DateTimeOffset> effective;
    private readonly Func<Guid?> inForceBusiness;
    private readonly Lock gate = new();
    private readonly Lock flushGate = new();
    private readonly HashSet<(string Copy, LicenceMemoryRejectionReason Reason)> reported = [];

    private LicenceMemoryRecord? record;
    private Guid? sealPin;
    private bool anyCopyPresent;
    private bool anyCopyRejected;
    private bool phoneSeedOpen;
    private bool liveActivation;
    private bool flushQueued;
    private long latestSeenTicks;
    private (LicenceMemoryRecord? Record, bool Live, bool Rejected, LicenceMemoryView View)? cachedView;

    /// <param name="logon">
    /// The OS logon-session-creation time. A logon only ever counts once, and a copy carrying the
    /// same session token it is sure of can never be spent on that logon again, however many
    /// copies it repeats on.
    /// </param>
    /// <param name="inForceBusiness">
    /// Read before one is pinned, so a lingering copy from an earlier owner can never pin a new
    /// business: the bank in force is the truth, and a copy of a different business is a divergence
    /// report and no more.
    /// </param>
    public LicenceMemory(
        IReadOnlyList<ILicenceMemoryCopy> copies,
        ILicenceTokenSignatureVerifier verify,
        ITickSource ticks,
        IOsLogonSession logon,
        Func<Guid?> sealedBusiness,
        Func<DateTimeOffset> effective,
        Func<Guid?>? inForceBusiness = null)
    {
        ArgumentNullException.ThrowIfNull(copies);
        this.copies = copies;
        this.verify = verify ?? throw new ArgumentNullException(nameof(verify));
        this.ticks = ticks ?? throw new ArgumentNullException(nameof(ticks));
        this.logon = logon ?? throw new ArgumentNullException(nameof(logon));
        this.sealedBusiness = sealedBusiness ?? throw new ArgumentNullException(nameof(sealedBusiness));
        this.effective = effective ?? throw new ArgumentNullException(nameof(effective));
        this.inForceBusiness = inForceBusiness ?? (static () => null);
    }

    /// <summary>A copy healed or proved tampered; the host audits exactly once per distinct report.</summary>
    public event EventHandler<LicenceMemoryRejection>? CopyRejected;

    /// <summary>The monotonic anchors advanced; the heal loop rewrites every copy promptly.</summary>
    public event EventHandler? FlushRequested;

    /// <summary>True only when some copy answered with a well-formed body.</summary>
    public bool AnyCopyPresent
    {
        get
        {
            using (gate.EnterScope())
                return anyCopyPresent || record is not null;
        }
    }

    /// <summary>
    /// The per-start tail: read each copy, merge, adopt the result and advance the session anchors
    /// with one accounting identity. Call this once in the owner's startup, before the clock is
    /// built.
    /// </summary>
    public void Load()
    {
        var reads = new List<LicenceMemoryCopyRead>();

        foreach (var copy in copies)
        {
            // Each copy is read outside the gate, as the lock rule requires.
            var answer = copy.Read();

            if (answer.Status == LicenceMemoryCopyStatus.Absent)
                continue;

            // A copy that is present but fails to decode counts as rejected. Only Absent is
            // skipped without a trace.
            if (answer.Status == LicenceMemoryCopyStatus.Readable &&
                answer.Body is { } body &&
                LicenceMemoryCodec.TryDecode(body, out var decoded) &&
                decoded is not null)
            {
                // Decoded reads carry the copy's own authenticated flag; rejected reads never
                // count as authenticated.
                reads.Add(new LicenceMemoryCopyRead(copy.Name, decoded, false, copy.Authenticated));
                continue;
            }

            reads.Add(new LicenceMemoryCopyRead(copy.Name, null, true, false));
        }

        // The seal and the in-force business are read before the merge, so a stale copy cannot
        // choose the pinned business.
        var sealPin = sealedBusiness();
        var anyCopyAuthenticated = copies.Any(static copy => copy.Authenticated);
        var merged = LicenceMemoryMerge.Merge(reads, sealPin, verify, inForceBusiness(), anyCopyAuthenticated);

        using (gate.EnterScope())
        {
            this.record = merged.Record;
            this.sealPin = sealPin;
            anyCopyPresent = merged.AnyCopyPresent;
            anyCopyRejected = merged.AnyCopyRejected;

            // This very start is the phone activation's seed; nothing after chains from it.
            phoneSeedOpen = !merged.AnyCopyPresent;

            AdvanceLatest(merged.Record?.LatestSeen ?? DateTimeOffset.MinValue);
            // Dropping the cached view forces GetView to rebuild it from the new record.
            cachedView = null;
        }

        // Reports go out after the gate is released; Report takes the gate itself to deduplicate.
        foreach (var rejection in merged.Rejections)
            Report(rejection);
    }

    /// <summary>
    /// The copy anchors put under <paramref name="effectiveNow"/>: the clock is the lower bound
    /// applied to them and never the anchored future an operator could wind back from. The stop is
    /// returned exact, so the clock's date truncation never cuts a live session short.
    /// </summary>
    public DateTimeOffset Entitlement(DateTimeOffset effectiveNow)
    {
        var floor = effectiveNow;
        // The highest anchor is read without the gate, so this can run from inside Flush, which
        // already holds it, and from clock reads on any thread.
        var highest = Interlocked.Read(in latestSeenTicks);

        // The floor only rises: with 2,000 seen ticks and a machine date at 1,500, the result is
        // 2,000, so winding the date back gains nothing.
        if (highest > floor.UtcTicks)
            floor = new DateTimeOffset(highest, TimeSpan.Zero);

        var record = Volatile.Read(in this.record);
        // The session credit is read before any lock, as the class lock rule requires; a stop
        // beyond the floor lifts it to that exact instant.
        var session = LicenceSessionMeter.Credit(record, ticks.TickCount64);

        if (session is { } stop && stop > floor)
            floor = stop;

        // Every answer is fed back as the new highest seen, so a later read never returns less
        // than an earlier one.
        AdvanceLatest(floor);
        return floor;
    }

    public LicenceMemoryView GetView()
    {
        using (gate.EnterScope())
        {
            // The cache is valid only while the same record instance and both flags still match.
            // Records are replaced, never changed in place, so an identity check is enough.
            if (cachedView is { } cached &&
                ReferenceEquals(cached.Record, record) &&
                cached.Live == liveActivation &&
                cached.Rejected == anyCopyRejected)
            {
                // The latest seen is laid over the view on every call, since it advances outside
                // the gate.
                return WithLatest(cached.View);
            }

            var view = LicenceMemoryMerge.ToView(
                record, anyCopyRejected, liveActivation, verify);
            cachedView = (record, liveActivation, anyCopyRejected, view);
            return WithLatest(view);
        }
    }

    /// <summary>
    /// The device's presence answer, folded in: a decoded token, with the device binding able to
    /// re-pin the business, and a telephone grant. A token of another business touches nothing but
    /// a rejection report. Every change is written through at once.
    /// </summary>
    public void Observe(DecodedLicenceToken? token, TelephoneGrant? grant,
        DateTimeOffset entitlementNow, bool deviceBound = false)
    {
        LicenceMemoryRejection? rejection = null;
        var changed = false;

        using (gate.EnterScope())
        {
            // This runs before the early return, so a call with no token and no grant still clears
            // the live flag and closes the phone seed.
            liveActivation = grant?.Kind == TelephoneGrantKind.Activation;

            var fromPhone = phoneSeedOpen;
            phoneSeedOpen = false;

            if (token is null && grant is null)
                return;

            var observed = false;
            var before = record;
            // With no record held, an empty one is built for this call; it is kept only if
            // something is actually observed.
            var current = before ?? LicenceMemoryRecord.Empty(entitlementNow, ticks.TickCount64) with
            {
                LogonKeyHash = LicenceSessionMeter.Hash(logon.Current),
            };

            if (token is not null)
            {
                // The pin comes from the record first, then the seal, and only then the token
                // itself.
                var pinned = current.PinnedBusinessUid ?? sealPin ?? token.Claims.BusinessId;

                // The device binding speaks first: a record pinned to another business re-pins to
                // the binding's business.
                if (deviceBound && token.Claims.BusinessId != pinned)
                {
                    current = Repin(current, token.Claims.BusinessId);
                    pinned = token.Claims.BusinessId;
                }

                if (token.Claims.BusinessId != pinned)
                {
                    rejection = new LicenceMemoryRejection("observed", LicenceMemoryRejectionReason.ForeignToken);
                }
                else
                {
                    current = ApplyToken(current with { PinnedBusinessUid = pinned }, token);
                    observed = true;
                }
            }

            // A trial grant without an end date is ignored.
            if (grant is not null && grant.Kind == TelephoneGrantKind.Trial && grant.Ends is { } trialEnd)
            {
                // The phone's trial end is kept, but never beyond the remembered one.
                if (current.PhoneTrial is null || trialEnd < current.PhoneTrial.Ends)
                    current = current with { PhoneTrial = new PhoneTrialMark(grant.GrantedAt, trialEnd) };
            }

            // An activation is recorded here only on the first Observe after a start with no
            // copies.
            if (grant is { Kind: TelephoneGrantKind.Activation } && fromPhone)
                current = current with { PhoneActivation = true };

            // A new record counts as changed only if it took a token or a grant; otherwise the
            // content fields are compared.
            changed = before is null ? observed || grant is not null : !SameContent(before, current);

            if (changed)
            {
                this.record = current;
                cachedView = null;
            }
        }

        if (rejection is not null)
            Report(rejection);

        if (changed)
            RequestFlush();
    }

    /// <summary>
    /// One recorded start: the clock is the only lower bound, the single logon-session-creation
    /// time (never a per-app-instance process clock) is ticked unless this logon is the one already
    /// counted, and the fresh anchors are written at once.
    /// </summary>
    public void NoteStart(DateTimeOffset entitlementNow)
    {
        using (gate.EnterScope())
        {
            // Without a record there is nothing to count, and no flush is asked for.
            if (record is null)
                return;

            var view = LicenceMemoryMerge.ToView(record, anyCopyRejected, liveActivation, verify);
            record = LicenceSessionMeter.NoteStart(
                record, view.TrialEnd, entitlementNow, ticks.TickCount64, LicenceSessionMeter.Hash(logon.Current));
            cachedView = null;
            AdvanceLatest(record.LatestSeen);
        }

        RequestFlush();
    }

    /// <summary>True once a telephone activation has been recorded.</summary>
    public bool PhoneActivationConfirmed
    {
        get
        {
            using (gate.EnterScope())
                return record?.PhoneActivation == true;
        }
    }

    /// <summary>
    /// Records a telephone activation, starting an empty record when none is held, and writes it now.
    /// </summary>
    public void NoteTelephoneActivation(DateTimeOffset entitlementNow)
    {
        using (gate.EnterScope())
        {
            var current = record ?? LicenceMemoryRecord.Empty(entitlementNow, ticks.TickCount64) with
            {
                LogonKeyHash = LicenceSessionMeter.Hash(logon.Current),
            };

            // If a held record is already activated, nothing changes and no flush is requested. A
            // fresh empty record is always stored.
            if (current.PhoneActivation && record is not null)
                return;

            record = current with { PhoneActivation = true };
            cachedView = null;
        }

        RequestFlush();
    }

    /// <summary>
    /// Asks the host for one coalesced flush.
    /// </summary>
    public void RequestFlush()
    {
        using (gate.EnterScope())
        {
            // Only one flush is queued at a time, and none is queued when there is no record or no
            // listener, so repeated requests collapse into one event.
            if (flushQueued || record is null || FlushRequested is null)
                return;

            flushQueued = true;
        }

        // The event is raised outside the gate, so a handler may call Flush directly.
        FlushRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stamps the anchors' reading and writes the record to every copy, returning how many
    /// copies accepted it.
    /// </summary>
    public int Flush()
    {
        // flushGate makes whole flushes run one after another; gate protects only the snapshot.
        using var serialise = flushGate.EnterScope();
        byte[] bytes;

        using (gate.EnterScope())
        {
            // The flag is cleared first, so a change made during the copy writes queues a new
            // flush.
            flushQueued = false;

            if (record is null)
                return 0;

            // Entitlement does not take the gate, so calling it while the gate is held cannot
            // deadlock.
            var now = Entitlement(effective());
            record = record with
            {
                SeenAtWrite = now,
                LatestSeen = now > record.LatestSeen ? now : record.LatestSeen,
                TickAtWrite = ticks.TickCount64,
                LogonKeyHash = LicenceSessionMeter.Hash(logon.Current) ?? record.LogonKeyHash,
            };
            bytes = LicenceMemoryCodec.Encode(record);
        }

        // Writes run outside the gate on the encoded snapshot, and every copy is attempted even
        // after one fails.
        return copies.Count(copy => copy.Write(bytes));
    }

    private LicenceMemoryRecord Repin(LicenceMemoryRecord current, Guid business)
    {
        // Tokens of another business are discarded, never mixed: only records of the new business
        // may contribute.
        var trial = current.TrialToken is { } trialBytes ? verify.Verify(trialBytes) : null;
        var paid = current.PaidToken is { } paidBytes ? verify.Verify(paidBytes) : null;

        // The start counters are reset because they belonged to the business before the re-pin.
        return current with
        {
            PinnedBusinessUid = business,
            TrialToken = trial?.Claims.BusinessId == business ? current.TrialToken : null,
            PaidToken = paid?.Claims.BusinessId == business ? current.PaidToken : null,
            StartsAfterEnd = 0,
            StartsCountedForEnd = null,
        };
    }

    private LicenceMemoryRecord ApplyToken(LicenceMemoryRecord current, DecodedLicenceToken token)
    {
        if (token.Claims.Kind == LicenceKind.Trial)
        {
            var stored = current.TrialToken is { } storedBytes ? verify.Verify(storedBytes) : null;

            // A stored trial token is replaced only when Supersedes allows it. A stored token that
            // no longer verifies is overwritten.
            if (stored is not null && !LicenceMemoryMerge.Supersedes(token, stored))
                return current;

            return current with { TrialToken = token.TokenBytes };
        }

        var storedPaid = current.PaidToken is { } storedPaidBytes ? verify.Verify(storedPaidBytes) : null;

        // A paid token replaces the stored one only when it was issued strictly later; an equal
        // issue time keeps the stored one.
        if (storedPaid is not null && !(token.Claims.IssuedAt > storedPaid.Claims.IssuedAt))
            return current;

        return current with { PaidToken = token.TokenBytes };
    }

    /// <summary>
    /// The anchors and counters are left out, so a change only in those fields does not count as a
    /// change here.
    /// </summary>
    private static bool SameContent(LicenceMemoryRecord before, LicenceMemoryRecord after) =>
        before.PinnedBusinessUid == after.PinnedBusinessUid &&
        before.PhoneActivation == after.PhoneActivation &&
        Equals(before.PhoneTrial, after.PhoneTrial) &&
        before.TrialToken == after.TrialToken &&
        before.PaidToken == after.PaidToken;

    private LicenceMemoryView WithLatest(LicenceMemoryView view)
    {
        var highest = Interlocked.Read(in latestSeenTicks);
        return highest > view.LatestSeen.UtcTicks
            ? view with { LatestSeen = new DateTimeOffset(highest, TimeSpan.Zero) }
            : view;
    }

    private void AdvanceLatest(DateTimeOffset value)
    {
        var ticks = value.UtcTicks;
        var previous = Interlocked.Read(in latestSeenTicks);

        // Compare-and-swap loop: the value is stored only if it is higher, and a lost race retries
        // against what the other thread wrote. A lower or equal value leaves the field untouched.
        while (ticks > previous)
        {
            var witnessed = Interlocked.CompareExchange(ref latestSeenTicks, ticks, previous);
            if (witnessed == previous)
                return;

            previous = witnessed;
        }
    }

    private void Report(LicenceMemoryRejection rejection)
    {
        using (gate.EnterScope())
        {
            // Each copy-and-reason pair is raised once for the life of this instance; repeats are
            // dropped.
            if (!reported.Add((rejection.CopyName, rejection.Reason)))
                return;
        }

        CopyRejected?.Invoke(this, rejection);
    }
}

/// <summary>
/// The clock every cashier-facing use reads: the machine's date, under the strongest
/// lower bound the licence memory carries, so a rewound date can never
/// move the effective time back.
/// </summary>
[EditionFeature(Feature.LaptopVerification)]
public sealed class EntitlementClock : IClock
{
    private readonly IClock inner;
    private readonly LicenceMemory memory;

    public EntitlementClock(IClock inner, LicenceMemory memory)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.memory = memory ?? throw new ArgumentNullException(nameof(memory));
    }

    public DateTimeOffset SystemUtc => inner.SystemUtc;

    public MonotonicReading Monotonic => inner.Monotonic;

    /// <summary>
    /// Only Effective is raised to the memory's floor; the system time and the monotonic reading
    /// pass through unchanged.
    /// </summary>
    public DateTimeOffset Effective => memory.Entitlement(inner.Effective);
}
