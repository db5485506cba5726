using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Gives a shop the print designs a till ships with. A shipped design is told apart from
/// the shop's own by its preset code, which only a shipped row ever carries.
///
/// What a store already holds of a shipped design is left exactly as it is, so a name the
/// shop chose for it is never overwritten.
///
/// Two designs never both print by default: where the shop already names a default, a
/// shipped design is added without claiming it.
/// </summary>
[EditionFeature(Feature.BarcodeAndLabels)]
public sealed class LabelDesignSeeder
{
	private readonly ILabelDesignStore store;

	/// <param name="store">Where the designs live.</param>
	public LabelDesignSeeder(ILabelDesignStore store)
	{
		ArgumentNullException.ThrowIfNull(store);
		this.store = store;
	}

	/// <summary>
	/// Adds every shipped design the shop does not already hold; returns the ones it added.
	///
	/// <para><paramref name="apparelShop"/> adds the wardrobe designs,
	/// <paramref name="electronicsShop"/> the electronics ones,
	/// <paramref name="weighedShop"/> the deli design and <paramref name="batchShop"/> the
	/// batch and expiry design. None of them defaults: they are chosen, never assumed, and
	/// the ordinary design stays the default.</para>
	/// </summary>
	public IReadOnlyList<LabelDesign> Seed(
		bool apparelShop = false, bool electronicsShop = false, bool weighedShop = false,
		bool batchShop = false)
	{
		IReadOnlyList<LabelDesign> existing = this.store.All();
		// Only non-empty preset codes count, since the shop's own designs carry an empty one and
		// must not block a shipped design.
		HashSet<string> held = existing.Select(design => design.PresetCode)
			.Where(code => code.Length > 0)
			.ToHashSet(StringComparer.Ordinal);

		// The default flag is read once from the store and then carried along, so a default added
		// in this loop stops any later one claiming it.
		bool defaultHeld = existing.Any(design => design.IsDefault);
		var added = new List<LabelDesign>();

		// Built per call rather than cached: the designs for particular kinds of shop ride
		// along only when that kind of shop is seeded.
		IEnumerable<LabelDesign> shipped = ShippedLabelDesigns.All();
		if (apparelShop)
		{
			shipped = shipped.Concat(ShippedLabelDesigns.ForApparel());
		}

		if (electronicsShop)
		{
			shipped = shipped.Concat(ShippedLabelDesigns.ForElectronics());
		}

		if (weighedShop)
		{
			shipped = shipped.Concat(ShippedLabelDesigns.ForWeighed());
		}

		if (batchShop)
		{
			shipped = shipped.Concat(ShippedLabelDesigns.ForBatches());
		}

		// Shipped designs are matched only by preset code, so a held row with a renamed or changed
		// design still counts as present and is left alone.
		foreach (LabelDesign design in shipped)
		{
			if (held.Contains(design.PresetCode))
			{
				continue;
			}

			// A second default never lands: the shop already names one, so what ships joins
			// without claiming it.
			LabelDesign toAdd = design with
			{
				IsDefault = design.IsDefault && !defaultHeld,
			};

			// Not audited: seeding is not the shop's change.
			this.store.Save(toAdd);
			// If the store already had no default, the first shipped design flagged as default
			// takes it and every later one joins without it.
			defaultHeld |= toAdd.IsDefault;
			added.Add(toAdd);
		}

		return added;
	}
}
