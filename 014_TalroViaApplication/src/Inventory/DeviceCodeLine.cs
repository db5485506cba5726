using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One device code with its standing and the serial it belongs to.
/// </summary>
[EditionFeature(Feature.SerialisedInventory)]
public sealed record DeviceCodeLine(DeviceCode Code, DeviceCodeStanding Standing, Serial Device);
