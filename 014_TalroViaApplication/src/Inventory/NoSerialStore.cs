using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The serials a device without a device register holds: none, and no way to record one.
/// </summary>
public sealed class NoSerialStore : ISerialStore
{
    /// <summary>The one instance every such host shares, since it holds nothing to share.</summary>
    public static NoSerialStore Instance { get; } = new NoSerialStore();

    /// <inheritdoc />
    public Serial? Find(Guid uid) => null;

    /// <inheritdoc />
    public Serial? FindByCode(string code) => null;

    /// <inheritdoc />
    public IReadOnlyList<Serial> List(SerialQuery query) => Array.Empty<Serial>();

    /// <inheritdoc />
    public void Add(Serial serial) => throw Refused();

    /// <inheritdoc />
    public void Update(Serial serial) => throw Refused();

    /// <summary>
    /// A fresh exception is built for every refusal, so Add and Update throw with the same message
    /// and no shared instance.
    /// </summary>
    private static InvalidOperationException Refused() => new(
        "This build has no device register, so a unit cannot be written (FEAT-CORE-012).");
}
