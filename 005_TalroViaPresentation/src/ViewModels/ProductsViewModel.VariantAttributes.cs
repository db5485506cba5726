using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
	// Whether the shop can still word a new attribute or an attribute's
	// next value - wording vocabulary, never stock, so it follows the
	// variant-write bar alone. The matching tools are unwired without
	// the two seams.
	public bool CanMakeVariantVocabulary =>
		saveVariantAttribute is not null && saveVariantAttributeValue is not null
		&& IsWriteAllowed && ShowsVariants;

	// The shop's whole attribute list as picker choices, with the ticked
	// ones selected.
	public IReadOnlyList<PickerOption> VariantAttributeOptions => variantAttributeOptions;

	public IReadOnlyList<PickerOption> SelectedVariantAttributes
	{
		get => selectedVariantAttributes;
		set
		{
			// Echoes of the bind's own assignment come through here too -
			// only the shop's picking becomes state.
			if (syncingVariantPicker || value is null) return;

			// A locked attribute that is in use is never switched off
			// here - the attribute stays and the shop is told why.
			var onProduct = value.Select(each => each.Key).ToHashSet();
			var blocked = new List<string>();

			// Each IsOnProduct assignment fires OnVariantTickChanged. The flag makes those calls
			// return early, so the cards and combinations are rebuilt once below rather than once
			// per attribute.
			batchingVariantTicks = true;
			try
			{
				foreach (var p in VariantAttributes)
				{
					var wanted = onProduct.Contains(p.Attribute.Uid);

					// Only switching off is refused for a locked attribute in use. Ticking one on,
					// or leaving it ticked, always goes through.
					if (!wanted && p.IsOnProduct && p.IsLocked)
					{
						blocked.Add(p.Name);
						continue;
					}

					p.IsOnProduct = wanted;
				}
			}
			finally
			{
				batchingVariantTicks = false;
			}

			// The cards come first because SyncVariantCards also resets the picker selection to
			// the ticked set. That undoes any blocked attribute the shop tried to untick.
			SyncVariantCards();
			RebuildVariantCombinations();

			if (blocked.Count > 0)
				notifier.Info(Localiser.Text(VariantsTabStringKeys.AttributeInUse,
					new Dictionary<string, string>(StringComparer.Ordinal)
						{ ["name"] = string.Join(", ", blocked) }));
		}
	}

	// Generate wakes when an edited product has new rows to make.
	public bool CanGenerateVariants =>
		ShowsVariants
		&& editing is not null
		&& NewVariantRows.Count > 0;

	public string VariantsNewNote => Localiser.Text(ProductsPageStringKeys.VariantsNew);

	// -- Starting an attribute here ----------------------------------

	public string NewAttributeName
	{
		get => newAttributeName;
		set
		{
			var value2 = value ?? string.Empty;
			if (string.Equals(newAttributeName, value2, StringComparison.Ordinal)) return;

			newAttributeName = value2;
			// The add flings its error up when it refuses - and what it
			// refused this time is the name, so it is asked again now.
			newAttributeProblem = string.Empty;
			Notify(nameof(NewAttributeName));
			Notify(nameof(NewAttributeProblem));
			Notify(nameof(HasNewAttributeProblem));
		}
	}

	public string NewAttributeTyped
	{
		get => newAttributeTyped;
		set
		{
			var value2 = value ?? string.Empty;
			if (string.Equals(newAttributeTyped, value2, StringComparison.Ordinal)) return;

			// A comma inside a typed line is the shop asking for the next
			// word: whatever was typed before it becomes a word, the rest
			// of the line stays in the box.
			if (value2.Contains(','))
			{
				// Every piece but the last becomes a word. "red, blue,gr" adds "red" and "blue"
				// and leaves "gr" in the box.
				var parts = value2.Split(',');
				for (var i = 0; i < parts.Length - 1; i++) AddNewAttributeToken(parts[i]);
				value2 = parts[^1];
			}

			newAttributeTyped = value2;
			Notify(nameof(NewAttributeTyped));
		}
	}

	public string NewAttributeValuesProblem => newAttributeValuesProblem;

	public bool HasNewAttributeValuesProblem => newAttributeValuesProblem.Length > 0;

	public string NewAttributeProblem => newAttributeProblem;

	public bool HasNewAttributeProblem => newAttributeProblem.Length > 0;

	public void BeginNewVariantAttribute()
	{
		if (!CanMakeVariantVocabulary) return;

		isMakingAttribute = true;
		newAttributeName = string.Empty;
		newAttributeTyped = string.Empty;
		newAttributeProblem = string.Empty;
		NewAttributeValues.Clear();
		ResetNewAttributeEntry();
		NotifyAttributeForm();
	}

	public void CancelNewVariantAttribute()
	{
		isMakingAttribute = false;
		newAttributeName = string.Empty;
		newAttributeTyped = string.Empty;
		newAttributeProblem = string.Empty;
		NewAttributeValues.Clear();
		ResetNewAttributeEntry();
		NotifyAttributeForm();
	}

	public void CommitNewAttributeToken()
	{
		// Committing text that is blank or already present still empties the box.
		AddNewAttributeToken(newAttributeTyped);
		newAttributeTyped = string.Empty;
		ResetNewAttributeEntry();
		Notify(nameof(NewAttributeTyped));
	}

	public void RemoveNewAttributeToken(NewAttributeToken token) => NewAttributeValues.Remove(token);
	private string VariantCellFigure(string text)
	{
		var trimmed = (text ?? string.Empty).Trim();
		if (trimmed.Length == 0) return string.Empty;
		// Text that does not parse as a number is handed back trimmed, not cleared.
		if (!NumericInput.TryParse(trimmed, Formatter.Profile, out var scaled)) return trimmed;

		// Dividing by a decimal 1 with 28 zero places makes the result take the dividend's scale.
		// The figure prints with the scale it was parsed at, and InvariantCulture gives a '.'
		// separator whatever the shop's locale.
		return (scaled / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
	}
	private void AddNewAttributeToken(string raw)
	{
		var value = raw.Trim();
		// Blank words and words that differ only in case from one already listed are dropped
		// without a message.
		if (value.Length == 0
			|| NewAttributeValues.Any(each => string.Equals(each.Name, value, StringComparison.OrdinalIgnoreCase)))
			return;

		NewAttributeValues.Add(new NewAttributeToken(value, ValueLabelCode.Derive(value)));
	}

	private void ResetNewAttributeEntry() => newAttributeValuesProblem = string.Empty;

	private string NewAttributeLabelProblem()
	{
		var empty = NewAttributeValues.Where(each => each.LabelCode.Length == 0).Select(each => each.Name).ToArray();
		if (empty.Length == 0) return string.Empty;

		return Localiser.Text(VariantsTabStringKeys.LabelCodesMissing,
			new Dictionary<string, string>(StringComparer.Ordinal) { ["names"] = string.Join(", ", empty) });
	}

	private void NotifyAttributeForm()
	{
		Notify(nameof(NewAttributeName));
		Notify(nameof(NewAttributeTyped));
		Notify(nameof(NewAttributeProblem));
		Notify(nameof(HasNewAttributeProblem));
		Notify(nameof(NewAttributeValuesProblem));
		Notify(nameof(HasNewAttributeValuesProblem));
		Notify(nameof(ShowsAttributeChooser));
		Notify(nameof(ShowsNewAttributeForm));
		Notify(nameof(ShowsFirstAttributeForm));
		Notify(nameof(NewAttributeHeading));
		Notify(nameof(IsNewAttributeDialogOpen));
		Notify(nameof(ShowsAddAttribute));
		Notify(nameof(IsDialogOpen));
		Notify(nameof(DialogAccessibleName));
	}

	/// <summary>
	/// This is ceiling division with a floor of one page, so an empty grid still reads "page 1 of
	/// 1". For example, 51 lines at a page size of 25 give 3 pages.
	/// </summary>
	private int VariantGridPageCount => Math.Max(1, (variantGridAll.Count + VariantGridPageSize - 1) / VariantGridPageSize);

	public bool HasVariantGridLines => variantGridUnfiltered.Count > 0;
	public bool HasVariantGridPager => variantGridAll.Count > VariantGridPageSize;

	public string VariantGridPageText => Localiser.Text(VariantsTabStringKeys.PageOf,
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["page"] = Formatter.Count(variantGridPage + 1),
			["pages"] = Formatter.Count(VariantGridPageCount),
			["count"] = Formatter.Count(variantGridAll.Count),
		});

	public bool CanGoPreviousVariantGridPage => variantGridPage > 0;
	public bool CanGoNextVariantGridPage => variantGridPage < VariantGridPageCount - 1;

	public void PreviousVariantGridPage() => MoveVariantGridPage(-1);
	public void NextVariantGridPage() => MoveVariantGridPage(1);

	private void MoveVariantGridPage(int step)
	{
		// The target is clamped, so stepping past either end does nothing and the lines are not
		// redrawn.
		var next = Math.Clamp(variantGridPage + step, 0, VariantGridPageCount - 1);
		if (next == variantGridPage) return;

		variantGridPage = next;
		SyncVariantGridLines();
	}
	private void SyncVariantGridLines()
	{
		// Only a change in the lines themselves, or a stale filter, decides
		// whether the filter bar's groups need rebuilding.
		var all = NewVariantRows.Cast<object>().Concat(VariantGrid.Rows.Cast<object>()).ToList();
		var changed = !SameLines(variantGridUnfiltered, all);
		variantGridUnfiltered = all;

		if (changed || variantFilterStale)
		{
			variantFilterStale = false;
			RefreshVariantFilterGroups();
		}

		ShowVariantGridPage();
	}
	private void NotifyVariantGridPager()
	{
		Notify(nameof(HasVariantGridPager));
		Notify(nameof(VariantGridPageText));
		Notify(nameof(CanGoPreviousVariantGridPage));
		Notify(nameof(CanGoNextVariantGridPage));
	}

	private void LoadVariantOptions(Guid productUid)
	{
		VariantAttributes.Clear();
		VariantCards.Clear();
		VariantCombinations.Clear();
		NewVariantRows.Clear();
		LeftOutVariants.Clear();
		variantRowsByKey.Clear();
		existingVariantKeys = new HashSet<string>(StringComparer.Ordinal);
		isMakingAttribute = false;
		NewAttributeValues.Clear();

		// Nothing is loaded for a variant. Only the chooser is cleared and refreshed.
		if (editingIsVariant)
		{
			// A variant has no matrix of its own to inherit.
			SyncVariantChooser();
			return;
		}

		// The active attributes' display order, then the coordinates of
		// the variants already under this product.
		variantAttributeOrder = variants
			.Attributes(true)
			.ToDictionary(each => each.Uid, each => each.DisplayOrder);
		// An empty id means the product is not stored yet, so there are no variants to look up.
		var existing = productUid == Guid.Empty
			? new Dictionary<Guid, IReadOnlyList<VariantCoordinate>>()
			: variants.CoordinatesUnder(productUid);

		var keys = new HashSet<string>(StringComparer.Ordinal);
		foreach (var coordinates in existing.Values)
			keys.Add(VariantKey.Render(coordinates, variantAttributeOrder));
		existingVariantKeys = keys;

		var inUse = existing.Values.SelectMany(each => each).Select(each => each.ValueUid).ToHashSet();
		foreach (var a in variants.Attributes(false))
		{
			var shopValues = variants.Values(a.Uid, false);
			// An attribute with no values in the shop is never offered, since it could not make a
			// combination.
			if (shopValues.Count == 0) continue;

			var asCard = new VariantAttributeViewModel(a, shopValues, OnVariantTickChanged);
			// This marks the values already used by this product's variants. That drives the locks
			// checked when unticking and when building combinations.
			asCard.SetInUse(inUse);
			VariantAttributes.Add(asCard);
		}

		VariantsStatus = VariantAttributes.Count == 0
			? Localiser.Text(ProductsStringKeys.VariantsNoAttributes)
			: ExistingVariantsSentence();
		Notify(nameof(VariantsStatus));
		SyncVariantCards();
		SyncVariantChooser();
		RebuildVariantCombinations();
	}
	private string ExistingVariantsSentence()
	{
		var count = editing is { } uid ? products.VariantsOf(uid, false).Count : 0;

		return count == 0 ? string.Empty : Localiser.Plural(ProductsStringKeys.VariantsExisting, count, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = count.ToString(CultureInfo.InvariantCulture) });
	}

	// -- Which attributes the product has ----------------------------

	// Every attribute the shop keeps, with how many words each holds.
	private void SyncVariantChooser()
	{
		variantAttributeOptions = [.. VariantAttributes.Select(each => new PickerOption(
			each.Attribute.Uid, each.Name, Localiser.Text(VariantsTabStringKeys.AttributeValueCount,
				new Dictionary<string, string>(StringComparer.Ordinal)
					{ ["count"] = each.Values.Count.ToString(CultureInfo.InvariantCulture) })))];

		SyncSelectedAttributes();
		Notify(nameof(VariantAttributeOptions));
		Notify(nameof(HasShopAttributes));
		Notify(nameof(ShowsAttributeChooser));
		Notify(nameof(ShowsFirstAttributeForm));
		Notify(nameof(ShowsNewAttributeForm));
		Notify(nameof(ShowsAddAttribute));
		Notify(nameof(NewAttributeHeading));
	}

	private void SyncSelectedAttributes()
	{
		// Either way the selection ends up the ticked attributes, the
		// truth the next comparison is made of.
		var onProduct = VariantAttributes.Where(each => each.IsOnProduct).Select(each => each.Attribute.Uid).ToHashSet();

		// The picker is only reassigned when its set differs from the ticked set. Otherwise an
		// unchanged selection would notify the bind and echo back into the setter.
		if (selectedVariantAttributes.Count == onProduct.Count
			&& selectedVariantAttributes.All(each => each.Key is Guid id && onProduct.Contains(id)))
			return;

		// This flag makes the setter ignore the echo of this assignment.
		syncingVariantPicker = true;
		try
		{
			selectedVariantAttributes = [.. variantAttributeOptions
				.Where(each => each.Key is Guid id && onProduct.Contains(id))];
			Notify(nameof(SelectedVariantAttributes));
		}
		finally
		{
			syncingVariantPicker = false;
		}
	}

	// -- Reconcile the screen to what is ticked ----------------------

	private void SyncVariantCards()
	{
		// Any change to the ticked attributes means the filter bar's own
		// groups could be wrong now - rebuilt the next time anything
		// asks for the lines, so a burst of card ticks collapses into one
		// rebuild rather than one per tick.
		variantFilterStale = true;

		var active = VariantAttributes.Where(each => each.IsOnProduct);
		Reconcile(VariantCards, new List<VariantAttributeViewModel>(active));

		foreach (var card in VariantCards)
		{
			card.SetWords(VariantWords, CanMakeVariantVocabulary, variantValueMaker);
			card.SetCountText(Localiser.Text(VariantsTabStringKeys.CountOf,
				new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["chosen"] = card.Chosen.Count.ToString(CultureInfo.InvariantCulture),
					["total"] = card.Values.Count.ToString(CultureInfo.InvariantCulture),
				}));
		}

		SyncSelectedAttributes();
		Notify(nameof(HasVariantCards));
	}

	private void OnVariantTickChanged()
	{
		// A tick fired during a picker change is skipped here. The picker setter does the sync
		// once at its end.
		if (batchingVariantTicks) return; // the picker syncs once, at its end
		SyncVariantCards();
		RebuildVariantCombinations();
	}

	private void OnVariantRowChanged()
	{
		// While this flag is set, row edits do not repartition the rows or refresh the stock
		// split.
		if (suppressVariantRowChanged) return;

		PartitionVariantRows();
		Notify(nameof(VariantsCountLabel));
		RefreshStockSplit();
		NotifyEdited();
	}

	/// <summary>
	/// The stock split only applies to a stored product with no variants yet and a positive
	/// quantity on hand. The product must also have no batch, expiry or serial tracking and be held
	/// in a base unit.
	/// </summary>
	public bool SplitsStock => ShowsVariants && editing is { } uid && existingVariantKeys.Count == 0
		&& held is { } onHand && onHand.Quantity.ToDecimal() > 0
		&& !BatchTracked && !ExpiryTracked && serialCapture == SerialCaptureMode.Off
		&& ProductUnit() is { IsBase: true };

	public bool HasStockSplitLine => StockSplitLine.Length > 0;

	public bool StockSplitIsOver { get; private set; }

	/// <summary>
	/// Text that is unreadable or negative counts as 0, so it never reduces the total handed out.
	/// </summary>
	private decimal StockTyped(string text) =>
		QuantityInput.TryParse(text.Trim(), ProductUnit()?.DecimalPlaces ?? 0, out var typed)
		&& typed >= 0
			? typed
			: 0m;

	private void RefreshStockSplit()
	{
		var splits = SplitsStock;

		foreach (var row in VariantCombinations) row.SetShowsStock(splits);

		if (!splits || held is not { } onHand)
		{
			StockSplitLine = string.Empty;
			StockSplitIsOver = false;
		}
		else
		{
			var total = onHand.Quantity.ToDecimal();
			var given = NewVariantRows.Sum(each => StockTyped(each.StockText));
			string Figure(decimal value) => Formatter.QuantityPlain(Quantity.FromDecimal(value, ProductUnit()));
			var left = total - given;
			var unit = ProductUnit()?.Code ?? string.Empty;

			// "Left" is shown as a positive figure either way. Whether it is over is carried by
			// the message chosen and by StockSplitIsOver.
			StockSplitIsOver = left < 0;
			StockSplitLine = Localiser.Text(
				left == 0 ? VariantsTabStringKeys.StockSplitDone
				: left < 0 ? VariantsTabStringKeys.StockSplitOver
				: VariantsTabStringKeys.StockSplitLeft,
				new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["total"] = Figure(total),
					["given"] = Figure(given),
					["left"] = Figure(left < 0 ? -left : left),
					["unit"] = unit,
				});
		}

		Notify(nameof(SplitsStock));
		Notify(nameof(StockSplitLine));
		Notify(nameof(HasStockSplitLine));
		Notify(nameof(StockSplitIsOver));
	}
	// When there is stock to split, nothing may be made for more of it
	// than there is. Done rows' stock is theirs to change and stakes no
	// part of this claim.
	private bool StockIsFullyGiven() =>
		!SplitsStock
		|| held is not { } onHand
		|| NewVariantRows.Sum(each => StockTyped(each.StockText)) <= onHand.Quantity.ToDecimal();
	private void RebuildVariantCombinations()
	{
		var chosen = VariantAttributes
			.Where(each => each.IsOnProduct && each.Chosen.Count > 0)
			.ToList();

		// Starts at 1 so the product of the chosen counts is the combination count; with nothing
		// chosen it stays 0. Three attributes with 2, 3 and 4 chosen values give 24. It is a long
		// so a wide matrix is still measured against the limit rather than wrapping.
		long total = chosen.Count == 0 ? 0 : 1;
		foreach (var attribute in chosen)
			total *= attribute.Chosen.Count;
		var tooMany = total > VariantEnumerationLimit;

		var visible = new List<VariantCombinationViewModel>();
		var defaultsKept = 0;
		var listCapReached = tooMany;

		// Past the enumeration limit the combinations are never walked at all, so a huge matrix
		// costs nothing to refuse.
		if (!tooMany && total > 0)
		{
			// A combination made only of values already in use is not
			// offered again.
			var locked = VariantAttributes
				.SelectMany(each => each.Values)
				.Where(each => each.IsLocked)
				.Select(each => each.Value.Uid)
				.ToHashSet();

			foreach (var coordinates in Combinations(chosen))
			{
				var key = VariantKey.Render(coordinates, variantAttributeOrder);

				// A variant already here is never drawn or counted as
				// available.
				if (existingVariantKeys.Contains(key))
				{
					defaultsKept++;
					continue;
				}

				// A value counts as locked when it is already in use. A combination made only of
				// such values is skipped, but one new value among them keeps it on offer.
				if (coordinates.All(each => locked.Contains(each.ValueUid))) continue;

				// Rows are kept by what names them, so anything the shop
				// has typed into one survives this rebuild.
				if (!variantRowsByKey.TryGetValue(key, out var row))
				{
					row = new VariantCombinationViewModel(coordinates, DescribeCombination(coordinates), key,
						NameOfCombination(coordinates), SkuOfCombination(coordinates), OnVariantRowChanged)
							{ NumberKey = VariantCellFigure };
					// Only a new row is filled with the product's price, cost and columns. A row
					// kept from an earlier rebuild keeps what the shop typed.
					row.Update(NameOfCombination(coordinates), SkuOfCombination(coordinates),
						Price, Cost, VariantGrid.ShowsCost, VariantGrid.ShowsLevels, VariantWords, MinSellingPrice);
					row.SetBarcodePlan(issueVariantBarcodes);
					variantRowsByKey[key] = row;
				}

				visible.Add(row);
			}
		}

		// Past the list cap nothing is drawn.
		if (visible.Count > VariantListCap)
		{
			listCapReached = true;
			visible.Clear();
		}

		var keep = new HashSet<VariantCombinationViewModel>();
		foreach (var row in visible) keep.Add(row);

		// Rows no longer drawn are dropped from the cache, so a combination left out and later
		// brought back starts empty. That includes every row cleared by the list cap.
		foreach (var key in variantRowsByKey.Where(each => !keep.Contains(each.Value)).Select(each => each.Key).ToList())
			variantRowsByKey.Remove(key);

		Reconcile(VariantCombinations, visible);
		PartitionVariantRows();
		RefreshStockSplit();

		// This is only raised when there was something to enumerate. An empty choice is never
		// reported as too many.
		variantsTooMany = listCapReached && total > 0;
		VariantsCountLabel = SummaryLine(total, defaultsKept, listCapReached);
		Notify(nameof(VariantsCountLabel));
		Notify(nameof(CanGenerateVariants));
		NotifyEdited();
	}
}
