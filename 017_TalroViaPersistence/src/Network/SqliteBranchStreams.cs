using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sync;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Commercial on-server composition of the <see cref="IBranchStreamQuery"/>:
/// every client stream this database has provably applied, merged with the
/// peer claims and scoped to the identity of this datastore's own device.
/// </summary>
/// <remarks>
/// <para>The fold is <see cref="BranchStreams.Merge"/> over this datastore's
/// oplog streams and its <c>peer_claim</c> high-water marks, with the self
/// row's ordinal and install epoch as the local stream identity.</para>
/// <para>Reads are serialized through the datastore's writer — the single
/// connection serves both roles (constitution V) — so the database's own
/// writes never land mid-read.</para>
/// </remarks>
[EditionFeature(Feature.MultiTill)]
public sealed class SqliteBranchStreams : IBranchStreamQuery
{
    private readonly DatastoreWriter writer;

    /// <summary>Initializes the composition over the datastore's single writer.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
    public SqliteBranchStreams(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<BranchStreamRow> Read() => writer.Read(ReadOn);

    /// <inheritdoc />
    public Task<IReadOnlyList<BranchStreamRow>> ReadAsync(CancellationToken cancellationToken = default)
        => writer.Submit(ReadOn, cancellationToken);

    /// <summary>
    /// This runs inside the writer, so the oplog, the peer claims and the self row are read at one
    /// consistent point.
    /// </summary>
    private static IReadOnlyList<BranchStreamRow> ReadOn(DatastoreConnection connection)
    {
        // With no self row yet, the local identity falls back to ordinal 0 and epoch 0.
        var selfDevice = new DeviceRegistry(connection).ReadSelf();
        return BranchStreams.Merge(
            new SqliteOplogSource(connection).Streams(),
            new SqlitePeerClaimStore(connection).All(),
            new StreamIdentity(selfDevice?.Ordinal ?? 0, selfDevice?.InstallEpoch ?? 0L));
    }
}
