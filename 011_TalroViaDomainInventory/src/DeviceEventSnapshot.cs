using System.Collections.Immutable;
using System.Text.Json;
using TalroVia.Core.Editions;

namespace TalroVia.Domain.Inventory;

// What a device event carries on each side.
//
// A record, on purpose: two snapshots of the same unit should compare equal when
// nothing the card holds has changed.
[EditionFeature(Feature.InventoryManagement)]
public sealed record DeviceEventSnapshot(
    // Nullable: a member never written reads as absent.
    DeviceCondition? Condition,
    long? Price,
    long? MinPrice,
    int? Battery,
    int? Cycles,
    string Note,
    // The fact bag — `DeviceFacts.Empty` when the payload carries none.
    DeviceFacts Facts);
