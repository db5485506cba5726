using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// One code's offering read against the serials in store, before any sale or receipt names it.
/// <param name="Code">The code as the client offered it, canonical apart from display casing.</param>
/// <param name="Kind">Which read holds for the code.</param>
/// <param name="Device">The device that carries the code when Kind is Held or Left; null otherwise.</param>
[EditionFeature(Feature.POS)]
public sealed record DeviceCodeVerdict(DeviceCode Code, DeviceCodeVerdictKind Kind, Serial? Device = null)
{
    /// The carrying device's state when the code reads as Left; null for every other kind.
    public SerialState? How => Kind == DeviceCodeVerdictKind.Left ? Device?.State : null;

    /// True when the code is on no serial.
    public bool IsNew => Kind == DeviceCodeVerdictKind.New;
}
