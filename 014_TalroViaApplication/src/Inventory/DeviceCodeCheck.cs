using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// Previews what the serials in store say about offered codes, without writing anything.
[EditionFeature(Feature.POS)]
public sealed class DeviceCodeCheck
{
    private readonly ISerialStore _serials;

    public DeviceCodeCheck(ISerialStore serials)
    {
        ArgumentNullException.ThrowIfNull(serials);
        _serials = serials;
    }

    /// Reads every code against the serials already in store. The judgment is ephemeral: a
    /// concurrent delete or mutation can change what is true a moment later, and the write that
    /// acts on the result runs its own transaction.
    /// <returns>One verdict per code, in the order given.</returns>
    public IReadOnlyList<DeviceCodeVerdict> Judge(IReadOnlyList<DeviceCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Count == 0)
        {
            return [];
        }

        // Every code is canonicalized once here, feeding both the lookup and the verdicts.
        DeviceCode[] offered = codes
            .Select(each => new DeviceCode(DeviceCodes.Canonical(each.Kind, each.Code), each.Kind))
            .ToArray();

        // An empty canonical code is never looked up, so it always reads as New, or as a repeat
        // when it comes a second time.
        IReadOnlyDictionary<string, Serial> found = _serials.FindByCodes(
            [.. offered.Select(each => each.Code).Where(code => code.Length > 0).Distinct(StringComparer.Ordinal)]);

        HashSet<string> seenInBatch = new(StringComparer.Ordinal);
        List<DeviceCodeVerdict> verdicts = new(offered.Length);
        foreach (DeviceCode each in offered)
        {
            // Only the first sighting of a code gets a lookup verdict; later copies are
            // RepeatedInBatch with no device, whatever the store holds.
            if (!seenInBatch.Add(each.Code))
            {
                verdicts.Add(new DeviceCodeVerdict(each, DeviceCodeVerdictKind.RepeatedInBatch));
                continue;
            }

            if (!found.TryGetValue(each.Code, out Serial? serial))
            {
                verdicts.Add(new DeviceCodeVerdict(each, DeviceCodeVerdictKind.New));
                continue;
            }

            // A found serial is split on its state alone: held gives Held, any other state gives
            // Left with the device attached.
            verdicts.Add(new DeviceCodeVerdict(
                each,
                SerialStateRules.IsHeld(serial.State) ? DeviceCodeVerdictKind.Held : DeviceCodeVerdictKind.Left,
                serial));
        }

        return verdicts;
    }
}
