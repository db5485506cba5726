using System.Net;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Admission control for pairing-recovery nudges.
///
/// WHY here, not inside the sender: the unit exists so the bound is provable
/// without a socket — the same reason <see cref="MasterLicenceCheck"/> owns the
/// policy and each transport owns only its snapshot. A sender that limits
/// itself is limiting the wrong party; the port 4 listener admits unauthenticated
/// datagrams and <i>buffers</i> them, and port 3's listener relays by the same
/// recipient path, so an unthrottled recovery nudge is a CPU and memory spray a
/// LAN host can aim at any known recipient by recipient address alone.
///
/// It carries authority-consuming work, so it limits before the behaviour it
/// protects — port 5's amplification rule, applied to port 8's own code.
///
/// One shared authority serves both receivers because both admit on
/// <i>recipient device identity</i>, and that identity travels with the nudge:
/// a target port chosen by an attacker controls nothing here.
/// </summary>
[EditionFeature(Feature.MasterPcPairing)]
public sealed class NudgeAdmission
{
    /// <summary>Sustained nudges per second accepted from ONE unauthenticated
    /// source. A recovery nudge is a courtesy redirect over a plaintext
    /// datagram whose recipient already must have pairing material — it is not
    /// an instruction, so there is nothing to amplify that a polite sender
    /// could not have delivered once in a while.</summary>
    public const int PerSourceRatePerSecond = 2;

    /// <summary>Burst one source may spend below its sustained rate — enough
    /// for a shop running several misdirected peers against a recovering
    /// Master, not enough to spin.</summary>
    public const int PerSourceBurst = 4;

    /// <summary>Sustained nudges per second the whole listener admits across
    /// every source. The per-source limit alone is defeated by a spray from
    /// distinct addresses; this is the ceiling that survives one.</summary>
    public const int GlobalRatePerSecond = 20;

    /// <summary>Global burst — sized above one source's burst so an ordinary
    /// recovery across several machines at once passes intact.</summary>
    public const int GlobalBurst = 40;

    /// <summary>
    /// The most distinct sources the table tracks at once.
    /// Both receivers serve an attacker-chosen address in every
    /// datagram — port 4's listener keys the last <i>unauthenticated</i> one —
    /// so an unbounded table is the flood's memory and CPU all over again. Past
    /// this bound a <i>new</i> source must displace an idle one; if none is
    /// idle it is refused, which sheds the sprayer's fresh addresses and keeps
    /// every established source's allowance exactly where it was.
    /// </summary>
    public const int MaximumTrackedSources = 256;

    /// <summary>
    /// Tokens are held in millionths so a refill over a few microseconds still adds a fraction. At
    /// 2 per second, 250 ms of elapsed time adds 500,000 units, which is half a nudge.
    /// </summary>
    private const long TokenScale = 1_000_000L;
    private readonly IMonotonicTime _time;
    private readonly Lock gate = new();
    private readonly Dictionary<NudgeSource, Bucket> sources = new();
    private Bucket _global;

    public NudgeAdmission(IMonotonicTime time)
    {
        ArgumentNullException.ThrowIfNull(time);
        this._time = time;
        // The global bucket starts full, so nudges are admitted as soon as the process starts.
        this._global = new Bucket(GlobalBurst * TokenScale, Micros());
    }

    public int TrackedSources
    {
        get
        {
            lock (gate) return sources.Count;
        }
    }

    /// <summary>True when a nudge to <paramref name="deviceUid"/> from
    /// <paramref name="address"/> may be delivered now; false means drop
    /// without encoding or sending. A refusal charges nothing (ordering the
    /// charge after admission's rule, as the transports order it after target
    /// validation), and refusals recover — this is a rate, not a ban.</summary>
    public bool Admit(Guid deviceUid, IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        long now = Micros();
        lock (gate)
        {
            // A new source that finds the table full with nothing idle is refused before the
            // global bucket is even refilled or charged.
            if (!TryReachSource(deviceUid, address, now, out var source)) return false;
            var global = Refill(_global, GlobalRatePerSecond, GlobalBurst, now);
            // Both buckets must each hold one whole nudge. Neither is charged unless both can pay,
            // so a refusal by one never spends the other.
            if (source.Tokens < TokenScale || global.Tokens < TokenScale)
            {
                // WHY: refilling on a refusal and then storing must not be
                // distinguishable from a refusal that stored nothing — a
                // sender probing the limit would otherwise learn about
                // charges it never paid for.
                sources[new NudgeSource(address, deviceUid)] = source;
                _global = global;
                return false;
            }
            // One nudge costs exactly TokenScale units from the source and from the global bucket
            // together. The writes happen under the same lock that read them, so concurrent
            // callers cannot both spend the last token.
            sources[new NudgeSource(address, deviceUid)] = source with { Tokens = source.Tokens - TokenScale };
            _global = global with { Tokens = global.Tokens - TokenScale };
            return true;
        }
    }

    private bool TryReachSource(Guid deviceUid, IPAddress address, long now, out Bucket source)
    {
        // The key pairs sender address with recipient device, so one address nudging two devices
        // is tracked as two sources.
        var key = new NudgeSource(address, deviceUid);
        if (sources.TryGetValue(key, out var existing))
        {
            source = Refill(existing, PerSourceRatePerSecond, PerSourceBurst, now);
            return true;
        }
        // Eviction runs only when a new key would exceed the bound; known sources never trigger
        // it.
        if (sources.Count >= MaximumTrackedSources && !Evict(now))
        {
            source = default;
            return false;
        }
        // A newly tracked source starts with its full burst of 4 nudges.
        source = new Bucket(PerSourceBurst * TokenScale, now);
        return true;
    }

    /// <summary>Displaces every source that has, after refilling, spent none
    /// of its allowance — a source that stopped sending is no source at all,
    /// and keeping its entry would let an ended flood hold the table forever.
    /// Only such sources go: dropping a source mid-burst would hand its
    /// attacker a fresh allowance simply by changing addresses.</summary>
    private bool Evict(long now)
    {
        // A bucket that is back at full burst has spent nothing its refill has not already repaid,
        // so dropping it and later recreating it at full burst changes no allowance.
        const long full = PerSourceBurst * TokenScale;
        List<NudgeSource>? idle = null;
        foreach (var (key, bucket) in sources)
            if (Refill(bucket, PerSourceRatePerSecond, PerSourceBurst, now).Tokens >= full)
                (idle ??= []).Add(key);
        if (idle is null) return false;
        // Removal is deferred to a second pass because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach (var key in idle) sources.Remove(key);
        return true;
    }

    private static Bucket Refill(Bucket bucket, int ratePerSecond, int burst, long now)
    {
        long elapsed = now - bucket.AtMicros;
        // Zero or negative elapsed time leaves the bucket unchanged, including its timestamp, so a
        // clock reading behind the stored one never rewinds it.
        if (elapsed <= 0) return bucket;
        // A clock that does not move tops nothing up, so a sender cannot buy
        // burst by jamming its own emitter's — the same reason session
        // expiry is measured on the monotonic source it is a ceiling for.
        long tokens = bucket.Tokens + ratePerSecond * elapsed;
        // Refill is capped at the burst. With a rate of 2 and a burst of 4, a source idle for an
        // hour still holds only 4 nudges.
        long cap = burst * TokenScale;
        return new Bucket(tokens > cap ? cap : tokens, now);
    }

    /// <summary>
    /// Time comes from the monotonic source, so wall-clock adjustments neither refill nor drain any
    /// bucket.
    /// </summary>
    private long Micros() => (long)_time.Read().Elapsed.TotalMicroseconds;

    private readonly record struct NudgeSource(IPAddress Address, Guid DeviceUid);

    private readonly record struct Bucket(long Tokens, long AtMicros);
}
