using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>
/// The registry a client broadcast and a coordinator answer both speak through.
/// </summary>
/// <remarks>
/// <para>Both sides hold this rather than one handler, because both sides answer a
/// manifest question and both sides accept strict rows - asymmetry between them is the
/// exact gap the receive finding left open, which is why
/// <see cref="ISharedEntityHandler.Write"/> returns what it refuses instead of
/// returning nothing.</para>
/// <para>One handler per kind, enforced at construction: two handlers naming the same
/// kind would make every manifest exchanged with such a build meaningless, and a
/// duplicate is a registration mistake rather than a runtime condition.</para>
/// </remarks>
public sealed class SharedDatasetBroadcast : ISharedDatasetLocal
{
    private readonly Dictionary<SharedEntityKind, ISharedEntityHandler> handlers;

    public SharedDatasetBroadcast(IEnumerable<ISharedEntityHandler> handlers)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        this.handlers = new Dictionary<SharedEntityKind, ISharedEntityHandler>();
        foreach (var handler in handlers)
        {
            // TryAdd fails on the second handler for a kind, so construction throws rather than
            // silently keeping one of them.
            if (!this.handlers.TryAdd(handler.Kind, handler))
            {
                throw new ArgumentException($"Two handlers registered for {handler.Kind}.", nameof(handlers));
            }
        }
    }

    /// <summary>
    /// The keys of the dictionary are returned directly, so the view reflects the handlers fixed at
    /// construction.
    /// </summary>
    public IReadOnlyCollection<SharedEntityKind> RegisteredKinds => handlers.Keys;

    /// <inheritdoc />
    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        var entries = new List<SharedManifestEntry>();
        // Entries are concatenated per handler in dictionary order; no ordering across kinds is
        // promised.
        foreach (var handler in handlers.Values)
        {
            entries.AddRange(handler.Manifest());
        }
        return entries;
    }

    /// <inheritdoc />
    public IReadOnlyList<SharedManifestEntry> Manifest(SharedEntityKind kind)
        => handlers.TryGetValue(kind, out var handler) ? handler.Manifest() : [];

    /// <inheritdoc />
    public Task<IReadOnlyList<SharedManifestEntry>> ManifestAsync(SharedEntityKind kind, CancellationToken cancellationToken)
        => Task.FromResult(Manifest(kind));

    /// <summary>
    /// What the client lacks or holds at a different version: by identity, because that
    /// is what hashes are agreed on by - never by position, which completed orders and
    /// memberships do not share between databases.
    /// </summary>
    /// <remarks>
    /// <para>Static and taking two plain lists, so the asymmetric case is exercisable
    /// without a store or a clock - and so the receive side computes the same difference
    /// from a coordinator manifest its own handlers do not produce.</para>
    /// </remarks>
    public static SharedDifference Compare(
        IReadOnlyList<SharedManifestEntry> coordinator, IReadOnlyList<SharedManifestEntry> client)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(client);

        var clientHash = new Dictionary<(SharedEntityKind, SharedEntityKey), long>();
        foreach (var entry in client)
        {
            // Identity is kind plus key; if the client lists an identity twice, the later hash
            // wins.
            clientHash[(entry.Kind, entry.Key)] = entry.ContentHash;
        }

        var wanted = new List<SharedManifestEntry>();
        var coordinatorKeys = new HashSet<(SharedEntityKind, SharedEntityKey)>();
        foreach (var entry in coordinator)
        {
            var identity = (entry.Kind, entry.Key);
            coordinatorKeys.Add(identity);
            // An entry is wanted when the client lacks the identity or holds a different hash, so
            // equal hashes are never re-sent.
            if (!clientHash.TryGetValue(identity, out var held) || held != entry.ContentHash)
            {
                wanted.Add(entry);
            }
        }

        var divergent = new List<SharedManifestEntry>();
        foreach (var entry in client)
        {
            // Client rows absent from the coordinator are reported as divergent, never removed
            // here.
            if (!coordinatorKeys.Contains((entry.Kind, entry.Key)))
            {
                divergent.Add(entry);
            }
        }

        // When nothing is wanted and nothing diverges, the shared None value is returned instead
        // of a new empty difference.
        return wanted.Count == 0 && divergent.Count == 0
            ? SharedDifference.None
            : new SharedDifference(wanted, divergent);
    }

    /// <inheritdoc />
    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedManifestEntry> wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);

        var rows = new List<SharedRow>();
        foreach (var group in wanted.GroupBy(entry => entry.Kind))
        {
            // Kinds with no registered handler are skipped, so the result may hold fewer rows than
            // were asked for.
            if (handlers.TryGetValue(group.Key, out var handler))
            {
                rows.AddRange(handler.Read([.. group.Select(entry => entry.Key)]));
            }
        }
        return rows;
    }

    /// <inheritdoc />
    public SharedApplyOutcome Apply(IReadOnlyList<SharedRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var written = 0;
        List<SharedRefusal>? refused = null;
        foreach (var row in rows)
        {
            // A row of an unhandled kind is neither written nor refused, so it appears in neither
            // count.
            if (!handlers.TryGetValue(row.Kind, out var handler))
            {
                continue;
            }
            var refusal = handler.Write(row);
            if (refusal is not null)
            {
                (refused ??= []).Add(refusal);
            }
            else
            {
                written++;
            }
        }
        return new SharedApplyOutcome(written, refused ?? []);
    }
}
