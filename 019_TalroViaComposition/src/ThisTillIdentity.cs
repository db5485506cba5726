using TalroVia.Application.Network;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;

namespace TalroVia.Composition;

/// <summary>
/// This till's own name, read from and written to its device record.
/// </summary>
[EditionFeature(Feature.Network)]
internal sealed class ThisTillIdentity : IThisTill
{
    private readonly DatastoreWriter writer;
    private readonly Func<Task> readvertise;

    public ThisTillIdentity(DatastoreWriter writer, Func<Task> readvertise)
    {
        this.writer = writer;
        this.readvertise = readvertise;
    }

    /// <summary>
    /// Blocks on the writer's queue; an absent device record or name reads as the empty string.
    /// </summary>
    public string Name() => writer.Submit(
        connection => new DeviceRegistry(connection).ReadSelf()?.Name ?? string.Empty).GetAwaiter().GetResult();

    /// <summary>
    /// Writes the name and re-advertises. A name equal to the current one
    /// writes nothing and does not re-advertise.
    /// </summary>
    public TillNameVerdict Rename(string name)
    {
        // A null name is treated as empty, and surrounding whitespace is dropped before comparing,
        // so "  Till 1 " matches a stored "Till 1".
        string wanted = (name ?? string.Empty).Trim();
        // Ordinal comparison, so a change in case alone counts as a rename.
        if (string.Equals(wanted, Name(), StringComparison.Ordinal))
        {
            return TillNameVerdict.Unchanged;
        }
        writer.Submit(connection =>
        {
            new DeviceRegistry(connection).NameSelf(wanted);
        }).GetAwaiter().GetResult();
        // Called only after the write has completed, so peers learn the stored name; the returned
        // task is not awaited.
        readvertise();
        return TillNameVerdict.Applied;
    }
}
