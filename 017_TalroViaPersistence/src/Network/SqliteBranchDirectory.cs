using TalroVia.Application.Network;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The branch's computers read through the writer: <see cref="SqliteBranchTopology"/> on the
/// writer's connection, with this computer's ordinal taken from its own device row. For callers
/// that hold the writer rather than a connection; each <see cref="Read"/> is a fresh read.
/// </summary>
[EditionFeature(Feature.MultiTill)]
public sealed class SqliteBranchDirectory : IBranchTopologyQuery
{
    private readonly DatastoreWriter writer;

    public SqliteBranchDirectory(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<BranchDeviceRow> Read() => writer.Read(connection =>
        new SqliteBranchTopology(connection, new DeviceRegistry(connection).ReadSelf()?.Ordinal ?? 0).Read());
}
