using System.Collections.Concurrent;

using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The doorbell between the Master and a client's replication service.
/// </summary>
/// <remarks>
/// It is how the Master tells a self-connection that a sale just wrote something: it
/// must not wait out the sixty-second poll, because that posture owns no monitor to say
/// he is there and the poll is what carries whatever is left over.
/// </remarks>
/// <remarks>
/// <para>
/// A countdown of at most one, and the point is what arrives between doings. Ten sales that
/// land while a handover is mid-flight must cost one handover, not ten in a row: the first
/// raise is the only one a permit is ever released for, so the bell rings exactly once no
/// matter how many sales arrive over the next hour. The handover it starts reads every
/// document stored up to that moment, so nothing those ten wrote is left waiting for the
/// next poll.
/// </para>
/// <para>
/// There is no carve-out here for traffic that has nothing to say. Every PC that can play
/// Master is its own listener as a client and there is no safe pull earlier in the
/// order than a sale refresh: they raise after a local upload proves Master activity,
/// and a handover that lost that race simply waits – the monitor's own poll then reads the
/// decision.
/// </para>
/// <para>
/// The permit is reserved rather than released. A raise questions one Master, so the service
/// must not move on until every question asked so far has been answered: without that, a
/// handover still reading for the last document could be followed by one with nothing to
/// say, at the hour's poll. A permit that cannot be reserved because the service is about to
/// ask is dropped, which is correct – the ask carries it.
/// </para>
/// </remarks>
[EditionFeature(Feature.NetworkCoordination)]
public sealed class ReplicationWake : IDisposable
{
    /// <summary>
    /// Max count one: a Release while a permit is already up would throw SemaphoreFullException,
    /// which the raised flag below keeps from happening.
    /// </summary>
    private readonly SemaphoreSlim pending = new(initialCount: 0, maxCount: 1);

    // 1 = a doorbell is ringing. Held apart from the permit because the permit can be
    // dropped, and a doorbell that failed to ring must not stay rung.
    private int raised;
    private bool disposed;

    /// <summary>
    /// <see langword="true"/> while a doorbell is ringing and has not yet been answered: a
    /// document landed after the service last asked.
    /// </summary>
    /// <remarks>
    /// Read by the ask's history gate and nothing else. Without it, the first local upload can
    /// settle its whole carry batch with no Master in reach and write history before a document
    /// has landed – recording an empty ask that every later wake is then refused as.
    /// </remarks>
    public bool IsRaised => Volatile.Read(ref this.raised) == 1;

    /// <summary>
    /// The replicas the open short ask has heard no news from since its marker last landed.
    /// </summary>
    /// <remarks>
    /// A wake from one of these is the instance of the Master being asked – the short ask
    /// is the one question in the whole of replication that no instance the product depends on
    /// answers, so a sale it could not finish must not be carried to the next one that is refused. This
    /// holds names only: the document goes to the statement that fetches it, on success or not, so the
    /// drain is the one place there is to write it.
    /// </remarks>
    private readonly ConcurrentDictionary<Guid, byte> asked = new();

    /// <summary>
    /// Rings the doorbell: there is something to replicate now, rather than a minute from now.
    /// </summary>
    /// <param name="peerDeviceUid">
    /// The replica the caller spoke to and has heard no answer from – what
    /// SaleReplicationService.TickAsync drains with each wake.
    /// </param>
    /// <remarks>
    /// Indifferent to repetition: a ring that arrives while the service is already due to
    /// ask, or while it is asking, costs nothing and is not kept.
    /// </remarks>
    public void Raise(Guid peerDeviceUid)
    {
        // This flag is a plain field read without a lock, so a Raise racing Dispose can still
        // reach Release; the ObjectDisposedException handler below covers that.
        if (this.disposed)
        {
            // The process is ending: landing a little late is the whole contract, and the next
            // run catches up by itself.
            return;
        }

        // Before the permit goes up: once it is up the service can consume it and read this,
        // and a name written after that read would sit unread until the next ring.
        this.asked[peerDeviceUid] = 0;

        // Not a requirement – a doorbell may be raised from more than one thread – but
        // harmless if it were.
        if (Interlocked.Exchange(ref this.raised, 1) == 0)
        {
            try
            {
                this.pending.Release();
            }
            catch (ObjectDisposedException)
            {
                // Lost the shutdown race between the flag and the release. Say nothing.
            }
        }
    }

    /// <summary>
    /// Waits for a doorbell to ring.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when one rang before the caller ran out of patience;
    /// <see langword="false"/> at timeout, which is not a failure – the queue is then asked
    /// as usual.
    /// </returns>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
    /// <exception cref="ObjectDisposedException">The wake was disposed.</exception>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var rang = await this.pending
            .WaitAsync(timeout, cancellationToken)
            .ConfigureAwait(false);

        if (rang)
        {
            // The ring is answered at the only moment its permit is handed out: from here the
            // caller asks, and a ring that lands during that ask releases again. The flag is
            // what the history gate reads, so it may only drop once the service is no longer
            // short of that answer.
            Interlocked.Exchange(ref this.raised, 0);
        }

        return rang;
    }

    /// <summary>
    /// The replicas to drain with the rings that were just answered, each at most once, in
    /// the order of their ids.
    /// </summary>
    /// <remarks>
    /// A ring that names its instance makes the cycle a short ask of that Master's drain rather
    /// than a sweep of everyone: only those instances gained a sale, and only their
    /// documents move. Empty when no ring named one – a manual nudge and the boot handover, whose
    /// cycle sweeps every known instance as before – which is a sweep no less. Two rings naming the
    /// same replica cost one turn of its cursor, not two: they answer for one batch of sales.
    /// </remarks>
    /// <remarks>
    /// Taken after <see cref="WaitAsync"/> rather than with it: the drain this precedes can take
    /// seconds, and a ring that lands while it runs must land on the next one rather than be
    /// swallowed by it. In the ordinary case only this caller's ring has arrived when this is read,
    /// so only its names come back; a name that arrived after is written before its permit, which
    /// is taken above, and the worth of a name that arrives later than that is leaving the next
    /// drain from PLoop to look for – which it makes, by finding the permit released.
    /// </remarks>
    public IReadOnlyList<Guid> Drain()
    {
        if (this.asked.IsEmpty)
        {
            // An empty list tells the caller no ring named a replica, so the cycle sweeps every
            // instance.
            return [];
        }

        var names = new List<Guid>();
        foreach (var name in this.asked.Keys)
        {
            // Only a caller that takes the name sees it drained: two concurrent Drains must not take
            // it twice. The sort fixes the walk, which is set in dictionary order and would
            // otherwise change between otherwise-identical cycles.
            if (this.asked.TryRemove(name, out _))
            {
                names.Add(name);
            }
        }

        // Guid ordering makes the returned list identical for the same set of names, whatever the
        // dictionary's enumeration order.
        names.Sort();
        return names;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        // Not synchronised; Raise checks this flag first and tolerates a Release that lands on the
        // disposed semaphore.
        this.disposed = true;
        this.pending.Dispose();
    }
}
