using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// Serves the shared dataset to peers and applies what they send, through the
/// datastore writer's queue. Implements both the narrow
/// <see cref="ISharedDatasetServer"/> and <see cref="ISharedDatasetLocal"/>.</summary>
[EditionFeature(Feature.DeviceCollaboration)]
public sealed class SharedDatasetService : ISharedDatasetServer, ISharedDatasetLocal
{
    /// <summary>How long a picture manifest is reused by the pages that follow the first.</summary>
    public static readonly TimeSpan PictureSnapshotContinues = TimeSpan.FromMinutes(2);

    readonly DatastoreWriter writer;
    readonly IClock clock;
    readonly Func<TimeConfidence> confidence;
    readonly int deviceOrdinal;
    readonly Currency currency;
    readonly ProductPictureFile pictures;
    readonly int pageSize;
    readonly SearchTermsChanged? searchTermsChanged;
    readonly Action? promotionsArrived;
    readonly Action? usersArrived;
    readonly Action? picturesArrived;
    readonly IScheduler? scheduler;
    readonly object pictureGate = new();
    SharedManifestEntry[]? pictureSnapshot;
    DateTimeOffset pictureSnapshotAt;

    public SharedDatasetService(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        Currency currency,
        ProductPictureFile pictures,
        int pageSize = 256,
        SearchTermsChanged? searchTermsChanged = null,
        Action? promotionsArrived = null,
        Action? usersArrived = null,
        IScheduler? scheduler = null,
        Action? picturesArrived = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(pictures);
        // pageSize stays within 1 to SharedDatasetWire.MaximumEntries, so a full manifest page
        // never lists more entries than the wire allows.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            pageSize, SharedDatasetWire.MaximumEntries);

        this.writer = writer;
        this.clock = clock;
        this.confidence = confidence;
        this.deviceOrdinal = deviceOrdinal;
        this.currency = currency;
        this.pictures = pictures;
        this.pageSize = pageSize;
        this.searchTermsChanged = searchTermsChanged;
        this.promotionsArrived = promotionsArrived;
        this.usersArrived = usersArrived;
        this.picturesArrived = picturesArrived;
        this.scheduler = scheduler;
    }

    /// <summary>
    /// Runs the work through the scheduler when one is wired; without a scheduler
    /// the work runs here, inline.</summary>
    Task<T> OffThreadAsync<T>(Func<T> work, CancellationToken cancellationToken)
        => scheduler is null
            ? Task.FromResult(work())
            : scheduler.Run(_ => Task.FromResult(work()), cancellationToken);

    /// <summary>
    /// This blocks the caller until the writer's queue has run the request.
    /// </summary>
    public IReadOnlyCollection<SharedEntityKind> RegisteredKinds
        => writer.Submit(c => Broadcast(c).RegisteredKinds).GetAwaiter().GetResult();

    public IReadOnlyList<SharedManifestEntry> Manifest()
        => writer.Submit(c => Broadcast(c).Manifest()).GetAwaiter().GetResult();

    public Task<IReadOnlyList<SharedManifestEntry>> ManifestAsync(
        SharedEntityKind kind, CancellationToken cancellationToken)
        => writer.Submit(c => Broadcast(c).Manifest(kind), cancellationToken);

    // One page of one entity kind.
    public async Task<SharedManifestPage> ManifestAsync(
        SharedManifestRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The pictures are read off the writer's queue, and one reading is shared
        // with the pages that follow for up to PictureSnapshotContinues.
        var entries = request.Kind == SharedEntityKind.ProductImage
            ? await PictureManifestAsync(request.AfterIndex, cancellationToken)
                .ConfigureAwait(false)
            : await writer.Submit(c => Broadcast(c).Manifest(request.Kind), cancellationToken)
                .ConfigureAwait(false);
        // Only entries of the requested kind count toward page positions and the more flag.
        var kept    = entries.Where(e => e.Kind == request.Kind).ToArray();
        // Example with pageSize 256 and 600 matching entries: AfterIndex 256 returns entries 256
        // to 511. The more flag is true because 512 < 600.
        var page    = kept.Skip(request.AfterIndex).Take(pageSize).ToArray();
        return new SharedManifestPage(request.Kind, request.AfterIndex, page,
            request.AfterIndex + page.Length < kept.Length);
    }

    /// <summary>
    /// The picture manifest. A page after the first reuses the snapshot taken within
    /// <see cref="PictureSnapshotContinues"/>; otherwise the manifest is built again
    /// off the writer's queue, and while a recent snapshot exists the new entries are
    /// appended to it so that earlier page positions stay where they were.</summary>
    async Task<IReadOnlyList<SharedManifestEntry>> PictureManifestAsync(
        int afterIndex, CancellationToken cancellationToken)
    {
        // The time is taken before the slow reading. The snapshot's age then counts from when the
        // reading began, and both locked checks compare against the same instant.
        var now = clock.Effective;

        lock (pictureGate)
        {
            // A first page (afterIndex 0) always rebuilds the manifest. The now >=
            // pictureSnapshotAt test refuses a snapshot stamped later than the clock, so a clock
            // that steps backwards forces a fresh reading instead of reuse.
            if (afterIndex > 0 && pictureSnapshot is { } snapshot
                && now >= pictureSnapshotAt && now - pictureSnapshotAt < PictureSnapshotContinues)
                return snapshot;
        }

        // The result is copied to an array. The cached snapshot is then an array this class owns.
        var fresh = (await OffThreadAsync<IReadOnlyList<SharedManifestEntry>>(
                () => writer.ReadInBackground<IReadOnlyList<SharedManifestEntry>>(
                    c => SqliteProductImageSharedHandler.BuildManifest(c, pictures)),
                cancellationToken)
            .ConfigureAwait(false)).ToArray();

        lock (pictureGate)
        {
            var result = fresh;
            var previous = pictureSnapshot;
            if (previous is not null
                && now >= pictureSnapshotAt && now - pictureSnapshotAt < PictureSnapshotContinues)
            {
                // The merge keeps the previous snapshot's order and appends only keys it did not
                // hold. Pages already handed out keep their positions. Pictures gone since the
                // earlier reading stay listed until the snapshot ages past
                // PictureSnapshotContinues.
                var known = new HashSet<SharedEntityKey>(previous.Select(entry => entry.Key));
                var merged = new List<SharedManifestEntry>();
                merged.AddRange(previous);
                merged.AddRange(fresh.Where(entry => !known.Contains(entry.Key)));
                result = merged.ToArray();
            }

            // The stamp moves to this reading's time, so each rebuild inside the window extends
            // the life of the merged order.
            pictureSnapshot = result;
            pictureSnapshotAt = now;
            return result;
        }
    }

    public async Task<SharedRowPage> RowsAsync(
        SharedRowRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Images are read in small slices; every other kind is read in one slice.
        // The budget is the encoded form of the page: the first row that does not
        // fit what is left ends the page.
        int slice = request.Kind == SharedEntityKind.ProductImage
            ? 4
            : Math.Max(1, request.Keys.Count);
        // PageOverhead is reserved for the page's own framing. Rows may spend only what remains.
        var budget = SharedDatasetWire.MaximumPayload - SharedDatasetWire.PageOverhead;
        var page = new List<SharedRow>();
        int used = 0;

        for (int at = 0; at < request.Keys.Count; at += slice)
        {
            var keys = request.Keys.Skip(at).Take(slice).ToArray();

            // Pictures are read from their files off the writer's queue, so a large
            // file does not hold up the other transactions.
            IReadOnlyList<SharedRow> page2 = request.Kind == SharedEntityKind.ProductImage
                ? await OffThreadAsync<IReadOnlyList<SharedRow>>(
                        () => SqliteProductImageSharedHandler.ReadRows(pictures, keys),
                        cancellationToken)
                        .ConfigureAwait(false)
                : await writer.Submit(c =>
                {
                    var broadcast = Broadcast(c);
                    // These entries carry only kind and key, with 0 in the third field. They serve
                    // to name the rows to read.
                    var manifest  = keys.Select(key =>
                        new SharedManifestEntry(request.Kind, key, 0)).ToList();

                    return broadcast.Read(manifest);
                }, cancellationToken).ConfigureAwait(false);

            foreach (var row in page2)
            {
                int cost = SharedDatasetWire.EncodedSize(row);

                // A row larger than the whole budget can never travel and is skipped;
                // a row that does not fit what is left of this page ends it.
                if (cost > budget) continue;
                // Once a row does not fit what is left, the rest of this slice and all later keys
                // are left out. The caller asks again for them. For example, with a budget of
                // 1000, used 900 and cost 150, the page ends with the rows gathered so far.
                if (cost > budget - used)
                    return new SharedRowPage(page);

                page.Add(row);
                used += cost;
            }
        }

        return new SharedRowPage(page);
    }

    public SharedApplyOutcome Apply(IReadOnlyList<SharedRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The notices in finally are raised even when Apply throws. Listeners then reload after a
        // partly applied or failed batch too.
        try
        {
            return writer.Submit(c => Broadcast(c).Apply(rows)).GetAwaiter().GetResult();
        }
        finally
        {
            // Products that arrived carry search terms that must reach every search.
            if (searchTermsChanged is not null
                && rows.Any(r => r.Kind == SharedEntityKind.Product))
                searchTermsChanged.Raise();

            if (promotionsArrived is not null
                && rows.Any(r => r.Kind == SharedEntityKind.Promotion))
                promotionsArrived();
            if (usersArrived is not null
                && rows.Any(r => r.Kind == SharedEntityKind.User))
                usersArrived();

            // Pictures that arrived are the notice that something can have changed,
            // even when the pictures folder's watcher has nothing to report.
            if (picturesArrived is not null
                && rows.Any(r => r.Kind == SharedEntityKind.ProductImage))
                picturesArrived();
        }
    }

    /// <summary>
    /// A new broadcast is built for each submission, over the connection that submission is given.
    /// </summary>
    SharedDatasetBroadcast Broadcast(DatastoreConnection connection)
        => new(SharedHandlers.For(connection, clock, confidence, deviceOrdinal, currency, pictures));
}
