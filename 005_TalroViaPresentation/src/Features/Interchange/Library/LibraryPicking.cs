/*
 * Turns library items that are not yet in the shop into picks for a buying document, and then
 * makes them as shop products. Text search and single-code lookup first ask IsOffered, which
 * caches the services' answer for thirty seconds. All three lookups read pack facts in one batch,
 * build each pick through PickOf and keep it in the known cache that Find reads. MakeAsync groups
 * the lines by book head and sends one make request per group. It turns each outcome into a
 * localised LibraryMade per line. Refresh empties both caches before refreshing the services.
 */
namespace TalroVia.Presentation.Features.Interchange.Library;

using System.Collections.Concurrent;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;

/// <summary>
/// Brings the library's buying window into the shop.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed partial class LibraryPicking : ILibraryPicking {
	/// <summary>
	/// How long an answer from services.Offered() is reused by IsOffered before it asks again.
	/// </summary>
	private static readonly TimeSpan OfferedFor = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Find returns an entry from scanned only while it is younger than this; older entries fall
	/// through to known.
	/// </summary>
	private static readonly TimeSpan ScanKeptFor = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Shared empty result used when there is no pack reader or no item qualifies, so lookups by
	/// uid never meet null.
	/// </summary>
	private static readonly IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>> EmptyPacks = new Dictionary<Guid, IReadOnlyList<LibraryPackFacts>>();

	private readonly LibrarySearch library;
	private readonly ILocaliser localiser;
	private readonly Lazy<IValueFormatter> formatterOf;
	private readonly Currency currency;
	private readonly LibraryDocument document;
	private readonly LibraryPickingServices services;

	/// <summary>
	/// Picks by item uid, covering heads and their options; Remember fills it and Find reads it.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, LibraryPick> known = new();

	/// <summary>
	/// A pick with the UTC time it was recorded; Find prefers it to known while it is fresh.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, (LibraryPick Pick, DateTime At)> scanned = new();

	/// <summary>
	/// Guards offered and offeredAt together, so no reader sees one updated without the other.
	/// </summary>
	private readonly object gate = new();

	private bool offered;

	/// <summary>
	/// MinValue means no answer has been stored yet, so Find returns null and the first IsOffered
	/// call always asks the services.
	/// </summary>
	private DateTime offeredAt = DateTime.MinValue;

	public LibraryPicking(LibrarySearch library, ILocaliser localiser, Func<IValueFormatter> formatter, Currency currency, LibraryDocument document, LibraryPickingServices services) {
		ArgumentNullException.ThrowIfNull(library);
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(formatter);
		ArgumentNullException.ThrowIfNull(services);

		this.library = library;
		this.localiser = localiser;
		// The formatter factory is not invoked until first use, and only once even under
		// concurrent access.
		formatterOf = new Lazy<IValueFormatter>(formatter, LazyThreadSafetyMode.ExecutionAndPublication);
		this.currency = currency;
		this.document = document;
		this.services = services;
	}

	private IValueFormatter Formatter => formatterOf.Value;

	public Task<LibraryPickResult> SearchAsync(string text, int limit, CancellationToken cancellationToken = default) {
		return Task.Run(async () => {
			// Null text becomes empty, and whitespace-only text trims to empty, so both return
			// None without asking the services.
			string query = (text ?? string.Empty).Trim();

			if (query.Length == 0 || !IsOffered())
				return LibraryPickResult.None;

			cancellationToken.ThrowIfCancellationRequested();

			// For example, a limit of 0 becomes 1 and a limit of 500 becomes 200.
			int cap = Math.Clamp(limit, 1, 200);
			LibrarySearchResult found = library.Search(
				new LibrarySearchRequest(
					query,
					InShop: LibraryInShopFilter.NotInShop,
					Skip: 0,
					Take: cap
				)
			);

			// Rows flagged InShop are dropped here as well as by the request filter.
			LibraryItem[] items = found.Rows
				.Where(row => !row.InShop)
				.Select(row => row.Item)
				.ToArray();

			IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>> packsOf = await PacksOfAsync(items).ConfigureAwait(false);
			LibraryPick[] picks = items.Select(item => PickOf(item, isHead: true, packsOf)).ToArray();

			foreach (LibraryPick pick in picks)
				Remember(pick);

			if (picks.Length == 0)
				return LibraryPickResult.None;

			// With 7 picks and a library total of 40, CountText is built from 3 and 40 and
			// ExpandedCountText from 7 and 40.
			int shown = Math.Min(3, picks.Length);
			string total = Formatter.Count(found.Total);

			return new LibraryPickResult(
				picks,
				found.Total,
				HeaderText: localiser.Text(CatalogueLibraryBuyingStringKeys.Header),
				CountText: Counted(shown, total),
				ExpandedCountText: Counted(picks.Length, total),
				MoreText: localiser.Text(CatalogueLibraryBuyingStringKeys.More, Arguments(("total", total))),
				FooterText: localiser.Text(LibraryDocumentWords.FooterKey(document))
			);
		}, cancellationToken);
	}

	/// <summary>
	/// Returns null for a blank code, when buying is not offered, or when the item is missing,
	/// already in the shop or discontinued.
	/// </summary>
	public Task<LibraryPick> FindByCodeAsync(string code, CancellationToken cancellationToken = default) {
		return Task.Run(async () => {

			if (string.IsNullOrWhiteSpace(code) || !IsOffered())
				return null;

			cancellationToken.ThrowIfCancellationRequested();

			LibraryItem found = library.FindByCode(code);

			// A title that is already in the shop is never offered again.
			if (found is null || library.IsInShop(found) || found.Discontinued)
				return null;

			LibraryItem item = found;
			// An item with a parent is an option, so PickOf lists no options for it and keeps its
			// ParentUid.
			bool isHead = !found.ParentUid.HasValue;
			IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>> packsOf = await PacksOfAsync(new[] {
				found
			}).ConfigureAwait(false);
			LibraryPick pick = PickOf(item, isHead, packsOf);

			Remember(pick);

			return pick;
		}, cancellationToken);
	}

	/// <summary>
	/// Goes straight to the library and keeps every hit that is neither discontinued nor in the
	/// shop; the total counts the kept items, not the hits.
	/// </summary>
	public Task<LibraryPickResult> FindAllByCodeAsync(string code, CancellationToken cancellationToken = default) {
		return Task.Run(async () => {
			cancellationToken.ThrowIfCancellationRequested();
			IReadOnlyList<LibraryCodeHit> hits = library.FindAllByCode(code);

			// What is already in the shop is never offered a second time.
			LibraryItem[] items = hits.Select(hit => hit.Item).Where(item => !item.Discontinued && !library.IsInShop(item)).ToArray();

			if (items.Length == 0)
				return LibraryPickResult.None;

			IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>> packsOf = await PacksOfAsync(items).ConfigureAwait(false);
			LibraryPick[] picks = items.Select(item => PickOf(item, isHead: !item.ParentUid.HasValue, packsOf)).ToArray();

			foreach (LibraryPick pick in picks)
				Remember(pick);

			string header = localiser.Text(CatalogueLibraryBuyingStringKeys.Header);
			string total = Formatter.Count(items.Length);

			string footnote = localiser.Text(LibraryDocumentWords.FooterKey(document));

			// For a single pick the line is its bare name, or the Pick text when it has options;
			// Capital lowercases all but the first letter, so "ABC tea" becomes "Abc tea".
			if (picks.Length == 1) {
				LibraryPick only = picks[0];
				string line = only.Options.Count == 0 ? only.Name : localiser.Text(CatalogueLibraryBuyingStringKeys.Pick, Arguments(("name", only.Name), ("options", Formatter.Count(only.Options.Count))));
				return new LibraryPickResult(picks, 1, header, line, ExpandedCountText: Capital(line), MoreText: string.Empty, FooterText: footnote);
			}

			// With 5 picks, CountText is built from 3 and 5 and ExpandedCountText from 5 and 5.
			return new LibraryPickResult(picks, picks.Length, header, CountText: Counted(Math.Min(3, picks.Length), total), ExpandedCountText: Counted(picks.Length, total), MoreText: string.Empty, FooterText: footnote);

		}, cancellationToken);
	}

	/// <summary>
	/// Does not refresh IsOffered; it answers only from a stored true answer, first from a fresh
	/// scanned entry and then from known.
	/// </summary>
	public LibraryPick Find(Guid itemUid) {
		lock (gate) {
			if (offeredAt == DateTime.MinValue || !offered)
				return null;
		}

		if (scanned.TryGetValue(itemUid, out (LibraryPick Pick, DateTime At) record) && DateTime.UtcNow - record.At < ScanKeptFor)
			return record.Pick;

		return known.TryGetValue(itemUid, out LibraryPick remembered) ? remembered : null;
	}

	public Task<IReadOnlyList<LibraryMade>> MakeAsync(IReadOnlyList<LibraryMakeLine> lines, CancellationToken cancellationToken = default) {
		// The null check runs before Task.Run, so the caller gets the exception directly rather
		// than through the task.
		ArgumentNullException.ThrowIfNull(lines);
		return Task.Run(() => MakeAllAsync(lines, cancellationToken), cancellationToken);
	}

	public void Refresh() {
		known.Clear();
		scanned.Clear();

		services.Refresh();
	}

	/// <summary>
	/// Groups are made one after another, each with a single awaited services.Make call.
	/// </summary>
	private async Task<IReadOnlyList<LibraryMade>> MakeAllAsync(IReadOnlyList<LibraryMakeLine> lines, CancellationToken cancellationToken) {
		Dictionary<Guid, LibraryMade> answers = [];

		// Every sibling of one book buys as one book: the head as its product, the rest as choices of it in the one pass.
		IEnumerable<IGrouping<Guid, LibraryMakeLine>> groups = lines.GroupBy(line => library.Find(line.ItemUid)?.ParentUid ?? line.ItemUid);

		// The key is the item's parent uid, or its own uid when it has no parent or is not found,
		// so a head and its options share one key. The first line in each group supplies the
		// request's item, prices and pack data. For lines [O1, O2] that share parent P, the
		// request is made for O1 with O2 as its option.
		foreach (IGrouping<Guid, LibraryMakeLine> one in groups) {
			LibraryMakeLine[] members = one.ToArray();
			LibraryMakeLine head = members[0];
			Guid headItem = head.ItemUid;
			decimal? selling = head.SellingPrice;
			decimal? mrp = head.Mrp;
			decimal? cost = head.Cost;
			bool replaceMrp = head.AllowNoPrice;
			string packUnit = head.PackUnit;

			// Options stay null when the group holds a single line.
			IReadOnlyList<MakeLibraryOption> options = members.Length > 1
				? [.. members.Skip(1).Select(each =>
				new MakeLibraryOption(each.ItemUid, each.SellingPrice, each.Mrp, each.Cost))]
				: null;

			IReadOnlyDictionary<string, decimal> packPrices = head.PackPrices;
			IReadOnlyDictionary<string, long> packSizes = head.PackSizes;
			var request = new MakeLibraryProductRequest(headItem, selling, mrp, cost, MinimumPrice: null, replaceMrp, packUnit, options, packPrices, packSizes);
			LibraryCall<MakeLibraryProductOutcome> call = await services.Make(request, cancellationToken).ConfigureAwait(false);

			// Every line in a group gets its answer from the same call.
			foreach (LibraryMakeLine line in members)
				answers[line.ItemUid] = Answer(line, call);

		}

		// Results follow the input order; a line with no stored answer gets a failure line whose
		// reason falls back to NotWritten.
		IEnumerable<LibraryMade> made = lines.Select(line => answers.TryGetValue(line.ItemUid, out LibraryMade one) ? one : new LibraryMade(line.ItemUid, default, Failure(line.ItemUid, reason: default), default));

		return [.. made];
	}

	/// <summary>
	/// A call that was not executed, or that has no result, gets a reason chosen by the guard
	/// verdict.
	/// </summary>
	private LibraryMade Answer(LibraryMakeLine line, LibraryCall<MakeLibraryProductOutcome> call) {
		if (call.Verdict != GuardVerdict.Executed || call.Result is not { } outcome) {
			string reason = call.Verdict switch {
				GuardVerdict.PermissionDenied => localiser.Text(CatalogueLibraryPageStringKeys.ResultDenied),
				GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
				_ => localiser.Text(CatalogueLibraryPageStringKeys.ResultNotDone)
			};

			return new LibraryMade(line.ItemUid, default, reason, default);
		}

		switch (outcome.Verdict) {
			case MakeLibraryProductVerdict.Made or MakeLibraryProductVerdict.AlreadyInShop: {
				// The product may be the new head, not the book the line asked for.
				Guid? soldItem = outcome.Products?.FirstOrDefault(each => each.ItemUid == line.ItemUid)?.ProductUid ?? outcome.ProductUid;
				Guid? bookHead = null;

				// Only an option gets bookHead: the product made for its parent in this outcome,
				// else the head product the library records for that parent, else null.
				if (library.Find(line.ItemUid) is { ParentUid: { } itemParent }) {
					Guid? head = outcome.Products?.FirstOrDefault(each => each.ItemUid == itemParent)?.ProductUid ?? (library.Find(itemParent) is { } headItem ? LibrarySearch.HeadProductOf(headItem) : default(Guid?));

					bookHead = head;
				}

				// A Made or AlreadyInShop verdict with no product uid at all is still reported as
				// a failure.
				return soldItem is { } made
					? new LibraryMade(line.ItemUid, made, string.Empty, bookHead)
					: new LibraryMade(line.ItemUid, default, Failure(line.ItemUid, AddLibraryReason.NotWritten), default);
			}

			case MakeLibraryProductVerdict.NotMainComputer:
				return new LibraryMade(line.ItemUid, default, localiser.Text(CatalogueLibraryBuyingStringKeys.FailureNotMain), default);

			default:
				return new LibraryMade(line.ItemUid, default, Failure(line.ItemUid, outcome.Reason ?? AddLibraryReason.NotWritten), default);
		}
	}

	/// <summary>
	/// The name is empty when the library no longer knows the item, and a null reason reads as
	/// NotWritten.
	/// </summary>
	private string Failure(Guid itemUid, AddLibraryReason? reason) =>
		localiser.Text(CatalogueLibraryBuyingStringKeys.FailureLine, Arguments(
			("name", library.Find(itemUid) is { } item ? NameOf(item) : string.Empty),
			("reason", localiser.Text(CatalogueLibraryWords.ReasonOf(reason ?? AddLibraryReason.NotWritten)))
		));

	/// <summary>
	/// An option with an empty name borrows its head's name; in every other case the item's own
	/// name is returned, even when it is empty.
	/// </summary>
	private string NameOf(LibraryItem item) => item.Name.Length > 0 ? item.Name : item.ParentUid is { } parent && library.Find(parent) is { } headItem ? headItem.Name : item.Name;

	/// <summary>
	/// Once the cache holds more than 2000 entries it is emptied whole before adding, which keeps
	/// its size near that bound plus one pick's options.
	/// </summary>
	private void Remember(LibraryPick pick) {
		if (known.Count > 2000)
			known.Clear();

		known[pick.ItemUid] = pick;

		foreach (LibraryPick option in pick.Options)
			known[option.ItemUid] = option;

	}

	private bool IsOffered() {
		lock (gate) {
			if (DateTime.UtcNow - offeredAt < OfferedFor)
				return offered;
		}

		// The services are asked outside the lock, so concurrent callers after expiry may each
		// ask, and the last answer stored wins.
		bool answer = services.Offered();

		lock (gate) {
			offered = answer;
			offeredAt = DateTime.UtcNow;
		}

		return answer;
	}

	private async Task<IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>>> PacksOfAsync(IReadOnlyList<LibraryItem> items) {
		Func<IReadOnlyList<Guid>, Task<IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>>>> read = services.ReadPacks;

		if (read is null)
			return EmptyPacks;

		// Only standalone heads with pack names are read: no family heads and no options.
		Guid[] heads = items.Where(item => !item.IsFamily && item.ParentUid is null && item.PackNames.Length > 0).Select(item => item.Uid).ToArray();

		return heads.Length == 0 ? EmptyPacks : await read(heads).ConfigureAwait(false);
	}

	/// <summary>
	/// Facts are walked in ascending factor order. A fact is skipped when it is not bought, when
	/// its factor lies outside 2 to 1,000,000, when it repeats the item's own unit, or when the
	/// shop cannot resolve it. For factors 6 "BOX", 12 "box" and 12 "case", only 6 "BOX" is kept:
	/// "box" matches its unit code, ignoring case, and "case" repeats factor 12.
	/// </summary>
	private LibraryPackPick[] PackPicksOf(LibraryItem item, IReadOnlyList<LibraryPackFacts> facts, string version) {
		List<LibraryPackPick> chosen = [];

		foreach (LibraryPackFacts pack in facts.OrderBy(each => each.Factor)) {
			if (!pack.IsBought || pack.Factor is < 2 or > 1_000_000 || string.Equals(pack.Code, OwnUnitCodeOf(item), StringComparison.OrdinalIgnoreCase))
				continue;

			// Same box size, or the same unit, is still one choice however the pack names are typed.
			if (chosen.Any(each => each.Factor == pack.Factor || string.Equals(each.UnitCode, pack.Code, StringComparison.OrdinalIgnoreCase)))
				continue;

			ResolvedLibraryUnit resolved = services.ResolveUnit(pack.Code);

			if (resolved is null)
				continue;

			string name = resolved.Name.Length > 0 ? resolved.Name : resolved.Abbreviation;
			string priceText = PriceText(pack.PriceHint);

			chosen.Add(new LibraryPackPick(pack.Code, name, resolved.Abbreviation, pack.Factor, pack.PriceHint, NoteOf(item, priceText, version), pack.IsDefaultBuy));
		}

		return [.. chosen];
	}

	/// <summary>
	/// An item with an empty unit code counts as "piece".
	/// </summary>
	private static string OwnUnitCodeOf(LibraryItem item) => item.UnitCode.Length > 0 ? item.UnitCode : "piece";

	/// <summary>
	/// An Order document gets the order note and every other document gets the priced note naming
	/// that document. A price sentence, tagged with the version when there is one, is added only
	/// when price text exists.
	/// </summary>
	private string NoteOf(LibraryItem item, string priceText, string version) {
		string name = NameOf(item);
		string note = document == LibraryDocument.Order ? localiser.Text(CatalogueLibraryBuyingStringKeys.NoteOrder, Arguments(("name", name))) : localiser.Text(CatalogueLibraryBuyingStringKeys.NotePriced, Arguments(("document", localiser.Text(LibraryDocumentWords.Key(document))), ("name", name)));

		if (priceText.Length == 0)
			return note;

		string price = localiser.Text(CatalogueLibraryBuyingStringKeys.Price, Arguments(("price", priceText)));

		if (version.Length > 0)
			price = localiser.Text(CatalogueLibraryBuyingStringKeys.WithVersion, Arguments(("text", price), ("version", version)));

		return $"{note} {price}.";
	}

	/// <summary>
	/// A null, zero or negative hint gives no price text.
	/// </summary>
	private string PriceText(decimal? price) {
		if (!price.HasValue || price.Value <= 0)
			return string.Empty;

		// A hint that does not fit the currency's precision is simply not shown.
		try {
			return Formatter.Amount(Money.FromDecimal(price.Value, currency));
		} catch (ArgumentOutOfRangeException) {
			return string.Empty;
		}
	}

	private string Counted(int shown, string total) => localiser.Text(CatalogueLibraryBuyingStringKeys.Count, Arguments(("shown", Formatter.Count(shown)), ("total", total)));

	private static string Capital(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();

	/// <summary>
	/// Keys are compared ordinally, and a repeated key makes ToDictionary throw.
	/// </summary>
	private static Dictionary<string, string> Arguments(params (string Key, string Value)[] pairs) => pairs.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

	private bool IsOfferable(LibraryItem option) => !option.Discontinued && option.State != LibraryItemState.MovedBack && !library.IsInShop(option);

	/// <summary>
	/// Options are built without pack facts, so they never carry packs.
	/// </summary>
	private LibraryPick OptionPickOf(LibraryItem option) => PickOf(option, isHead: false, EmptyPacks);

	/// <summary>
	/// One library item as a pick: its units as the shop resolves them (the item's own unit code as a whole-number
	/// base unit when the shop names no such unit), its packs, the note a priced line carries and, for a family
	/// head, the options still offerable.
	/// </summary>
	private LibraryPick PickOf(LibraryItem item, bool isHead, IReadOnlyDictionary<Guid, IReadOnlyList<LibraryPackFacts>> packsOf) {
		// When the shop resolves no unit, both the base and the own unit fall back to the item's
		// own code, and the unit names are empty.
		ResolvedLibraryUnit? unit = services.ResolveUnit(OwnUnitCodeOf(item));
		Unit own = unit?.Own ?? Unit.CreateBase(OwnUnitCodeOf(item), 0);
		string version = item.PriceHintVersion ?? string.Empty;
		string priceText = PriceText(item.PriceHint);
		// Packs appear only for an item whose facts PacksOfAsync read.
		LibraryPackPick[] packs = packsOf.TryGetValue(item.Uid, out IReadOnlyList<LibraryPackFacts>? facts) ? PackPicksOf(item, facts, version) : [];
		IReadOnlyList<LibraryPick> options = isHead && item.IsFamily
			? [.. library.OptionsOf(item.Uid).Where(IsOfferable).Select(OptionPickOf)]
			: [];
		// Joins the non-blank category and brand, so category "Tea" with a blank brand gives
		// "Tea".
		string detail = string.Join(" · ", new[] { item.Category, item.Brand }.Where(each => !string.IsNullOrWhiteSpace(each)));

		// A head passes a null parent; an option passes its ParentUid.
		return new LibraryPick(
			item.Uid,
			NameOf(item),
			item.Sku ?? string.Empty,
			unit?.Base ?? own,
			own,
			unit?.Abbreviation ?? OwnUnitCodeOf(item),
			item.BatchTracked,
			item.ExpiryTracked,
			item.SerialTracked,
			DeviceType.None,
			item.PriceHint,
			item.MrpHint,
			detail,
			localiser.Text(CatalogueLibraryBuyingStringKeys.Mark),
			priceText,
			localiser.Text(CatalogueLibraryBuyingStringKeys.NotYet),
			NoteOf(item, priceText, version),
			[.. packs.Select(pack => pack.Name)],
			options,
			isHead ? null : item.ParentUid) {
			Packs = packs,
			BaseUnitName = unit?.Name ?? string.Empty,
			OwnUnitName = unit?.Name ?? string.Empty,
		};
	}
}
