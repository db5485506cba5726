/*
 * Turns loaded alert items into display lines, one per item, shaped by the alert's id. Compose
 * checks its arguments and loops over the items. For each item, Line chooses a layout that fills a
 * heading, a second text, a figure, a note and, for some layouts, a danger flag. LeftWords and
 * ExpiryText build the notes for device-completion and expiry alerts, and Pair wraps a single
 * placeholder value for the localiser. today feeds only the expiry day counts, and now feeds only
 * the supplier due check.
 */
using TalroVia.Application.Alerts;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Expands loaded alert items into display lines.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public static class AlertItemLines
{
	/// <summary>Builds the display lines for loaded items.</summary>
	public static IReadOnlyList<AlertItemLineViewModel> Compose(
		AlertDefinition definition,
		IReadOnlyList<AlertItem> items,
		ILocaliser localiser,
		IValueFormatter formatter,
		DateOnly today,
		DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(formatter);
		// A null or empty list returns an empty result before definition is read, so definition is
		// only dereferenced when at least one item exists.
		if (items is null || items.Count == 0)
		{
			return [];
		}

		var lines = new List<AlertItemLineViewModel>(items.Count);
		foreach (var item in items)
		{
			lines.Add(Line(definition.Id, item, localiser, formatter, today, now));
		}

		return lines;
	}

	/// <summary>Builds one item's two lines.</summary>
	private static AlertItemLineViewModel Line(
		string alertId,
		AlertItem item,
		ILocaliser localiser,
		IValueFormatter formatter,
		DateOnly today,
		DateTimeOffset now)
	{
		// Blank or whitespace-only names fall back to the localised unnamed text, so the heading
		// is never empty except through that text.
		var name = string.IsNullOrWhiteSpace(item.Name)
			? localiser.Text(AlertCentreStringKeys.ItemUnnamed)
			: item.Name;
		switch (alertId)
		{
			case AlertCentreIds.LowStock:
			case AlertCentreIds.OutOfStock:
				// Both stock alerts show remaining and minimum quantities when present, but only
				// out-of-stock lines are flagged as danger.
				return new AlertItemLineViewModel(
					name,
					string.Empty,
					item.Quantity is { } left
						? localiser.Text(AlertCentreStringKeys.ItemLeft, Pair("quantity", formatter.Quantity(left)))
						: string.Empty,
					item.Minimum is { } minimum
						? localiser.Text(AlertCentreStringKeys.ItemMinimum, Pair("quantity", formatter.Quantity(minimum)))
						: string.Empty,
					alertId == AlertCentreIds.OutOfStock);
			case AlertCentreIds.NegativeStock:
				// Negative stock shows the bare formatted quantity without a label and is always
				// flagged as danger.
				return new AlertItemLineViewModel(
					name,
					string.Empty,
					item.Quantity is { } below ? formatter.Quantity(below) : string.Empty,
					string.Empty,
					IsDanger: true);
			case AlertCentreIds.SupplierPaymentsDue:
				// The line is flagged when the due moment is earlier than now; an item with no due
				// moment is never flagged.
				return new AlertItemLineViewModel(
					name,
					item.Reference.Length > 0
						? localiser.Text(AlertCentreStringKeys.ItemBill, Pair("number", item.Reference))
						: string.Empty,
					item.Amount is { } owed ? formatter.Amount(owed) : string.Empty,
					item.When is { } due ? localiser.Text(AlertCentreStringKeys.ItemDue, Pair("date", formatter.DateOf(due))) : string.Empty,
					item.When is { } dueDate && dueDate < now);
			case AlertCentreIds.HeldOrderStale:
				// This layout passes no danger flag, so the record's default applies.
				return new AlertItemLineViewModel(
					name,
					item.Reference,
					item.Amount is { } value ? formatter.Amount(value) : string.Empty,
					item.When is { } held
						? localiser.Text(AlertCentreStringKeys.ItemHeld, Pair("when", formatter.DateAndTime(held)))
						: string.Empty);
			case AlertCentreIds.ExpiredProducts:
			case AlertCentreIds.ExpiringProducts:
				// Expired batches are always flagged, and expiring ones never are, whatever the
				// day count.
				return new AlertItemLineViewModel(
					name,
					item.Reference.Length > 0
						? localiser.Text(AlertCentreStringKeys.ItemBatch, Pair("batch", item.Reference))
						: string.Empty,
					item.Quantity is { } units ? formatter.Quantity(units) : string.Empty,
					item.Date is { } expiry ? ExpiryText(alertId, expiry, today, localiser, formatter) : string.Empty,
					alertId == AlertCentreIds.ExpiredProducts);
			case AlertCentreIds.OverdueCustomerPayments:
				// Plural receives the raw day count to choose the wording, while the placeholder
				// gets the formatted count.
				return new AlertItemLineViewModel(
					name,
					string.Empty,
					item.Amount is { } unpaid ? formatter.Amount(unpaid) : string.Empty,
					item.Days is { } late
						? localiser.Plural(AlertCentreStringKeys.ItemLate, late, Pair("count", formatter.Count(late)))
						: string.Empty,
					IsDanger: true);
			case AlertCentreIds.DevicesToComplete:
				// Product items get their name wrapped in the product text and drop the reference;
				// other items keep the plain name and reference.
				return new AlertItemLineViewModel(
					item.IsProduct
						? localiser.Text(AlertCentreStringKeys.ItemProduct, Pair("name", name))
						: name,
					item.IsProduct ? string.Empty : item.Reference,
					LeftWords(item, localiser),
					string.Empty);
			case AlertCentreIds.AccountBelowZero:
				return new AlertItemLineViewModel(
					name,
					string.Empty,
					item.Amount is { } balance ? formatter.Amount(balance) : string.Empty,
					string.Empty,
					IsDanger: true);
			case AlertCentreIds.RegisterLeftOpen:
				// The opening time replaces the name as the heading; the name is only used when no
				// time is loaded.
				return new AlertItemLineViewModel(
					item.When is { } opened
						? localiser.Text(AlertCentreStringKeys.ItemOpened, Pair("time", formatter.DateAndTime(opened)))
						: name,
					string.Empty,
					string.Empty,
					string.Empty);
			default:
				// Unrecognised alert ids fall back to name, reference and amount.
				return new AlertItemLineViewModel(
					name,
					item.Reference,
					item.Amount is { } total ? formatter.Amount(total) : string.Empty,
					string.Empty);
		}
	}

	/// <summary>Names what a device still lacks.</summary>
	private static string LeftWords(AlertItem item, ILocaliser localiser)
	{
		var words = new List<string>();
		// Price is listed once if either the device or the product lacks it, and the words always
		// follow the order price, category, tax.
		if (item.DeviceLeft.HasFlag(TalroVia.Domain.Inventory.DeviceGaps.Price)
			|| item.ProductLeft.HasFlag(TalroVia.Domain.Catalog.ProductGaps.Price))
		{
			words.Add(localiser.Text(AlertCentreStringKeys.ItemLeftPrice));
		}

		if (item.ProductLeft.HasFlag(TalroVia.Domain.Catalog.ProductGaps.Category))
		{
			words.Add(localiser.Text(AlertCentreStringKeys.ItemLeftCategory));
		}

		if (item.ProductLeft.HasFlag(TalroVia.Domain.Catalog.ProductGaps.SalesTax))
		{
			words.Add(localiser.Text(AlertCentreStringKeys.ItemLeftTax));
		}

		// When nothing is missing, the list is empty and the result is an empty string.
		return string.Join(localiser.Text(AlertCentreStringKeys.ItemLeftSeparator), words);
	}

	/// <summary>The expiry line for a batch.</summary>
	private static string ExpiryText(
		string alertId,
		DateOnly expiry,
		DateOnly today,
		ILocaliser localiser,
		IValueFormatter formatter)
	{
		// The result is positive for future dates and negative for past ones, for example expiry
		// on the 12th with today the 10th gives 2, and expiry on the 8th gives -2.
		var days = expiry.DayNumber - today.DayNumber;
		var on = formatter.BusinessDate(expiry);
		// Expired alerts always use the expired wording; Max clamps a future date under that alert
		// to 0 days, so days 3 gives gone 0.
		if (alertId == AlertCentreIds.ExpiredProducts || days < 0)
		{
			var gone = Math.Max(0, -days);
			return localiser.Plural(
				AlertCentreStringKeys.ItemExpired,
				gone,
				new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["date"] = on,
					["count"] = formatter.Count(gone),
				});
		}

		// For an expiring batch, a difference of exactly zero gets the separate expires-today text
		// instead of a plural count.
		if (days == 0)
		{
			return localiser.Text(AlertCentreStringKeys.ItemExpiresToday, Pair("date", on));
		}

		return localiser.Plural(AlertCentreStringKeys.ItemExpires, days, new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["date"] = on,
			["count"] = formatter.Count(days),
		});
	}

	/// <summary>A one-entry replacement map.</summary>
	private static Dictionary<string, string> Pair(string name, string value) =>
		new(StringComparer.Ordinal) { [name] = value };
}
