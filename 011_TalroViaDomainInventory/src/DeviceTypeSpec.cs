using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Devices;


namespace TalroVia.Domain.Inventory;

/// <summary>What one device type asks of its unit: the codes it needs and the facts that are wanted of it.</summary>
public sealed record DeviceTypeSpec(
    DeviceType Type,
    IReadOnlyList<DeviceCodeAsk> Codes,
    IReadOnlyList<DeviceFactKey> Facts)
{
    /// <summary>
    /// Kinds in the same order as Codes, one per ask, duplicates kept.
    /// </summary>
    public IReadOnlyList<DeviceCodeKind> CodeKinds => [.. Codes.Select(ask => ask.Kind)];

    /// <summary>
    /// A linear search over Facts, which is fine for the short lists a type asks for.
    /// </summary>
    public bool Asks(DeviceFactKey fact) => Facts.Contains(fact);
}

/// <summary>One code a device type needs: the kind of it, how few of it are acceptable, and whether several
/// of it may be given.</summary>
public readonly record struct DeviceCodeAsk(DeviceCodeKind Kind, int Minimum, bool AllowsSeveral);
