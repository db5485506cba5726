using TalroVia.Core.Editions;

using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.PriceLists;

/// <summary>The use case itself, working without a screen: it reads what the shop holds, selects what the request asks for, prices it at the group chosen, lays the pages out and, on a create, hands the rendered bytes to the request's save. The handler names the
/// operation and shows the verdict.</summary>
[EditionFeature(Feature.Printing)]
internal sealed class PriceListRunner
{
  private readonly IPrintableProductSource products;
  private readonly ICategoryStore categories;
  private readonly IGroupPricing pricing;
  private readonly Customers.ICustomerGroupStore groups;
  private readonly IPriceListRenderer renderer;
  private readonly Catalog.Search.ISearchCatalogueHost? catalogue;

  internal PriceListRunner(IPrintableProductSource products, ICategoryStore categories, IGroupPricing pricing, Customers.ICustomerGroupStore groups, IPriceListRenderer renderer, Catalog.Search.ISearchCatalogueHost? catalogue = null)
  {
    ArgumentNullException.ThrowIfNull(products);
    ArgumentNullException.ThrowIfNull(categories);
    ArgumentNullException.ThrowIfNull(pricing);
    ArgumentNullException.ThrowIfNull(groups);
    ArgumentNullException.ThrowIfNull(renderer);

    this.products = products;
    this.categories = categories;
    this.pricing = pricing;
    this.groups = groups;
    this.renderer = renderer;
    this.catalogue = catalogue;
  }

  /// <summary>The products whose names match the search as the cashier typed it, ranked by the same catalogue index the other searches use. See
  /// <see cref="Inventory.StockListComputation.NameRanks"/>.</summary>
  internal IReadOnlyDictionary<Guid, int> NameMatches(string? search)
      => Inventory.StockListComputation.NameRanks((search ?? string.Empty).Trim(), catalogue?.Current);

  internal async Task<PriceListOutcome> RunAsync(PriceListRequest request, Func<Guid?, string?, Task> audit, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(request);

    var groupName = string.Empty;
    if (request.GroupUid != Guid.Empty)
    {
      // The screen offers only groups not archived, but a request names one and may name one taken back in between; the answer is the same notice either way.
      var group = groups.Find(request.GroupUid);
      if (group is null || group.IsArchived)
        return PriceListOutcome.Refused(PriceListVerdict.GroupUnavailable);

      groupName = group.Name;
    }

    var outcome = Build(request);

    // A preview stops here: nothing is rendered, saved or audited.
    if (request.Action == PriceListAction.Preview)
      return outcome;

    if (request.Save is null)
      throw new ArgumentException("A Create request carries the Save that writes the file.", nameof(request));

    // These checks come after the preview return, so a preview still shows an empty or unsupported
    // layout; only a create is stopped by them.
    if (outcome.Included == 0)
      return outcome with { Verdict = PriceListVerdict.NothingToPrint };

    if (outcome.Unsupported.Count > 0)
      return outcome with { Verdict = PriceListVerdict.Unsupported };

    // Document is never null here because Build always lays one out.
    var bytes = renderer.Render(outcome.Document!);

    bool saved;
    try
    {
      saved = await request.Save(bytes, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // A write the disk or the share refused is reported as its own verdict.
      return outcome with { Verdict = PriceListVerdict.RefusedFile };
    }

    // Save returning false means the cashier backed out of the save, so nothing is audited.
    if (!saved)
      return outcome with { Verdict = PriceListVerdict.Cancelled };

    // The audit runs only after a successful save; the retail list, with no group, is audited with
    // a null entity and an empty group name.
    await audit(request.GroupUid == Guid.Empty ? null : request.GroupUid,
        FormattableString.Invariant($"group={request.GroupUid:D}|{groupName} products={outcome.Included} pages={outcome.Document!.Pages.Count}")).ConfigureAwait(false);
    return outcome with { Verdict = PriceListVerdict.Created };
  }

  private PriceListOutcome Build(PriceListRequest request)
  {
    var scope = request.Scope;
    var words = request.Words;

    var products = this.products.Read();
    var categories = this.categories.List();
    var places = PriceListCategories.Place(categories);
    var categoryNames = categories.ToDictionary(category => category.Uid, category => category.Name);

    // Counts per category cover every product in scope whether or not it matches the search or has
    // a price; a category not in the placed set falls under the uncategorised count.
    var inCatalogue = new Dictionary<Guid, int>();
    var withoutCategory = 0;
    foreach (var product in products.Where(product => scope.IncludeArchived || !product.IsArchived))
    {
      if (product.CategoryUid is { } uid && places.ContainsKey(uid))
        inCatalogue[uid] = inCatalogue.GetValueOrDefault(uid) + 1;
      else
        withoutCategory++;
    }

    // The category test only admits categories placed for printing, so a product pointing at a
    // removed category cannot be selected by category.
    var matching = PriceListSelection.Matching(products, scope, uid => places.ContainsKey(uid), NameMatches(scope.Search)).ToArray();
    var prices = pricing.PricesFor(request.GroupUid, matching.Select(product => product.Uid).ToArray());
    // The price lookup indexes by every matching uid, so the pricing must answer for each uid
    // asked; a product without a price is counted in WithoutPrice and never printed.
    var withPrice = matching.Where(product => prices[product.Uid].Price is not null).ToArray();
    var withoutPrice = matching.Length - withPrice.Length;

    // Without by-category ordering every key is 0, so the list runs by name alone; uncategorised
    // products sort last through int.MaxValue. The uid tie-break keeps two products of the same
    // name in a stable order.
    var ordered = withPrice
        .OrderBy(product => request.ByCategory ? ResolveOrder(product) : 0)
        .ThenBy(product => product.Name, StringComparer.OrdinalIgnoreCase)
        .ThenBy(product => product.Uid, Catalog.Uuid7Comparer.Instance)
        .ToArray();
    // Left-out products stay in the entries, flagged, so the screen can offer them back; they are
    // only dropped from the printed items.
    var included = ordered.Where(product => !scope.LeftOut.Contains(product.Uid)).ToArray();

    // One printed price without tax switches the note to the one saying some prices exclude it.
    var someExclusive = included.Any(product => !product.PriceIncludesTax);

    var items = included.Select(product => new PriceListItem(
        product.Uid,
        product.Name,
        AmountText(product, prices) + (product.PriceIncludesTax ? string.Empty : "*"),
        words.PerUnit.Replace("{unit}", product.UnitShort, StringComparison.Ordinal),
        ResolveHeading(product))).ToArray();

    var header = new PriceListHeader(words.ShopName, words.Title, someExclusive ? words.NoteSomeExcludeTax : words.NoteIncludesTax, words.DateLine);
    var document = PriceListLayout.Build(items, request.ByCategory, header, words.PageOf);

    var entries = ordered.Select(product => new PriceListEntry(
        product.Uid,
        product.Name,
        product.CategoryUid is { } uid && categoryNames.TryGetValue(uid, out var name) ? name : words.NoCategory,
        product.UnitShort,
        request.Formatter.AmountPlain(prices[product.Uid].Price!.Value),
        scope.LeftOut.Contains(product.Uid))).ToArray();

    return new PriceListOutcome(
        PriceListVerdict.Previewed,
        document,
        entries,
        inCatalogue,
        withoutCategory,
        included.Length,
        ordered.Length - included.Length,
        withoutPrice,
        renderer.Unsupported(document));

    int ResolveOrder(PrintableProduct product)
        => product.CategoryUid is { } productCategory && places.TryGetValue(productCategory, out var place) ? place.Order : int.MaxValue;

    string ResolveHeading(PrintableProduct product)
        => (product.CategoryUid is { } productCategory && places.TryGetValue(productCategory, out var place) ? place.Heading : words.NoCategory).ToUpperInvariant();

    string AmountText(PrintableProduct product, IReadOnlyDictionary<Guid, GroupPrice> byUid)
        => request.Formatter.AmountPlain(byUid[product.Uid].Price!.Value);
  }
}
