/*
 * Runs the pricing tab of the product editor. It seeds and tracks the tax-rate box against the
 * stored or category tax group, keeps the cost and markup boxes deriving from each other off the
 * sale price, and rebuilds the live tax, earnings and customer-group price previews. Every box
 * edit passes through PricingBoxEdited, which may derive one box from another, and then through
 * PricingMoved, which rebuilds the previews and raises change notifications. The shared flags
 * opening and deriving stop writes made during setup or derivation from starting another round,
 * and workedOut records which box currently holds a computed figure.
 */
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Pricing tab — sale price, cost, and the N-Way synced selectors.
/// </summary>
public sealed partial class ProductsViewModel
{
	/// <summary>
	/// Fills every label property, then recomputes the tax-source pill and the live rows from the
	/// current box values.
	/// </summary>
	private void ResolvePricingTab()
	{
		AtTheCounterTitle = Localiser.Text(ProductsPageStringKeys.PricingCounterTitle);
		NeedsPermissionText = Localiser.Text(ProductsPageStringKeys.PricingNeedsPermission);
		SalesTaxLabel = Localiser.Text(ProductsPageStringKeys.PricingSalesTaxLabel);
		LiveTag = Localiser.Text(ProductsPageStringKeys.PricingLiveTag);
		PrintedHint = Localiser.Text(ProductsPageStringKeys.PricingPrintedHint);
		MrpLabel = Localiser.Text(ProductsPageStringKeys.PricingMrpLabel);
		MrpHint = Localiser.Text(ProductsPageStringKeys.PricingMrpHint);
		OptionalPrompt = Localiser.Text(ProductsPageStringKeys.PricingOptionalPrompt);
		PricingMarkupLabel = Localiser.Text(ProductsPageStringKeys.PricingMarkupLabel);
		WorkedOutTag = Localiser.Text(ProductsPageStringKeys.PricingWorkedOut);
		CostPrompt = Localiser.Text(ProductsPageStringKeys.PricingCostPrompt);
		MarkupPrompt = Localiser.Text(ProductsPageStringKeys.PricingMarkupPrompt);
		EarnTitle = Localiser.Text(ProductsPageStringKeys.PricingEarnTitle);
		EarnIdleText = Localiser.Text(ProductsPageStringKeys.PricingEarnIdle);

		ResolveTaxSource();
		RebuildLive();
	}

	/// <summary>
	/// Clears the worked-out marker, the tax refusal and the MRP save error, but only the
	/// worked-out indicators are re-notified here.
	/// </summary>
	private void PricingOpened()
	{
		workedOut = WorkedOut.None;
		taxRefusal = TaxRefusal.None;
		mrpSaveError = string.Empty;
		NotifyWorkedOut();
	}

	// Pack rows move the per-count minimum straight away; the stored cost and its check wait for Save.
	private void PacksMovedPricing()
	{
		// The rows are rebuilt before anything is notified so bound readers see new values; the
		// hint and label properties are raised here because NotifyPricingLive does not include
		// them.
		RebuildLive();
		NotifyPricingLive();
		Notify(nameof(PricingPriceHint));
		Notify(nameof(PricingMinPriceLabel));
		Notify(nameof(PricingMinPriceHint));
		Notify(nameof(PricingCostLabel));
		Notify(nameof(PricingCostHint));
		Notify(nameof(TaxTickSentence));
	}

	/// <summary>
	/// A new product has no stored group, so SeedTaxBox falls back to the category's group.
	/// </summary>
	private void OpenTaxForNewProduct()
	{
		storedTaxGroup = null;
		taxTouched = false;
		taxDirty = false;
		workedOut = WorkedOut.None;
		SeedTaxBox();
	}

	/// <summary>
	/// SeedTaxBox prefers this stored group only when editing is already set, so editing must be
	/// assigned before this call.
	/// </summary>
	private void OpenTaxForExistingProduct(Guid? stored)
	{
		storedTaxGroup = stored;
		taxTouched = false;
		taxDirty = false;
		workedOut = WorkedOut.None;
		SeedTaxBox();
	}

	// When editing, the stored group wins over the category's whenever one is stored.
	private void SeedTaxBox()
	{
		// For an existing product with no stored group, this still falls back to the category's
		// group.
		var group = editing is not null ? storedTaxGroup ?? taxRates.CategoryGroup(Category.Uid) : taxRates.CategoryGroup(Category.Uid);
		var rate = taxRates.RateOf(group);

		// No rate leaves the box blank rather than showing zero.
		taxRate = rate is { } percentage ? ProductPricingMath.PercentText(percentage.Percent) : string.Empty;
		// True when there is no rate or the rate is plain; false only for a non-null rate whose
		// IsPlain is false.
		taxGroupPlain = rate is not { IsPlain: false };
	}

	private void CategoryChosen(Guid? previous, Guid? next)
	{
		// Setup and re-picking the same category leave the tax box and the pill untouched.
		if (opening || previous == next)
		{
			return;
		}

		var previousRate = CategoryRate(previous);
		var nextRate = CategoryRate(next);

		// The box follows the new category when it still holds the old category's rate (both sides
		// missing counts as equal), or for a new product whose tax box was never touched. For
		// example, a box reading 12.5 under an old category rate of 12.5 is replaced, while a
		// typed 5 on an existing product is kept.
		if (SamePercent(ReadBoxPercent(), previousRate) || (editing is null && !taxTouched))
		{
			var group = taxRates.CategoryGroup(next);
			var rate = taxRates.RateOf(group);

			taxRate = nextRate is { } percentage ? ProductPricingMath.PercentText(percentage) : string.Empty;
			taxGroupPlain = rate is not { IsPlain: false };
			// Resetting taxTouched lets a later category change replace the box again, and
			// taxDirty flags the tax as changed.
			taxTouched = false;
			taxDirty = true;

			// A new rate changes the markup base when the price includes tax, so markup is
			// re-derived and the previews are rebuilt.
			PricingBoxEdited(PricingBox.Tax);
		}

		// This runs even when the box is kept, because the comparison with the new category's rate
		// can flip the pill.
		ResolveTaxSource();
		NotifyTaxSource();
		Notify(nameof(TaxRate));
		Notify(nameof(TaxRateReadOnly));
	}

	/// <summary>
	/// Returns null both for no category and for a category whose group has no rate.
	/// </summary>
	private decimal? CategoryRate(Guid? categoryUid) =>
		!categoryUid.HasValue ? null : taxRates.RateOf(taxRates.CategoryGroup(categoryUid)) is { } rate ? rate.Percent : null;

	/// <summary>
	/// Returns null for a blank or unreadable box.
	/// </summary>
	private decimal? ReadBoxPercent() =>
		ProductPricingMath.TryReadPercent(taxRate, out var percent) ? percent : null;

	/// <summary>
	/// Two nulls are equal; a null never equals a number.
	/// </summary>
	private static bool SamePercent(decimal? left, decimal? right) =>
		left is null && right is null ? true : left is not null && right is not null && left == right;

	// Percent boxes legitimately hold several spellings of one number (`12.5` / `12.50`).
	private static bool SamePercentText(string left, string right)
	{
		// Blank only matches blank. Otherwise both sides must parse, so 12.5 equals 12.50, while
		// unreadable text never matches, not even itself.
		var leftBlank = left.Trim().Length == 0;
		var rightBlank = right.Trim().Length == 0;

		return leftBlank || rightBlank
			? leftBlank && rightBlank
			: ProductPricingMath.TryReadPercent(left, out var leftRate)
				&& ProductPricingMath.TryReadPercent(right, out var rightRate)
				&& leftRate == rightRate;
	}

	private void ResolveTaxSource()
	{
		// All four fields are cleared first so each return path leaves only what it set.
		taxSourcePill = string.Empty;
		taxSourceName = string.Empty;
		taxUseCategory = string.Empty;
		taxSourceNote = string.Empty;

		// A mixed group shows only the several-rates note, with no pill or category action.
		if (!taxGroupPlain)
		{
			taxSourceNote = Localiser.Text(ProductsPageStringKeys.PricingTaxSeveral);
			return;
		}

		// Without a category there is no source to show.
		if (Category.Uid is not Guid categoryUid)
		{
			return;
		}

		var categoryPercent = CategoryRate(categoryUid);

		// When the category has no rate, the note appears only if the box is blank as well.
		if (categoryPercent is null)
		{
			if (taxRate.Trim().Length == 0)
			{
				taxSourceNote = Localiser.Text(ProductsPageStringKeys.PricingTaxCategoryNone);
			}

			return;
		}

		var path = CategoryFullName(categoryUid);

		// A match shows the from-category pill with the path. Any other value shows the changed
		// pill plus an offer to restore the category rate, formatted with two decimals.
		if (ProductPricingMath.TryReadPercent(taxRate, out var taxOnBox) && taxOnBox == categoryPercent)
		{
			taxSourcePill = Localiser.Text(ProductsPageStringKeys.PricingTaxFromCategory);
			taxSourceName = path;
		}
		else
		{
			taxSourcePill = Localiser.Text(ProductsPageStringKeys.PricingTaxChanged);
			taxUseCategory = Localiser.Text(ProductsPageStringKeys.PricingTaxUseCategory, PricingArgs(
				("category", path),
				("rate", Formatter.Number(categoryPercent.Value, 2))));
		}
	}

	private string CategoryFullName(Guid categoryUid)
	{
		// A category missing from references falls back to the bound Category name, or to empty.
		var category = references.Categories.FirstOrDefault(each => each.Uid == categoryUid);

		if (category is null)
		{
			return Category.Name ?? string.Empty;
		}

		// Two levels at most: the category and its parent.
		if (category.ParentUid is { } parentUid && references.Categories.FirstOrDefault(each => each.Uid == parentUid) is { } parent)
		{
			return Localiser.Text(ProductsPageStringKeys.PricingCategoryPath, PricingArgs(
				("parent", parent.Name),
				("category", category.Name)));
		}

		// Reached when there is no parent or the parent is not in references.
		return category.Name;
	}

	private void NotifyTaxSource()
	{
		Notify(nameof(TaxSourcePill));
		Notify(nameof(TaxSourceTone));
		Notify(nameof(ShowsTaxSourcePill));
		Notify(nameof(TaxSourceName));
		Notify(nameof(ShowsTaxSourceName));
		Notify(nameof(TaxUseCategoryLabel));
		Notify(nameof(ShowsTaxUseCategory));
		Notify(nameof(TaxSourceNote));
		Notify(nameof(ShowsTaxSourceNote));
	}

	/// <summary>
	/// The box must parse as well; a blank or unreadable rate means markup is taken on the full
	/// price.
	/// </summary>
	private bool MarkupIsOnNet() => priceIncludesTax && ProductPricingMath.TryReadPercent(taxRate, out _);

	// The number the two selectors divide the price by.
	private Money? PricingBase() => TypedMoney(Price);

	// Markup and cost count on the price without its tax when the price holds it.
	private Money? MarkupBase() => PricingBase() is { } price && MarkupIsOnNet() && ProductPricingMath.TryReadPercent(taxRate, out var percent)
		? ProductPricingMath.Included(price, percent).Net
		: PricingBase();

	/// <summary>
	/// Returns at once during setup or while a derived value is being written, so that write does
	/// not set off another derivation.
	/// </summary>
	private void PricingBoxEdited(PricingBox box)
	{
		if (opening || deriving)
		{
			return;
		}

		// Without permission to see cost nothing is derived, but the previews are still rebuilt.
		if (CanSeeCost)
		{
			switch (box)
			{
				case PricingBox.Cost:
					CostTyped();
					break;
				case PricingBox.Markup:
					MarkupTyped();
					break;
				// Price and tax edits treat cost as the fixed side and recompute markup from it.
				default:
					MarkupFromCostWhereThereIsOne();
					break;
			}
		}

		PricingMoved();
	}

	// A keystroke ends the "worked out" claim only when it is in the box carrying it.
	private void CostTyped()
	{
		if (workedOut == WorkedOut.Cost)
		{
			workedOut = WorkedOut.None;
		}

		// A blank cost derives nothing.
		if (cost.Trim().Length == 0)
		{
			// The boxes derive from one another, and blanking one has to take the worked-out figure in the
			// other with it.
			if (workedOut == WorkedOut.Markup)
			{
				WriteDerivedMarkup(string.Empty, WorkedOut.None);
			}

			return;
		}

		// Any non-blank cost re-derives markup, replacing whatever markup was there.
		MarkupFromCostWhereThereIsOne();
	}

	private void MarkupFromCostWhereThereIsOne()
	{
		// Needs a base price, a readable cost and a cost above zero; otherwise the markup box is
		// left as it is.
		if (MarkupBase() is not { } basePrice || TypedMoney(cost.Trim()) is not { } costPrice || costPrice.ToDecimal() <= 0m)
		{
			return;
		}

		var markupPercentage = ProductPricingMath.MarkupOf(basePrice, costPrice);

		// When MarkupOf yields no value, the markup box is blanked and no worked-out tag stays.
		WriteDerivedMarkup(
			markupPercentage is { } percentage ? ProductPricingMath.MarkupText(percentage) : string.Empty,
			markupPercentage is null ? WorkedOut.None : WorkedOut.Markup);
	}

	private void MarkupTyped()
	{
		if (workedOut == WorkedOut.Markup)
		{
			workedOut = WorkedOut.None;
		}

		// Mirrors CostTyped: clearing markup also clears a cost that was worked out from it.
		if (markup.Trim().Length == 0)
		{
			if (workedOut == WorkedOut.Cost)
			{
				WriteDerivedCost(string.Empty, WorkedOut.None);
			}

			return;
		}

		// A markup with a sign or one that fails to parse, a missing price, or a null from CostOf
		// leaves the cost box unchanged.
		if (MarkupBase() is not { } basePrice || !TryReadAmount(markup, out var markupPercentage) || ProductPricingMath.CostOf(basePrice, markupPercentage, currency) is not { } costPrice)
		{
			return;
		}

		// The cost is written in editable form and tagged so the view marks it as worked out.
		WriteDerivedCost(Formatter.Editable(costPrice), WorkedOut.Cost);
	}

	private void WriteDerivedMarkup(string text, WorkedOut tag)
	{
		// The flag is reset in finally, and notifications go out only after it is cleared.
		deriving = true;
		try
		{
			markup = text;
			workedOut = tag;
		}
		finally
		{
			deriving = false;
		}

		Notify(nameof(Markup));
		NotifyWorkedOut();
	}

	/// <summary>
	/// Same pattern as WriteDerivedMarkup, applied to the cost box.
	/// </summary>
	private void WriteDerivedCost(string text, WorkedOut tag)
	{
		deriving = true;
		try
		{
			cost = text;
			workedOut = tag;
		}
		finally
		{
			deriving = false;
		}

		Notify(nameof(Cost));
		NotifyWorkedOut();
	}

	private void NotifyWorkedOut()
	{
		Notify(nameof(ShowsCostWorkedOut));
		Notify(nameof(ShowsMarkupWorkedOut));
	}

	// `CultureInfo.InvariantCulture`: the decimal separator is a point whatever the machine's culture,
	// and no sign is accepted.
	private static bool TryReadAmount(string text, out decimal value) =>
		decimal.TryParse(
			text,
			NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
			CultureInfo.InvariantCulture,
			out value) && value >= 0m;

	private void PricingMoved()
	{
		// Rebuilds run before notifications so listeners read fresh rows.
		RebuildLive();
		NotifyPricingLive();
	}

	private void RebuildLive()
	{
		RebuildTaxLive();
		RebuildEarn();
		RebuildGroupPrices();
	}

	private void RebuildGroupPrices()
	{
		// With no pack group lines, GroupPrices is left as it is rather than cleared.
		if (packGroupLines.Count == 0)
		{
			return;
		}

		var basePrice = TypedMoney(Price);
		// A minimum price typed by someone who can see cost overrides the floor derived from the
		// packs.
		var floor = CanSeeCost && TryReadMinPrice(out var typedFloor) ? typedFloor : packFloorPerUnit;

		var taxPercent = ProductPricingMath.TryReadPercent(taxRate, out var tax) ? tax : (decimal?)null;

		// Rows are cleared and rebuilt in the order of packGroupLines.
		GroupPrices.Clear();

		foreach (var fixedLine in packGroupLines)
		{
			var priced = LiveGroupPrice(fixedLine, basePrice, floor);
			var price = priced.Price;
			var held = priced.Held;
			// The reason is recomputed from the live held result so the sentence matches the
			// figure.
			var reason = GroupReason(fixedLine with { Reason = HeldReason(fixedLine, held) });

			// A line with no price still gets a row, showing the no-price text.
			if (price is not { } heldPrice)
			{
				GroupPrices.Add(new ProductGroupPriceRowViewModel(
					fixedLine.GroupName,
					Localiser.Text(ProductsPageStringKeys.NoPrice),
					reason,
					held));
				continue;
			}

			// A price that excludes tax shows what the customer pays with the tax added on top.
			if (!priceIncludesTax && taxPercent is { } percent && percent > 0m)
			{
				// The row shows the gross figure, and the reason carries the net price and the tax
				// that make it up.
				var (owedTax, gross) = ProductPricingMath.AddedOnTop(heldPrice, percent);
				reason = Localiser.Text(ProductsPageStringKeys.GroupWithTax, PricingArgs(
					("reason", reason),
					("price", Formatter.AmountPlain(heldPrice)),
					("tax", Formatter.AmountPlain(owedTax))));
				heldPrice = gross;
			}

			GroupPrices.Add(new ProductGroupPriceRowViewModel(fixedLine.GroupName, Formatter.AmountPlain(heldPrice), reason, held));
		}
	}

	// A live pass runs on figures still being typed, so a percentage out of range is not a discount yet
	// and the typed price stands.
	private (Money? Price, bool Held) LiveGroupPrice(ProductGroupPriceLine line, Money? typed, Money? floor)
	{
		if (typed is not { } basePrice)
		{
			// With no typed price, the stored line price and its stored held state stand.
			return (line.Price, line.Reason == ProductGroupPriceReason.HeldAtMinimum);
		}

		// Guid.Empty marks a line that takes the typed price unchanged.
		if (line.GroupUid == Guid.Empty)
		{
			return (basePrice, false);
		}

		// An explicit group price ignores the typed price.
		if (line.Reason == ProductGroupPriceReason.SetForGroup)
		{
			return (line.Price, false);
		}

		// The percentage is scaled by a million and rounded away from zero, so 0.125 becomes
		// 125,000 and 1.5 becomes 1,500,000.
		var thousandths = decimal.Round((line.Percentage ?? 0m) * 1_000_000m, MidpointRounding.AwayFromZero);

		// A null, zero or over-range scale (below 1 or above 1,000,000), or a prohibited discount,
		// leaves the typed price unheld.
		if (DiscountProhibited || thousandths < 1m || thousandths > 1_000_000m)
		{
			return (basePrice, false);
		}

		try
		{
			// Priced for a quantity of one with half-up rounding; the floor can hold the result at
			// the minimum.
			return TalroVia.Application.Catalog.PackPricing.PriceForGroup(
				basePrice,
				TalroVia.Domain.Sales.CustomerGroupDiscount.Of(line.GroupUid, line.GroupName, (long)thousandths),
				floor,
				1L,
				RoundingMode.RoundHalfUp);
		}
		catch (OverflowException)
		{
			// An overflow falls back to the typed price rather than failing the live pass.
			return (basePrice, false);
		}
	}

	// A half the sale stops giving up (or starts giving up) shows the reason it actually has, so the
	// figure in the row and the sentence under it cannot tell two different stories.
	private static ProductGroupPriceReason HeldReason(ProductGroupPriceLine line, bool held) =>
		!held ? line.Reason == ProductGroupPriceReason.HeldAtMinimum ? ProductGroupPriceReason.GroupPercentage : line.Reason : ProductGroupPriceReason.HeldAtMinimum;

	private void NotifyPricingLive()
	{
		Notify(nameof(TaxLiveTitle));
		Notify(nameof(TaxLiveRows));
		Notify(nameof(ShowsTaxLive));
		Notify(nameof(TaxLiveNote));
		Notify(nameof(ShowsTaxLiveNote));
		Notify(nameof(TaxTickSentence));
		Notify(nameof(ShowsTaxOwedNotice));
		Notify(nameof(MrpDiscountNotice));
		Notify(nameof(ShowsMrpDiscountNotice));
		Notify(nameof(EarnRows));
		Notify(nameof(ShowsEarnLive));
		Notify(nameof(ShowsEarnIdle));
		Notify(nameof(PricingMarkupHint));
		Notify(nameof(PricingPriceMessage));
	}

	private void RebuildTaxLive()
	{
		// Title, note and rows are reset first so every early return leaves a consistent state.
		taxLiveRows = new List<PricingLiveRow>();
		taxLiveNote = string.Empty;
		taxLiveTitle = Localiser.Text(ProductsPageStringKeys.PricingTaxLiveTitle);

		if (taxRate.Trim().Length == 0)
		{
			// A blank box still explains whether the counter would apply its default tax.
			taxLiveNote = Localiser.Text(CounterWouldTax() ? ProductsPageStringKeys.PricingDefaultTaxAdded : ProductsPageStringKeys.PricingNoTaxAdded);
			return;
		}

		// An unreadable rate or a missing price leaves no rows and no note.
		if (!ProductPricingMath.TryReadPercent(taxRate, out var percent) || PricingBase() is not { } price)
		{
			return;
		}

		var rate = Formatter.Number(percent, 2);

		// With priced packs, two blocks appear, one for a single unit and one for the largest
		// priced pack, each built by AddLineTax.
		if (packedPricing && LargestPricedPack() is { } largest)
		{
			var (pack, count, packPrice) = largest;
			var unit = BaseUnitSingular;
			var packName = UnitWords(pack.UnitCode, one: false);
			taxLiveTitle = Localiser.Text(ProductsPageStringKeys.PricingTaxLivePackTitle, PricingArgs(("unit", unit), ("pack", packName)));

			var lines = new List<PricingLiveRow>();
			AddLineTax(lines, Localiser.Text(ProductsPageStringKeys.PricingPackPiecePays, PricingArgs(("unit", unit))), price, percent, rate, ruleAbove: false);
			AddLineTax(lines, Localiser.Text(ProductsPageStringKeys.PricingPackPays, PricingArgs(("pack", packName), ("count", Formatter.Count(count)))), packPrice, percent, rate, ruleAbove: true);
			taxLiveRows = lines;
			return;
		}

		// Included tax shows the gross amount first, then the tax inside it and the net remainder.
		if (priceIncludesTax)
		{
			var components = ProductPricingMath.Included(price, percent);
			taxLiveRows = new List<PricingLiveRow>
			{
				new(Localiser.Text(ProductsPageStringKeys.PricingCustomerPays), Formatter.Amount(components.Gross), IsStrong: true, HasRuleAbove: false),
				new(Localiser.Text(ProductsPageStringKeys.PricingOfWhichTax, PricingArgs(("rate", rate))), Formatter.Amount(components.Tax), IsStrong: false, HasRuleAbove: false),
				new(Localiser.Text(ProductsPageStringKeys.PricingPriceWithoutTax), Formatter.Amount(components.Net), IsStrong: false, HasRuleAbove: false),
			};
			return;
		}

		// Tax on top shows the price, then the tax, then the customer total under a rule.
		var (tax, customerPays) = ProductPricingMath.AddedOnTop(price, percent);
		taxLiveRows = new List<PricingLiveRow>
		{
			new(Localiser.Text(ProductsPageStringKeys.PricingPriceRow), Formatter.Amount(price), IsStrong: false, HasRuleAbove: false),
			new(Localiser.Text(ProductsPageStringKeys.PricingTaxOnTop, PricingArgs(("rate", rate))), Formatter.Amount(tax), IsStrong: false, HasRuleAbove: false),
			new(Localiser.Text(ProductsPageStringKeys.PricingCustomerPays), Formatter.Amount(customerPays), IsStrong: true, HasRuleAbove: true),
		};
	}

	/// <summary>
	/// Each block leads with what the customer pays and adds the tax line; unlike the single-price
	/// view, no net row is shown.
	/// </summary>
	private void AddLineTax(List<PricingLiveRow> lines, string headline, Money price, decimal percent, string rate, bool ruleAbove)
	{
		if (priceIncludesTax)
		{
			var components = ProductPricingMath.Included(price, percent);
			lines.Add(new(headline, Formatter.Amount(components.Gross), IsStrong: true, ruleAbove));
			lines.Add(new(Localiser.Text(ProductsPageStringKeys.PricingOfWhichTax, PricingArgs(("rate", rate))), Formatter.Amount(components.Tax), IsStrong: false, HasRuleAbove: false));
		}
		else
		{
			var (tax, customerPays) = ProductPricingMath.AddedOnTop(price, percent);
			lines.Add(new(headline, Formatter.Amount(customerPays), IsStrong: true, ruleAbove));
			lines.Add(new(Localiser.Text(ProductsPageStringKeys.PricingTaxOnTop, PricingArgs(("rate", rate))), Formatter.Amount(tax), IsStrong: false, HasRuleAbove: false));
		}
	}

	// The live pack with the largest count above one that has a price typed for it.
	private (PackRowViewModel, long, Money)? LargestPricedPack()
	{
		(PackRowViewModel, long, Money)? largest = null;

		// Archived rows, rows without a unit, and factors that are missing or not above one are
		// skipped.
		foreach (var row in PackRows)
		{
			if (row.IsMarkedArchived || row.UnitCode.Length == 0 || row.Factor is not > 1)
			{
				continue;
			}

			// Unpriced packs are skipped, and a tie keeps the first pack found; with priced
			// factors 6 and 12, the 12 wins.
			if (TypedPackPrice(row) is not { } packPrice || (largest is not null && row.Factor.Value <= largest.Value.Item2))
			{
				continue;
			}

			largest = (row, row.Factor.Value, packPrice);
		}

		return largest;
	}

	// Asks the counter's own rule whether a product with no rate of its own is still taxed.
	private bool CounterWouldTax()
	{
		// Probes with 100 in the current currency, no rate and the current category. It is false
		// when splitPrice is null or the split returns zero tax.
		return splitPrice?.Invoke(null, Category.Uid, Money.FromDecimal(100m, currency)) is { } components && !components.Tax.IsZero;
	}
}
