namespace TalroVia.Presentation.Suppliers;

using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using BalanceDirection = TalroVia.Domain.Customers.BalanceDirection;

/// <summary>The single place that reads and writes what the shop owes its suppliers, so the
/// dashboard's supplier tiles, the supplier page and its tabs agree by construction rather than
/// by convention.
///
/// <list type="bullet">
///   <item><b>The figures are defined once.</b> The late figure is capped at what is owed, and
///   "next 7 days" counts the bills that are not overdue and fall due within
///   <see cref="WeekDays"/> days (or carry no due date); an overdue bill is counted only as late.</item>
///   <item><b>Open bills are read per status.</b> Each status query is bounded by
///   <see cref="BillBound"/>, and voided or settled bills are left out.</item>
/// </list>
///
/// <para>The estate view leaves out the known customer-seller parties, both from the balances and
/// from the open bills.</para>
///
/// <para>Permission: every read is gated on <see cref="Permissions.SupplierViewBalance"/> through
/// <see cref="CanSee"/>; the bill listing, the account ledger and the opening-balance posting
/// also answer with their own guarded verdicts, and a denied listing reads as null. Onward links
/// are offered only for destinations the user may open.</para>
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed class SupplierMoney : ISupplierMoneySlice
{
	/// <summary>The most bills a single status query reads.</summary>
	private const int BillBound = 5000;

	/// <summary>How many recent payments the supplier page's payments tab reads.</summary>
	private const int PaymentsShown = 100;

	/// <summary>How many ledger entries a supplier's account tab reads.</summary>
	private const int AccountShown = 500;

	/// <summary>The "due within the week" window the bills tab labels "soon".</summary>
	private const int WeekDays = 7;

	private readonly ProcurementQueries procurement;
	private readonly IPartyLedgerStore ledger;
	private readonly ILocaliser localiser;

	/// <summary>The current culture's formatter; read per call, so a change of the shop's
	/// culture reaches this slice without rebuilding it.</summary>
	private readonly Func<IValueFormatter> formatter;

	/// <summary>The running clock; per call, because a page that read it once at construction
	/// would present last night's "next 7 days" all day.</summary>
	private readonly Func<DateTimeOffset> now;

	/// <summary>Which business day an instant lands on, in the shop's own zone.</summary>
	private readonly Func<DateTimeOffset, DateOnly> dayOf;

	/// <summary>Whether the signed-in user may open a destination; rows link onward only where
	/// it holds.</summary>
	private readonly Func<NavigationDestination, bool> canOpen;

	/// <summary>The known customer-seller parties, re-read once per overview. Their balances and
	/// bills are left out of the supplier figures.</summary>
	private readonly Func<IReadOnlySet<Guid>>? customerSellers;

	public SupplierMoney(ProcurementQueries procurement, IPartyLedgerStore ledger, ILocaliser localiser, Func<IValueFormatter> formatter,
		Func<DateTimeOffset> now, Func<DateTimeOffset, DateOnly> dayOf, Func<NavigationDestination, bool> canOpen, Currency currency,
		Func<IReadOnlySet<Guid>>? customerSellers = null)
	{
		this.customerSellers = customerSellers;

		ArgumentNullException.ThrowIfNull(procurement);
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(formatter);
		ArgumentNullException.ThrowIfNull(now);
		ArgumentNullException.ThrowIfNull(dayOf);
		ArgumentNullException.ThrowIfNull(canOpen);

		this.procurement = procurement;
		this.ledger = ledger;
		this.localiser = localiser;
		this.formatter = formatter;
		this.now = now;
		this.dayOf = dayOf;
		this.canOpen = canOpen;
		this.currency = currency;
	}

	/// <summary>The shop currency the zero totals this slice builds are in; injected from the host.</summary>
	private readonly Currency currency;

	/// <summary>Whether the user may read supplier balances.</summary>
	public bool CanSee(UserActor who)
	{
		ArgumentNullException.ThrowIfNull(who);
		return who.Permissions.Has(Permissions.SupplierViewBalance);
	}

	/// <summary>The dashboard's supplier-credit estate view: totals, counts and the week ahead.
	/// Null when denied.</summary>
	public async Task<SupplierMoneyOverview?> ReadOverviewAsync(UserActor who, int supplierCount,
		CancellationToken cancellationToken)
	{
		if (!CanSee(who))
		{
			return null;
		}

		// One formatter for the whole estate view.
		var format = formatter();
		var asOf = now();

		// The balances and the customer-seller set are read together off the calling thread. A
		// null customerSellers source means an empty set, so nothing is hidden.
		var (all, hidden) = await Task.Run(
			() => (ledger.OutstandingBalances(int.MaxValue, PartyKind.Supplier), customerSellers?.Invoke() ?? new HashSet<Guid>()),
			cancellationToken).ConfigureAwait(false);
		// Customer-seller parties are dropped from the balances here and from the open bills
		// below, so the tiles and the per-supplier cells count the same parties.
		var balances = all.Where(row => !hidden.Contains(row.PartyUid)).ToList();
		var open = await this.OpenBillsAsync(who, asOf, cancellationToken).ConfigureAwait(false);
		// A denied bill listing leaves visibleOpen null. The balances still build the owe and
		// suppliers-owed tiles, but the owe caption goes blank and the week tile is left out.
		var visibleOpen = open?.Where(bill => !hidden.Contains(bill.Balance.SupplierUid)).ToList();

		var owes = Money.Zero(this.currency);
		var owedTo = 0;
		var owedBy = new Dictionary<Guid, SupplierOwedCell>();
		// Late amounts come from bills and balances come from the ledger, so the two can differ.
		// The late figure is capped below.
		var lateBy = LateBySupplier(visibleOpen, asOf);

		foreach (var (supplier, balance) in balances)
		{
			if (balance.Direction == BalanceDirection.ShopOwes)
			{
				owes += balance.Amount;
				owedTo++;
				var late = string.Empty;
				// A supplier with no overdue bills, or whose overdue bills sum to zero, gets an
				// empty late text rather than "late of 0".
				if (lateBy.TryGetValue(supplier, out var lateAmount) && lateAmount.ScaledUnits > 0)
				{
					// Example: a supplier owed 300 with 450 outstanding on overdue bills shows
					// "late of 300", so the late figure never exceeds the balance.
					var capped = lateAmount > balance.Amount ? balance.Amount : lateAmount;
					late = this.localiser.Text(SuppliersPageStringKeys.LateOf,
						new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = format.AmountPlain(capped) });
				}
				owedBy[supplier] = new SupplierOwedCell(format.AmountPlain(balance.Amount), late, true);
			}
			else if (balance.Direction == BalanceDirection.CustomerOwes)
			{
				owedBy[supplier] = new SupplierOwedCell(
					this.localiser.Text(SuppliersPageStringKeys.BalanceTheyOwe,
						new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = format.AmountPlain(balance.Amount) }),
					string.Empty,
					false);
			}
		}

		var affix = MoneyAffix.From(format);
		var tiles = new List<SummaryTileItem>(3)
		{
			new("owe", this.localiser.Text(SuppliersPageStringKeys.TileOweLabel), format.AmountPlain(owes),
				visibleOpen is null ? string.Empty
					: owedTo == 0 ? this.localiser.Text(SuppliersPageStringKeys.TileOweNone)
					: this.localiser.Plural(SuppliersPageStringKeys.TileOweBills, visibleOpen.Count, CountArg(format, visibleOpen.Count)),
				StatTone.Warn, affix.Text, affix.Before),
			new("suppliers-owed", this.localiser.Text(SuppliersPageStringKeys.TileSuppliersOweLabel), format.Count(owedTo),
				this.localiser.Plural(SuppliersPageStringKeys.TileSuppliersOweOf, supplierCount, CountArg(format, supplierCount)), StatTone.Neutral),
		};

		if (visibleOpen is not null)
		{
			var late = Money.Zero(this.currency);
			var week = Money.Zero(this.currency);
			var weekHeaded = 0;
			var lateHeaded = 0;

			foreach (var bill in visibleOpen)
			{
				var d = bill.Balance;

				// An overdue bill counts only toward late and is skipped for the week, so no bill
				// is counted twice.
				if (d.DaysOverdue(asOf) > 0)
				{
					late += d.Outstanding;
					lateHeaded++;
					continue;
				}

				// A bill with no due date falls through to the week count. A due date exactly
				// seven days ahead is still inside the window, because only a strictly later date
				// is skipped.
				if (d.DueAtUtc is { } due && dayOf(due).DayNumber - dayOf(asOf).DayNumber > SupplierMoney.WeekDays)
				{
					continue;
				}

				week += d.Outstanding;
				weekHeaded++;
			}

			// The week caption names the late sum and its bills only when there is one, and the tile turns
			// Danger in that case.
			var caption = late.ScaledUnits > 0
				? this.localiser.Plural(SuppliersPageStringKeys.TileWeekLate, lateHeaded, new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["count"] = format.Count(lateHeaded),
					["late"] = format.Amount(late),
				})
				: this.localiser.Plural(SuppliersPageStringKeys.TileWeekBills, weekHeaded, CountArg(format, weekHeaded));
			tiles.Add(new SummaryTileItem("week", this.localiser.Text(SuppliersPageStringKeys.TileWeekLabel), format.AmountPlain(week), caption,
				late.ScaledUnits > 0 ? StatTone.Danger : StatTone.Neutral, affix.Text, affix.Before));
		}

		// owedTo is returned with the tiles so callers use the same count as the tile, not a
		// second count of their own.
		return new SupplierMoneyOverview(tiles, owedBy, owedTo);
	}

	/// <summary>The page's own read: sentence, class of the sentence, caption, tabs.
	/// Null when the statement is denied; bills/payments empties are a successful "nothing".</summary>
	public async Task<SupplierMoneyPage?> ReadPageAsync(UserActor who, Guid supplierUid, string supplierName,
		CancellationToken cancellationToken)
	{
		if (!CanSee(who))
		{
			return null;
		}

		var format = formatter();
		var asOf = now();
		var balance = await Task.Run(() => ledger.BalanceOf(supplierUid, PartyKind.Supplier), cancellationToken).ConfigureAwait(false);
		// The per-supplier bill listing is gated separately; a denial here nulls the whole page
		// even though the balance was already read.
		var open = await this.OpenBillsAsync(who, asOf, cancellationToken, supplierUid).ConfigureAwait(false);

		if (open is null)
		{
			return null;
		}

		var paymentRows = await Task.Run(() => procurement.Payments.RecentFor(supplierUid, SupplierMoney.PaymentsShown), cancellationToken).ConfigureAwait(false);
		var names = new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = supplierName };
		// A balance the supplier owes the shop is shown as a holding sentence with the amount but
		// marked Clear, so only ShopOwes reads as owed on the page.
		var (sentence, owedLine, direction) = balance.Direction switch
		{
			BalanceDirection.CustomerOwes => (this.localiser.Text(SuppliersPageStringKeys.SentenceHolding,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = supplierName, ["amount"] = format.Amount(balance.Amount) }),
				string.Empty, Views.BalanceDirection.Clear),
			BalanceDirection.ShopOwes => (this.localiser.Text(SuppliersPageStringKeys.SentenceOwe, names), format.AmountPlain(balance.Amount), Views.BalanceDirection.YouOwe),
			_ => (this.localiser.Text(SuppliersPageStringKeys.SentenceSettled, names), string.Empty, Views.BalanceDirection.Clear),
		};

		return new SupplierMoneyPage(sentence, owedLine, direction,
			balance.Direction == BalanceDirection.ShopOwes ? Caption(open, balance.Amount, asOf, format) : string.Empty,
			BillsTab(open, balance, asOf, format), PaymentsTab(paymentRows, format));
	}

	/// <summary>The account tab for one supplier, newest entry first. Null when denied.</summary>
	public async Task<SupplierTable?> ReadAccountAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken)
	{
		if (!CanSee(who))
		{
			return null;
		}

		var q = await Task.Run(() => procurement.Ledger.InvokeAsync(who, KhataQuery.All(supplierUid, SupplierMoney.AccountShown), cancellationToken), cancellationToken).ConfigureAwait(false);

		// A denied or failed ledger query reads as null, the same as a missing permission, so the
		// tab cannot tell the two apart.
		if (q.Verdict != GuardVerdict.Executed)
		{
			return null;
		}

		var format = formatter();
		var view = q.Result;
		var columns = new[]
		{
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColDate), 120, false, true),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColWhat), 170, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColNumber), 170, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColMore), 150, true, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColLess), 150, true, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.AccountColBalance), 0, true, false),
		};
		var rows = new List<SupplierTableRow>(view.Entries.Count);

		// The ledger comes oldest first; the tab shows the newest first.
		for (var i = view.Entries.Count - 1; i >= 0; i--)
		{
			var line = view.Entries[i];
			var entry = line.Entry;
			rows.Add(new SupplierTableRow(new[]
			{
				new SupplierTableCell(format.DateAndTime(entry.OccurredAtUtc), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted),
				new SupplierTableCell(this.EntryName(entry.EntryType), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted),
				new SupplierTableCell(entry.DocumentNumber, string.Empty,
					entry.DocumentUid is null || Opens(entry.EntryType) is null ? SupplierCellTone.Plain : SupplierCellTone.Link,
					SupplierCellTone.Muted),
				entry.Credit.ScaledUnits > 0 ? new SupplierTableCell(format.AmountPlain(entry.Credit), string.Empty, SupplierCellTone.Owed, SupplierCellTone.Muted) : SupplierTableCell.Empty,
				entry.Debit.ScaledUnits > 0 ? new SupplierTableCell(format.AmountPlain(entry.Debit), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted) : SupplierTableCell.Empty,
				this.BalanceCell(line.BalanceAfter, format),
			}, entry.DocumentUid is { } document ? this.OpenEntry(entry.EntryType, document) : null, entry.OccurredAtUtc));
		}

		var note = this.localiser.Text(SuppliersPageStringKeys.AccountNote);

		// A truncated ledger shows only the newest AccountShown (500) entries, so the oldest
		// balances in the tab are not the opening ones.
		if (view.Truncated)
		{
			note += " " + this.localiser.Text(SuppliersPageStringKeys.AccountTruncated,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = format.Count(SupplierMoney.AccountShown) });
		}

		return new SupplierTable(columns, rows, this.localiser.Text(SuppliersPageStringKeys.AccountEmpty), note);
	}

	/// <summary>Posts a supplier's opening balance and maps the posting's verdict.</summary>
	public async Task<SupplierOpeningResult> PostOpeningBalanceAsync(UserActor who, Guid supplierUid, Money amount, bool shopOwes,
		DateTimeOffset asOfUtc, CancellationToken cancellationToken)
	{
		// This posting has no CanSee check; permission is left entirely to the posting's own
		// guarded verdict.
		var outcome = await Task.Run(
			() => procurement.OpeningBalance.InvokeAsync(who, new SupplierOpeningBalance(supplierUid, amount, shopOwes, asOfUtc), cancellationToken),
			cancellationToken).ConfigureAwait(false);

		return outcome.Verdict switch
		{
			GuardVerdict.Executed => outcome.Result.Verdict == SupplierVerdict.Applied ? SupplierOpeningResult.Applied : SupplierOpeningResult.AlreadySet,
			GuardVerdict.LicenceLocked => SupplierOpeningResult.Locked,
			GuardVerdict.PermissionDenied => SupplierOpeningResult.NotPermitted,
			_ => SupplierOpeningResult.Failed,
		};
	}

	/// <summary>The open bills, of one supplier or of all, newest business day first. Null when
	/// the bill listing is denied.</summary>
	private async Task<IReadOnlyList<ListedBill>?> OpenBillsAsync(UserActor who, DateTimeOffset asOf, CancellationToken cancellationToken,
		Guid? supplierUid = null)
	{
		var open = new List<ListedBill>();

		// Only Unpaid and PartiallyPaid are queried, each bounded by BillBound, so up to 10000
		// bills in all. Statuses are read one at a time and the first denial stops the loop.
		foreach (var status in new[] { BillStatus.Unpaid, BillStatus.PartiallyPaid })
		{
			var query = (supplierUid is { } supplier ? BillQuery.Of(supplier, SupplierMoney.BillBound) : BillQuery.All(SupplierMoney.BillBound)).With(status);
			var outcome = await Task.Run(
				() => procurement.BillList.InvokeAsync(who, new BillQueryRequest(query, asOf), cancellationToken),
				cancellationToken).ConfigureAwait(false);

			if (outcome.Verdict != GuardVerdict.Executed)
			{
				return null;
			}

			// The filters on voided bills and on bills that are not open stay even though the
			// query already names a status.
			open.AddRange(outcome.Result.Rows.Where(bill => bill.Status != BillStatus.Voided && bill.Balance.IsOpen));
		}

		// Sorted by business day, then document number in ordinal order, so the order is stable
		// when two bills share a day.
		return open
			.OrderByDescending(bill => bill.Balance.BusinessDay)
			.ThenByDescending(bill => bill.Balance.DocumentNumber, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>What each supplier's overdue bills still owe, summed per supplier.</summary>
	private static Dictionary<Guid, Money> LateBySupplier(IReadOnlyList<ListedBill>? open, DateTimeOffset asOf)
	{
		var late = new Dictionary<Guid, Money>();

		// A null list, from a denied listing, gives an empty map, so no supplier shows a late
		// figure.
		foreach (var listed in open ?? Array.Empty<ListedBill>())
		{
			if (listed.Balance.DaysOverdue(asOf) > 0)
			{
				var supplier = listed.Balance.SupplierUid;
				late[supplier] = late.TryGetValue(supplier, out var sum) ? sum + listed.Balance.Outstanding : listed.Balance.Outstanding;
			}
		}

		return late;
	}

	/// <summary>The line under the page's sentence: how much is late, and when the next bill falls due.</summary>
	private string Caption(IReadOnlyList<ListedBill> open, Money owes, DateTimeOffset asOf, IValueFormatter format)
	{
		var parts = new List<string>(2);
		// Within one supplier's page the per-supplier sums are added back into one late total.
		var late = LateBySupplier(open, asOf).Values.Aggregate(Money.Zero(this.currency), (sum, each) => sum + each);

		if (late.ScaledUnits > 0)
		{
			var capped = late > owes ? owes : late;
			parts.Add(this.localiser.Text(SuppliersPageStringKeys.CaptionLate,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["late"] = format.Amount(capped) }));
		}

		var today = dayOf(asOf);
		// Only bills not yet overdue count. A bill with no due date, or one due today or earlier
		// in business days, gives 0, so the caption then reads "due today". No bills gives null
		// and leaves out the next-due part.
		var nearest = open
			.Where(listed => listed.Balance.DaysOverdue(asOf) <= 0)
			.Select(listed => listed.Balance.DueAtUtc is { } due ? Math.Max(0, dayOf(due).DayNumber - today.DayNumber) : 0)
			.Select(days => (int?)days)
			.Min();

		if (nearest is { } next)
		{
			parts.Add(next switch
			{
				0 => this.localiser.Text(SuppliersPageStringKeys.CaptionNextToday),
				1 => this.localiser.Text(SuppliersPageStringKeys.CaptionNextTomorrow),
				_ => this.localiser.Plural(SuppliersPageStringKeys.CaptionNextDays, next, CountArg(format, next)),
			});
		}

		// With neither part the caption is an empty string; with both, they are joined by a middle
		// dot.
		return string.Join(" · ", parts);
	}

	/// <summary>The open-bills tab, with a note when the balance owed exceeds what the listed bills owe.</summary>
	private SupplierTab BillsTab(IReadOnlyList<ListedBill> open, LedgerBalance balance, DateTimeOffset asOf, IValueFormatter format)
	{
		var columns = new[]
		{
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColBill), 210, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColDate), 120, false, true),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColDue), 150, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColTotal), 130, true, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColOwe), 150, true, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.BillsColStatus), 0, false, false),
		};
		var today = dayOf(asOf);
		var rows = new List<SupplierTableRow>(open.Count);
		var listedOwed = Money.Zero(this.currency);

		foreach (var listed in open)
		{
			var bill = listed.Balance;
			listedOwed += bill.Outstanding;
			var daysLate = bill.DaysOverdue(asOf);
			var (dueText, dueTone) = this.DueWords(bill, daysLate, today, format);

			rows.Add(new SupplierTableRow(new[]
			{
				new SupplierTableCell(bill.DocumentNumber,
					bill.SupplierBillNumber.Length > 0
						? this.localiser.Text(SuppliersPageStringKeys.BillTheirs,
							new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = bill.SupplierBillNumber })
						: string.Empty,
					SupplierCellTone.Link, SupplierCellTone.Muted),
				new SupplierTableCell(format.BusinessDate(bill.BusinessDay), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted),
				new SupplierTableCell(dueText, string.Empty, dueTone, SupplierCellTone.Muted),
				new SupplierTableCell(format.AmountPlain(bill.Total), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted),
				new SupplierTableCell(format.AmountPlain(bill.Outstanding), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted),
				daysLate > 0
					? new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BillStatusOverdue), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Danger)
					: bill.PaidByPayments.ScaledUnits > 0
						? new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BillStatusPart), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Warn)
						: new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BillStatusUnpaid), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Info),
			}, canOpen(NavigationDestination.PurchasesBills) ? PurchasesIntent.Bill(bill.BillUid) : null,
				new DateTimeOffset(bill.BusinessDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)));
		}

		var note = this.localiser.Text(SuppliersPageStringKeys.BillsNote);
		// When the supplier owes the shop or the balance is settled, owes is zero, so the "other"
		// note never appears.
		var owes = balance.Direction == BalanceDirection.ShopOwes ? balance.Amount : Money.Zero(this.currency);

		// Example: owes 1000, listed bills owe 800 -> the note adds 200 owed outside the listed
		// bills, such as an opening balance or bills past the query bound.
		if (owes > listedOwed)
		{
			note += " " + this.localiser.Text(SuppliersPageStringKeys.BillsNoteOther,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = format.Amount(owes - listedOwed) });
		}

		return new SupplierTab("bills", this.localiser.Text(SuppliersPageStringKeys.TabBills), format.Count(open.Count),
			new SupplierTable(columns, rows, this.localiser.Text(SuppliersPageStringKeys.BillsEmpty), note));
	}

	/// <summary>The due column's words and tone for one bill.</summary>
	private (string Text, SupplierCellTone Tone) DueWords(BillBalance bill, int daysLate, DateOnly today, IValueFormatter format)
	{
		if (daysLate > 0)
		{
			return (this.localiser.Plural(SuppliersPageStringKeys.BillLate, daysLate, CountArg(format, daysLate)), SupplierCellTone.Late);
		}

		// A bill with no due date is shown as due on delivery and toned Soon, in line with the
		// week tile counting it as due this week.
		if (bill.DueAtUtc is not { } due)
		{
			return (this.localiser.Text(SuppliersPageStringKeys.BillDueDelivery), SupplierCellTone.Soon);
		}

		// Days are counted between business days in the shop's zone, not between raw instants, so
		// a bill due late tonight still reads "today".
		var days = dayOf(due).DayNumber - today.DayNumber;

		return days switch
		{
			<= 0 => (this.localiser.Text(SuppliersPageStringKeys.BillDueToday), SupplierCellTone.Soon),
			1 => (this.localiser.Text(SuppliersPageStringKeys.BillDueTomorrow), SupplierCellTone.Soon),
			_ => (this.localiser.Plural(SuppliersPageStringKeys.BillDueIn, days, CountArg(format, days)),
				days <= SupplierMoney.WeekDays ? SupplierCellTone.Soon : SupplierCellTone.Plain),
		};
	}

	/// <summary>The recent-payments tab, newest first.</summary>
	private SupplierTab PaymentsTab(IReadOnlyList<SupplierPaymentSummary> payments, IValueFormatter format)
	{
		var columns = new[]
		{
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.PaymentsColPayment), 210, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.PaymentsColWhen), 200, false, true),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.PaymentsColHow), 170, false, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.PaymentsColAmount), 150, true, false),
			new SupplierTableColumn(this.localiser.Text(SuppliersPageStringKeys.PaymentsColStatus), 0, false, false),
		};
		var rows = new List<SupplierTableRow>(payments.Count);

		// Sorted here rather than trusted to the store order, so the tab is newest first whatever
		// RecentFor returns.
		foreach (var payment in payments.OrderByDescending(each => each.OccurredAtUtc))
		{
			rows.Add(new SupplierTableRow(new[]
			{
				new SupplierTableCell(payment.DocumentNumber, string.Empty, SupplierCellTone.Link, SupplierCellTone.Muted),
				new SupplierTableCell(format.DateAndTime(payment.OccurredAtUtc), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted),
				new SupplierTableCell(payment.IsCredit ? this.localiser.Text(SupplierPaymentsStringKeys.CreditMethod) : payment.MethodName,
					string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted),
				new SupplierTableCell(format.AmountPlain(payment.Amount), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted),
				payment.IsReversal
					? new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.PaymentReversal), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Neutral)
					: payment.IsVoided
						? new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.PaymentVoided), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Danger)
						: SupplierTableCell.Empty,
			}, canOpen(NavigationDestination.PurchasesPayments) ? PurchasesIntent.Payment(payment.PaymentUid) : null, payment.OccurredAtUtc));
		}

		return new SupplierTab("payments", this.localiser.Text(SuppliersPageStringKeys.TabPayments), format.Count(payments.Count),
			new SupplierTable(columns, rows, this.localiser.Text(SuppliersPageStringKeys.PaymentsEmpty), this.localiser.Text(SuppliersPageStringKeys.PaymentsNote)));
	}

	/// <summary>The running-balance cell of an account row.</summary>
	private SupplierTableCell BalanceCell(LedgerBalance balance, IValueFormatter format)
	{
		var amount = new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = format.AmountPlain(balance.Amount) };

		return balance.Direction switch
		{
			BalanceDirection.CustomerOwes => new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BalanceTheyOwe, amount), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted),
			BalanceDirection.ShopOwes => new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BalanceYouOwe, amount), string.Empty, SupplierCellTone.Owed, SupplierCellTone.Muted),
			_ => new SupplierTableCell(this.localiser.Text(SuppliersPageStringKeys.BalanceClear), string.Empty, SupplierCellTone.Muted, SupplierCellTone.Muted),
		};
	}

	/// <summary>The account tab's name for a ledger entry.</summary>
	private string EntryName(LedgerEntryType type) => this.localiser.Text(type switch
	{
		LedgerEntryType.OpeningBalance => SuppliersPageStringKeys.EntryOpening,
		LedgerEntryType.CreditSale => SuppliersPageStringKeys.EntryBill,
		LedgerEntryType.PaymentReceived => SuppliersPageStringKeys.EntryPayment,
		LedgerEntryType.CreditNote or LedgerEntryType.Return => SuppliersPageStringKeys.EntryReturn,
		LedgerEntryType.ManualAdjustment => SuppliersPageStringKeys.EntryCorrection,
		_ => SuppliersPageStringKeys.EntryOther,
	});

	/// <summary>Where a ledger entry's document opens, if anywhere.</summary>
	private static NavigationDestination? Opens(LedgerEntryType type) => type switch
	{
		LedgerEntryType.CreditSale => NavigationDestination.PurchasesBills,
		LedgerEntryType.PaymentReceived => NavigationDestination.PurchasesPayments,
		LedgerEntryType.Return => NavigationDestination.PurchasesReturns,
		_ => null,
	};

	/// <summary>The onward link of a ledger entry's document, when the user may open it.</summary>
	private PurchasesIntent? OpenEntry(LedgerEntryType type, Guid document)
	{
		// Each case checks canOpen again, so a type with a destination still gets no link when the
		// user may not open it.
		switch (Opens(type))
		{
			case NavigationDestination.PurchasesBills when canOpen(NavigationDestination.PurchasesBills):
				return PurchasesIntent.Bill(document);
			case NavigationDestination.PurchasesPayments when canOpen(NavigationDestination.PurchasesPayments):
				return PurchasesIntent.Payment(document);
			case NavigationDestination.PurchasesReturns when canOpen(NavigationDestination.PurchasesReturns):
				return PurchasesIntent.Return(document);
			default:
				return null;
		}
	}

	private static Dictionary<string, string> CountArg(IValueFormatter format, int count) =>
		new(StringComparer.Ordinal) { ["count"] = format.Count(count) };
}
