using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Where the stock list's sums come from, gathered once for one scope.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="IncludeLevels"/> exists so the settings test measures nothing more than the stock itself: without levels,
/// every position is short of its minimum and the test's two cases could not be told apart. The screen always measures
/// with them.
/// </para>
/// <para>
/// <paramref name="ExpiryHorizon"/> is the outer edge of the near-expiry window and nothing more: it bounds what the data layer
/// returns, never how the rows are judged. A row's own <c>NearExpiryDays</c> window is the only verdict, so each tracking kind
/// keeps its own window without asking for it once per window.
/// </para>
/// <para>
/// Expiry belongs to what was received, not to the place counted: a location's consignment carries no dates of its own. A held
/// location's count is mostly <b>off</b>-site, so its expiry comes from the locations that received the goods — which is a
/// different fact and rides beside the count rather than inside it.
/// </para>
/// </remarks>
public sealed record StockListScope(
    Guid BranchUid,
    bool IncludeLevels,
    DateOnly? ExpiryHorizon,
    string? BarcodeProbe);

/// <summary>
/// The stock list's pure arithmetic: the sums, filters, ordering, tiles and near-expiry verdicts, over facts and with no store in sight.
/// </summary>
/// <remarks>
/// <para>
/// Every division and addition behind the screen lives here where a machine can check the rupee: this class depends on no store and on
/// nothing that tells the time, so the whole of the stock screen computes the same with its source switched.
/// </para>
/// <para>
/// Each screen row is one product for one physical place. A split scope reads one place; an all-location scope reads every place,
/// aggregated only for products with levels — untargeted stock belongs to a named branch's receipt, so summing it into an all-location
/// row would double-count it. Quantity, value and status are that place's own; levels are the branch target. These are never mixed.
/// </para>
/// <para>
/// Zero-level rows keep the ordering's displayed comparison: without a target there is no shortage basis to honour, so they sort by the
/// product's own name and code rather than an unrelated number.
/// </para>
/// </remarks>
public static class StockListComputation
{
    /// <summary>
    /// How close to expiry a <b>batched</b> item's stock counts as expiring: one quarter ahead, so a pharmacy has time to clear it out
    /// rather than discovering it on the day.
    /// </summary>
    public const int BatchNearExpiryDays = 90;

    /// <summary>
    /// How close to expiry an <i>expiry-only</i> item's stock counts as expiring: shorter, because these trackings carry no batch
    /// identity to plan a clearance against and nothing earns the longer notice.
    /// </summary>
    public const int ExpiryNearExpiryDays = 30;

    /// <summary>The near-expiry window, in days, of one tracking kind — of the product's own tracking, never of a level row's.</summary>
    public static int NearExpiryDaysFor(bool batchTracked) =>
        batchTracked ? BatchNearExpiryDays : ExpiryNearExpiryDays;

    /// <summary>
    /// Whether more than one <i>selectable</i> place sits stock that list could filter by, so a place column earns its space.
    /// </summary>
    public static bool ShowsLocations(IReadOnlyList<StockLocationFacts> locations)
    {
        // Archived places and vendor places never count, so two active shelves plus an archived
        // one still show the column, while one shelf plus a vendor does not.
        ArgumentNullException.ThrowIfNull(locations);
        return locations.Count(location => !location.IsArchived && location.Kind != LocationKind.Virtual) > 1;
    }

    /// <summary>
    /// The rows the listing is measured from, before any filter, sort or page — either one row per product for a chosen place,
    /// or one row per occupied location for all-locations mode where the <i>level source</i> is the untargeted branch scope.
    /// The five headline tiles are counted from exactly this set.
    /// </summary>
    public static IReadOnlyList<StockListRow> Rows(StockListSnapshot snapshot, Guid? locationUid, bool split, DateOnly today, bool showsCost, bool expiryInBuild)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // ToDictionary throws on a duplicate location or category Uid, so the snapshot must hold
        // each once.
        var locations = snapshot.Locations.ToDictionary(location => location.Uid);
        var categories = snapshot.Categories.ToDictionary(category => category.Uid);
        // Stock at a location absent from the snapshot's locations is dropped here; with no chosen
        // place every known location's positions stay in.
        var positions = snapshot.Positions.Where(position => locations.ContainsKey(position.LocationUid) &&
            (!locationUid.HasValue || position.LocationUid == locationUid.Value)).ToLookup(position => position.ProductUid);
        var levels = snapshot.Levels.Where(level => locations.ContainsKey(level.LocationUid) &&
            (!locationUid.HasValue || level.LocationUid == locationUid.Value)).ToLookup(level => level.ProductUid);
        var consignments = snapshot.Consignments.Where(consignment => locations.ContainsKey(consignment.LocationUid) &&
            (!locationUid.HasValue || consignment.LocationUid == locationUid.Value)).ToLookup(consignment => consignment.ProductUid);
        // Capacity is a guess of one row per product; split mode can add more, and archived
        // products with zero stock add none.
        var rows = new List<StockListRow>(snapshot.Products.Count);

        foreach (var product in snapshot.Products)
        {
            if (split)
            {
                // A product's places are the union of where it holds stock and where it has a
                // level, each taken once.
                var splitLocations = positions[product.ProductUid].Select(position => position.LocationUid)
                    .Concat(levels[product.ProductUid].Select(level => level.LocationUid)).Distinct().ToList();
                // A product with neither stock nor level still gets one row, so it shows as out;
                // Guid.Empty stands for no place and becomes a null place on the row.
                if (splitLocations.Count == 0) splitLocations.Add(locationUid ?? Guid.Empty);
                foreach (var location in splitLocations)
                    AddRow(rows, product, location == Guid.Empty ? null : location,
                        locations.TryGetValue(location, out var found) ? found.Name : string.Empty,
                        positions[product.ProductUid].Where(position => position.LocationUid == location),
                        levels[product.ProductUid].Where(level => level.LocationUid == location),
                        consignments[product.ProductUid].Where(consignment => consignment.LocationUid == location),
                        categories, snapshot.Currency, today, showsCost, expiryInBuild);
            }
            else
            {
                // Unsplit, all matched places are summed into one row, which carries the chosen
                // place or none and an empty name when no place was chosen.
                AddRow(rows, product, locationUid, locationUid.HasValue && locations.TryGetValue(locationUid.Value, out var found) ? found.Name : string.Empty,
                    positions[product.ProductUid], levels[product.ProductUid], consignments[product.ProductUid], categories, snapshot.Currency, today, showsCost, expiryInBuild);
            }
        }
        return rows;
    }

    /// <summary>The five tiles, counted from the listing's own rows so no second source can disagree with them.</summary>
    /// <remarks>Value is null on a branch whose registers cannot show cost: summing one anyway would print a figure the screen must not show.</remarks>
    public static StockTiles Tiles(IReadOnlyList<StockListRow> rows, Currency currency, bool showsCost, bool expiryInBuild)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Null rather than zero, so a branch that cannot show cost prints no value tile at all.
        Money? value = null;
        if (showsCost)
        {
            var sum = Money.Zero(currency);
            // A row whose value is null adds nothing; the tile's currency is the one passed in,
            // not the rows'.
            foreach (var row in rows) sum += row.Value ?? Money.Zero(currency);
            value = sum;
        }
        return new StockTiles(
            ProductCount: rows.Count,
            Value: value,
            Low: rows.Count(row => row.Status == StockStatus.Low),
            Out: rows.Count(row => row.Status == StockStatus.Out),
            BelowZero: rows.Count(row => row.Status == StockStatus.BelowZero),
            Expiring: expiryInBuild ? rows.Count(row => row.Status == StockStatus.Expiring) : null);
    }

    /// <summary>
    /// The products whose names the search catalogue matches for <paramref name="search"/>, each
    /// with its place in the catalogue's ranking (0 is the best match); null when there is no
    /// search text or no catalogue, so callers fall back to plain name and SKU matching.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int>? NameRanks(string? search, Catalog.Search.ProductSearchCatalogue? catalogue)
    {
        if (string.IsNullOrWhiteSpace(search) || catalogue is null || catalogue.ProductCount == 0)
        {
            return null;
        }

        // Every product may match, so the limit is the catalogue's size; archived products are
        // included because the lists filter their own rows.
        var matches = catalogue.Match(search.Trim(), Catalog.ProductSearchModes.Fields(Catalog.ProductSearchMode.Title),
            includeArchived: true, limit: catalogue.ProductCount).Matches;
        var ranks = new Dictionary<Guid, int>(matches.Count);
        foreach (var match in matches)
        {
            ranks.TryAdd(match.ProductUid, ranks.Count);
        }

        return ranks;
    }

    /// <summary>
    /// The rows a request keeps, by chip, search and category subtree.
    /// </summary>
    public static IEnumerable<StockListRow> Filter(
        IEnumerable<StockListRow> rows, StockListRequest request, StockListSnapshot snapshot,
        IReadOnlyDictionary<Guid, int>? nameRanks = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Search is trimmed, so input of only spaces behaves as no search.
        var search = request.Search.Trim();
        var products = snapshot.Products.ToDictionary(product => product.ProductUid);
        // The category filter keeps the chosen category and every descendant, and drops rows with
        // no category.
        var subtree = request.CategoryUid is { } root ? Subtree(root, snapshot.Categories) : null;
        StockStatus? status = request.Chip switch
        {
            StockListChip.All => null,
            StockListChip.Low => StockStatus.Low,
            StockListChip.Out => StockStatus.Out,
            StockListChip.BelowZero => StockStatus.BelowZero,
            StockListChip.Expiring => StockStatus.Expiring,
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Chip, "Not a declared stock-list chip."),
        };
        return rows.Where(row =>
        {
            if (status is { } required && row.Status != required) return false;
            if (subtree is not null && (row.CategoryUid is not { } category || !subtree.Contains(category))) return false;
            // A staged name rank guarantees that this row's product matched.
            if (search.Length != 0 && (nameRanks is null || !nameRanks.ContainsKey(row.ProductUid)) && !Matches(products[row.ProductUid], search, snapshot.BarcodeMatches)) return false;
            return true;
        });
    }

    /// <summary>The rows in display order: requested sort first, then name, then place, then product identity.</summary>
    public static IReadOnlyList<StockListRow> Order(
        IEnumerable<StockListRow> rows, StockListSort sort, bool descending,
        bool showsCost, IReadOnlyDictionary<Guid, int>? nameRanks = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Without cost, a value sort falls back to name so rows are not ordered by a hidden
        // figure.
        var effective = sort == StockListSort.Value && !showsCost ? StockListSort.Name : sort;
        // Name ranks are honoured only for an ascending name sort; descending falls through to the
        // plain name tie-break.
        var nameRanked = nameRanks is not null && effective == StockListSort.Name && !descending;
        Comparison<StockListRow> primary = effective switch
        {
            StockListSort.Name when nameRanked => (left, right) =>
            {
                // Products with no rank get -1 and so come before every ranked product.
                var l = nameRanks!.TryGetValue(left.ProductUid, out var lr) ? lr : -1;
                var r = nameRanks.TryGetValue(right.ProductUid, out var rr) ? rr : -1;
                return l.CompareTo(r);
            },
            StockListSort.Name => (_, _) => 0,
            StockListSort.OnHand => (left, right) => left.OnHand.ScaledUnits.CompareTo(right.OnHand.ScaledUnits),
            StockListSort.Value => (left, right) => (left.Value?.ScaledUnits ?? 0).CompareTo(right.Value?.ScaledUnits ?? 0),
            StockListSort.Status => (left, right) => Urgency(left.Status).CompareTo(Urgency(right.Status)),
            StockListSort.Category => (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.CategoryName, right.CategoryName),
            StockListSort.Sku => (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Sku, right.Sku),
            _ => throw new ArgumentOutOfRangeException(nameof(sort), sort, "Not a declared stock-list order."),
        };
        var ordered = rows.ToList();
        ordered.Sort((left, right) =>
        {
            var result = primary(left, right);
            // Ties fall through name, place name and finally product Uid, so the order is total
            // and repeatable across calls.
            if (result == 0) result = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            if (result == 0) result = StringComparer.OrdinalIgnoreCase.Compare(left.LocationName, right.LocationName);
            if (result == 0) result = left.ProductUid.CompareTo(right.ProductUid);
            // Descending flips the whole chain, tie-breaks included.
            return descending ? -result : result;
        });
        return ordered;
    }

    /// <summary>
    /// Urgency, most urgent first: the shortage verdicts before the near-expiry one, which sits beside them — a critical
    /// near-expiry row reads ahead of a merely-okay one, and a healthy row with nothing near its date sorts last.
    /// </summary>
    private static int Urgency(StockStatus status) => status switch
    {
        StockStatus.BelowZero => 0,
        StockStatus.Out => 1,
        StockStatus.Expiring => 2,
        StockStatus.Low => 3,
        StockStatus.Ok => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Not a declared stock status."),
    };

    private static void AddRow(List<StockListRow> rows, StockListProductFacts product, Guid? locationUid, string locationName,
        IEnumerable<StockListPosition> positions, IEnumerable<StockListLevel> levels, IEnumerable<StockListConsignment> consignments,
        IReadOnlyDictionary<Guid, StockCategoryFacts> categories, Currency currency, DateOnly today, bool showsCost, bool expiryInBuild)
    {
        // Quantities and values are scaled integers; checked makes an overflowing sum throw
        // OverflowException instead of wrapping.
        long quantity = 0, value = 0;
        foreach (var position in positions)
        {
            quantity = checked(quantity + position.QuantityScaled);
            value = checked(value + position.ValueScaled);
        }
        // An archived product shows only while it still holds nonzero stock, negative included.
        if (product.IsArchived && quantity == 0) return;

        long? minimum = null, reorder = null;
        foreach (var level in levels)
        {
            // The first level turns null into its own amount, so floor stays null only when the
            // place has no level, which is distinct from a zero minimum.
            minimum = checked(minimum.GetValueOrDefault() + level.MinimumScaled);
            reorder = checked(reorder.GetValueOrDefault() + level.ReorderPointScaled);
        }
        var onHand = Quantity.FromScaledUnits(quantity, product.BaseUnit);
        Quantity? floor = minimum is null ? null : Quantity.FromScaledUnits(minimum.Value, product.BaseUnit);
        // Categorised as a count, never summed as packs: two packaging ladders can make an equal count mean different packs.
        // A negative count is the oversell fact and outranks both verdicts; a zero count outranks near-expiry, because a shelf
        // that stocks nothing has nothing to expire. Near-expiry sits above Low and Ok — a shelf a fortnight from selling out
        // of a medicine reads as what it is — and gives way only to Out and below zero.
        var status = quantity < 0 ? StockStatus.BelowZero
            : quantity == 0 ? StockStatus.Out
            : (expiryInBuild && (product.BatchTracked || product.ExpiryTracked)
                && consignments.Any(consignment => consignment.QuantityScaled > 0
                    && consignment.ExpiresOn.DayNumber - today.DayNumber <= NearExpiryDaysFor(product.BatchTracked))) ? StockStatus.Expiring
            : Replenishment.Classify(onHand, floor) == StockCondition.LowStock ? StockStatus.Low
            : StockStatus.Ok;
        rows.Add(new StockListRow(product.ProductUid, product.Name, product.VariantKey, product.ParentUid, product.Sku,
            product.HasImage ? product.ProductUid : null, product.CategoryUid,
            product.CategoryUid is { } category && categories.TryGetValue(category, out var found) ? found.Name : string.Empty,
            product.Tracking, locationUid, locationName, onHand, floor,
            reorder is null ? null : Quantity.FromScaledUnits(reorder.Value, product.BaseUnit),
            showsCost ? Money.FromScaledUnits(value, currency) : null, status, product.IsArchived));
    }

    private static bool Matches(StockListProductFacts product, string search, IReadOnlySet<Guid> barcodes) =>
        barcodes.Contains(product.ProductUid)
        || product.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
        || product.NameUrdu.Contains(search, StringComparison.OrdinalIgnoreCase)
        || product.Sku.Contains(search, StringComparison.OrdinalIgnoreCase)
        || product.ProductCode.Contains(search, StringComparison.OrdinalIgnoreCase)
        || product.VariantKey.Contains(search, StringComparison.OrdinalIgnoreCase);

    private static HashSet<Guid> Subtree(Guid root, IReadOnlyList<StockCategoryFacts> categories)
    {
        // Categories without a parent are grouped under a null key and never reached from a root,
        // which is always a real Uid.
        var children = categories.ToLookup(category => category.ParentUid, category => category.Uid);
        var result = new HashSet<Guid> { root };
        var queue = new Queue<Guid>([root]);
        while (queue.TryDequeue(out var parent))
            foreach (var child in children[parent])
                if (result.Add(child)) queue.Enqueue(child);
        return result;
    }
}
