using System.Collections.Frozen;
using TalroVia.Core.Devices;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// Maps each device type to the codes it asks for and the condition facts it reports; the table is
/// built once and frozen, so lookups never allocate or change.
/// </summary>
public static class DeviceTypes
{
    // "Serial number" is on every phone (box, IMEI sticker) and on most
    // repair jobs — but the RULE sheet makes it magnify, never require.
    private static readonly DeviceCodeAsk SerialNumber =
        new(DeviceCodeKind.SerialNumber, 0, false);

    /// <summary>
    /// Keyed by spec.Type, so two specs for the same type would make ToFrozenDictionary throw when
    /// the class first loads.
    /// </summary>
    private static readonly FrozenDictionary<DeviceType, DeviceTypeSpec> Table = Build();

    /// <summary>
    /// An undeclared value, such as a cast integer, throws rather than falling back to a default
    /// spec.
    /// </summary>
    public static DeviceTypeSpec For(DeviceType type)
        => Table.TryGetValue(type, out var spec)
            ? spec
            : throw new ArgumentOutOfRangeException(nameof(type), type,
                "A device type must be one of the declared members (INV-SER-017).");

    /// <summary>
    /// True only for types that have a spec in the table, which can differ from the enum's declared
    /// members.
    /// </summary>
    public static bool IsDefined(DeviceType type) => Table.ContainsKey(type);

    /// <summary>
    /// What the operator may CHOOSE: every declared type except
    /// <see cref="DeviceType.None"/>.
    /// </summary>
    public static IReadOnlyList<DeviceType> Choosable { get; } =
        Enum.GetValues<DeviceType>().Where(t => t != DeviceType.None).ToArray();

    /// <summary>
    /// Every type reachable through For must have exactly one spec here; a type left out makes For
    /// throw for it.
    /// </summary>
    private static FrozenDictionary<DeviceType, DeviceTypeSpec> Build()
    {
        // The full fact list, shared by the two types that carry an IMEI.
        var report = new[]
        {
            DeviceFactKey.BatteryHealth, DeviceFactKey.BatteryCycles,
            DeviceFactKey.CarrierLocked, DeviceFactKey.PtaApproved,
            DeviceFactKey.LocksCleared, DeviceFactKey.ImeiCheckedOn,
            DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds,
        };
        // Within each code list the shared serial ask comes first; the second argument is the
        // weight and the third says whether the code is required.
        return new[]
        {
            // A gadget: no IMEI. The serial is worth asking for but never required.
            new DeviceTypeSpec(DeviceType.OtherElectronics, new[] { SerialNumber },
                new[]
                {
                    DeviceFactKey.BatteryHealth, DeviceFactKey.BatteryCycles,
                    DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds,
                }),

            new DeviceTypeSpec(DeviceType.Phone,
                new[] { SerialNumber, new DeviceCodeAsk(DeviceCodeKind.Imei, 1, true) },
                report),

            // No type chosen: the IMEI may be given but is never needed.
            new DeviceTypeSpec(DeviceType.None,
                new[] { SerialNumber, new DeviceCodeAsk(DeviceCodeKind.Imei, 0, true) },
                report),

            new DeviceTypeSpec(DeviceType.Networking,
                new[] { SerialNumber },
                new[]
                {
                    DeviceFactKey.BatteryHealth, DeviceFactKey.BatteryCycles,
                    DeviceFactKey.LocksCleared,
                    DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds,
                }),

            // SERIAL number, optional — the question the shop actually asked.
            new DeviceTypeSpec(DeviceType.Headphones,
                new[] { new DeviceCodeAsk(DeviceCodeKind.SerialNumber, 0, false) },
                new[] { DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds }),

            new DeviceTypeSpec(DeviceType.Earbuds,
                new[] { new DeviceCodeAsk(DeviceCodeKind.SerialNumber, 0, false) },
                new[] { DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds }),

            // The serial is THE code: weighted and required.
            new DeviceTypeSpec(DeviceType.Appliance,
                new[] { new DeviceCodeAsk(DeviceCodeKind.SerialNumber, 1, true) },
                new[] { DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds }),

            new DeviceTypeSpec(DeviceType.Tablet,
                new[] { SerialNumber, new DeviceCodeAsk(DeviceCodeKind.MacAddress, 1, false) },
                new[] { DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds }),

            // Built to be sold on its own; none of the IMEI machinery.
            new DeviceTypeSpec(DeviceType.Laptop, new[] { SerialNumber },
                new[] { DeviceFactKey.CoverStarts, DeviceFactKey.CoverEnds }),
        }.ToFrozenDictionary(spec => spec.Type);
    }
}
