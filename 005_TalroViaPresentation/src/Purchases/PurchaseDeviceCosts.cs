using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// Where scanned and manually entered units receive costs when their supplier
/// charges different prices for the same product.
/// </summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.Barcode)]
internal static class PurchaseDeviceCosts {
	/// <summary>
	/// The given line and every device line of the same product and order line;
	/// library lines are never part of this family.
	/// </summary>
	internal static IReadOnlyList<ReceiptLineViewModel> Family(IReadOnlyList<ReceiptLineViewModel> lines, ReceiptLineViewModel line)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentNullException.ThrowIfNull(line);
		var family = new List<ReceiptLineViewModel>();
		family.AddRange(lines.Where(other => ReferenceEquals(other, line) || (other.IsDeviceLine && !other.IsLibrary && other.Product.ProductUid == line.Product.ProductUid && other.Order?.OrderLineUid == line.Order?.OrderLineUid)));
		return family.AsReadOnly();
	}

	/// <summary>
	/// Units ready for staging and the cost their supplier charges; a cost that
	/// equals the document cost stays a document cost.
	/// </summary>
	internal static (IReadOnlyList<DeviceUnitEntry> Devices, IReadOnlyList<Money?> Costs) Held(IReadOnlyList<ReceiptLineViewModel> family, Money? documentCost)
	{
		ArgumentNullException.ThrowIfNull(family);
		var devices = new List<DeviceUnitEntry>();
		var costs = new List<Money?>();
		foreach (var line in family) {
			// Units on a line priced at the document cost get a null cost, so they follow later
			// changes to the document cost.
			var cost = Same(line.EffectiveCost, documentCost) ? null : line.EffectiveCost;
			foreach (var device in line.Devices) {
				devices.Add(device);
				costs.Add(cost);
			}
		}
		return (devices, costs);
	}

	/// <summary>
	/// Gives every captured unit its cost: units sharing a cost go to one line,
	/// reusing a family line that carries that cost, then any spare family line,
	/// and otherwise a new line; family lines left over are removed.
	/// </summary>
	internal static ReceiptLineViewModel Put(IList<ReceiptLineViewModel> lines, IReadOnlyList<ReceiptLineViewModel> family, Money? documentCost, DeviceCaptureResult result)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentNullException.ThrowIfNull(family);
		ArgumentNullException.ThrowIfNull(result);
		// Family must hold at least one line; its first line supplies the product and order line
		// for every group and new line.
		var first = family[0];
		var groups = new List<CostGroup>();
		var positions = new Dictionary<DeviceCostLines.Key, int>();
		for (var index = 0; index < result.Devices.Count; ++index) {
			// A unit without its own cost, or beyond the end of Costs, takes the document cost.
			var cost = result.Costs is { } costs && index < costs.Count && costs[index] is {} unit ? unit : documentCost;
			// Units are grouped by product, order line and scaled cost; long.MinValue keys the
			// document-cost group so it never merges with a real cost.
			var group = DeviceCostLines.IndexOf(groups, positions, new DeviceCostLines.Key(first.Product.ProductUid, cost.HasValue ? cost.Value.ScaledUnits : long.MinValue, first.Order?.OrderLineUid), () => new CostGroup(cost, new List<DeviceUnitEntry>()));
			groups[group].Devices.Add(result.Devices[index]);
		}
		var remaining = new List<ReceiptLineViewModel>(family);
		var targets = new ReceiptLineViewModel[groups.Count];
		for (var index = 0; index < groups.Count; ++index) {
			// Reusing a line that already carries the group's cost first keeps the lines that need
			// no change as they are.
			var line = remaining.FirstOrDefault(line => Same(line.EffectiveCost, groups[index].Cost));
			if (line is not null) {
				targets[index] = line;
				remaining.Remove(line);
			}
		}
		var insertAt = IndexAfterFamily(lines, family);
		for (var index = 0; index < groups.Count; ++index) {
			if (targets[index] is not null)
				continue;
			ReceiptLineViewModel target;
			if (remaining.Count > 0) {
				target = remaining[0];
				remaining.RemoveAt(0);
				// A reused line keeps its own cost when the group has none.
				if (groups[index].Cost is { } cost)
					target.SetCost(cost);
			} else {
				target = first.AnotherLineOfTheSameProduct();
				if (groups[index].Cost is { } cost2)
					target.SetCost(cost2);
				// New lines go after the family, in group order, so each one lands after the one
				// added before it.
				lines.Insert(insertAt++, target);
			}
			targets[index] = target;
		}
		// Family lines that serve no group are removed, including ones whose units all moved
		// elsewhere.
		foreach (var stale in remaining)
			lines.Remove(stale);
		for (var index = 0; index < groups.Count; ++index)
			targets[index].SetDevices(groups[index].Devices, index == 0 ? result.Skipped : 0);
		return targets[0];
	}

	/// <summary>
	/// Two costs match only on equal scaled units; null matches only null, so a line without its
	/// own cost pairs only with a group that has none.
	/// </summary>
	private static bool Same(Money? left, Money? right) => left is { } l
		? right is { } r && l.ScaledUnits == r.ScaledUnits
		: right is null;

	/// <summary>
	/// Where new lines belong: right after the last existing line of the family,
	/// or at the end when none of it is in the list.
	/// </summary>
	private static int IndexAfterFamily(IList<ReceiptLineViewModel> lines, IReadOnlyList<ReceiptLineViewModel> family)
	{
		var last = -1;
		foreach (var line in family)
			last = System.Math.Max(last, lines.IndexOf(line));
		// For example, with the family at positions 2 and 5, new lines start at 6.
		return last >= 0 ? last + 1 : lines.Count;
	}

	private sealed record CostGroup(Money? Cost, List<DeviceUnitEntry> Devices);
}
