using System.Collections.Concurrent;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Search;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>Flags sheet names that clearly stand for a product already in this shop.</summary>
/// <remarks>
/// Only flags, it never merges. Answers are remembered per name for as long as the catalogue snapshot
/// they were judged against stays the current one.
/// </remarks>
[EditionFeature(Feature.BulkCreateFromSheet)]
public sealed class BulkCreateExistingMatcher
{
    /// <summary>At most this many rows of a sheet are checked against the catalogue.</summary>
    public const int MostRowsChecked = 5000;

    private const int Reach = 6;

    /// <summary>Past how many remembered names the memory starts over.</summary>
    private const int MemoryCap = 50_000;

    private static readonly SearchWeightMask TitleFields = ProductSearchModes.Fields(ProductSearchMode.Title);

    private readonly ISearchCatalogueHost catalogue;
    private readonly IBulkCreateShopProducts products;

    private readonly object gate = new();

    /// <summary>The names judged to be a catalogue product, or to be none of them.</summary>
    private ConcurrentDictionary<string, Guid?> matchedByName = new(StringComparer.Ordinal);

    /// <summary>The catalogue the remembered answers were judged against.</summary>
    private ProductSearchCatalogue? remembered;

    /// <summary>Binds the matcher to the application's search catalogue and its live projection.</summary>
    public BulkCreateExistingMatcher(ISearchCatalogueHost catalogue, IBulkCreateShopProducts products)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(products);
        this.catalogue = catalogue;
        this.products = products;
    }

    /// <summary>Flags the sheet names that clearly stand for the shop's own product, nothing else.</summary>
    public BulkCreateNearResult FindNear(IReadOnlyList<string> names, bool withStock,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(names);
        var snapshot = catalogue.Current;
        if (snapshot is null)
        {
            // With no catalogue to judge against, nothing is flagged and the result carries true,
            // unlike the None returned for an empty sheet or catalogue.
            var nearNone = new Dictionary<int, BulkCreateExistingProduct>(0);
            return new BulkCreateNearResult(nearNone, true);
        }
        if (names.Count is 0 || snapshot.ProductCount is 0) return BulkCreateNearResult.None;

        var memory = MemoryFor(snapshot);

        var fresh = new Dictionary<string, List<Guid>>();

        foreach (var name in names)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = KeyOf(name);
            // Empty keys are skipped, and a name already remembered or already queued in this call
            // is swept only once, so duplicate rows cost one search.
            if (key.Length is 0 || memory.ContainsKey(key) || fresh.ContainsKey(key)) continue;
            fresh[key] = CandidatesOf(snapshot, name);
        }

        var worked = fresh.Count > 0 ? Resolve(snapshot, fresh, memory, cancellationToken)
            : new Dictionary<string, Guid?>();
        // Answers worked out in this call win over remembered ones; a name whose key folds to
        // empty never picks a product.
        Guid? Pick(string name)
        {
            var key = KeyOf(name);
            return key.Length > 0
                ? worked.TryGetValue(key, out var fromWork) ? fromWork
                : memory.TryGetValue(key, out var remembered) ? remembered : null
                : null;
        }

        var candidates = new HashSet<Guid>();
        foreach (var uid in names.Select(Pick).Where(uid => uid is not null).Select(uid => uid!.Value))
            candidates.Add(uid);
        if (candidates.Count is 0) return BulkCreateNearResult.None;

        // Products are read once for all picked ids, and a row is answered only if its product is
        // still returned, so a product gone since the sweep drops out.
        var byId = products.Read([.. candidates], withStock)
            .ToDictionary(product => product.Uid);

        var answers = new Dictionary<int, BulkCreateExistingProduct>();
        for (var i = 0; i < names.Count; i++)
        {
            var uid = Pick(names[i]);
            if (uid is { } unwrapped && byId.TryGetValue(unwrapped, out var product)) answers[i] = product;
        }

        return new BulkCreateNearResult(answers, false);
    }

    /// <summary>The shop's own product titles most alike with what is being typed, best first.</summary>
    public IReadOnlyList<BulkCreateExistingProduct> Suggest(string typed, int take, bool withStock)
    {
        ArgumentNullException.ThrowIfNull(typed);
        var snapshot = catalogue.Current;
        if (snapshot is null || take <= 0 || snapshot.ProductCount is 0) return [];

        // Only whole-word exact or prefix title matches count as suggestions; twelve are drawn so
        // that enough remain after option products are dropped.
        var ids = snapshot.Match(typed, TitleFields, false, 12).Matches
            .Where(match => match.InOwnWords && match.Tier is SearchMatchTier.Exact or SearchMatchTier.Prefix)
            .Select(match => match.ProductUid).ToList();
        if (ids.Count is 0) return [];

        var live = products.Read(ids, withStock).ToDictionary(product => product.Uid);

        var answers = new List<BulkCreateExistingProduct>();
        // Kept in search order, best first, skipping ids the live read no longer returns.
        answers.AddRange(ids.Where(live.ContainsKey).Select(uid => live[uid])
            .Where(product => !product.IsOption).Take(take));
        return answers;
    }

    /// <summary>Keeps a sweep's answers only while their catalogue is still the one being judged against.</summary>
    private ConcurrentDictionary<string, Guid?> MemoryFor(ProductSearchCatalogue snapshot)
    {
        lock (gate)
        {
            // A different catalogue than the one these answers came from cannot reuse them, and a memory
            // grown past its cap starts over.
            if (!ReferenceEquals(remembered, snapshot) || matchedByName.Count > MemoryCap)
            {
                remembered = snapshot;
                matchedByName = new ConcurrentDictionary<string, Guid?>(StringComparer.Ordinal);
            }
            return matchedByName;
        }
    }

    /// <summary>
    /// The catalogue products sweeping found for what this name says about itself, in sweeping's own order.
    /// </summary>
    /// <remarks>
    /// The full words are searched first, then again with up to two trailing words dropped, as long as at
    /// least two words are left.
    /// </remarks>
    private static List<Guid> CandidatesOf(ProductSearchCatalogue snapshot, string name)
    {
        var tokens = BulkCreateNearNames.Tokens(name);
        var pending = new List<Guid>();
        var pendingKept = new HashSet<Guid>();
        for (var dropped = 0; dropped <= 2; dropped++)
        {
            // The full name needs one word, a shortened one at least two, so "red wool scarf" is
            // searched as itself and as "red wool", never as "red".
            if (tokens.Count - dropped < (dropped is 0 ? 1 : 2)) break;
            // The trailing space is part of the searched text.
            var cell = $"{string.Join(' ', tokens.Take(tokens.Count - dropped))} ";
            // A product found by an earlier, longer search keeps its earlier place.
            foreach (var match in snapshot.Match(cell, TitleFields, false, 6).Matches)
                if (pendingKept.Add(match.ProductUid)) pending.Add(match.ProductUid);
        }
        return pending;
    }

    /// <summary>Judges each pending name against its candidates and remembers the answers while the catalogue is unchanged.</summary>
    private Dictionary<string, Guid?> Resolve(ProductSearchCatalogue snapshot,
        Dictionary<string, List<Guid>> pending, ConcurrentDictionary<string, Guid?> known,
        CancellationToken cancellationToken)
    {
        var candidates = new HashSet<Guid>();
        foreach (var guid in pending.Values.SelectMany(each => each)) candidates.Add(guid);
        var candidateRows = candidates.Count is 0 ? new Dictionary<Guid, BulkCreateExistingProduct>()
            : products.Read([.. candidates], false)
                .ToDictionary(product => product.Uid);

        var worked = new Dictionary<string, Guid?>();
        foreach (var (name, roster) in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Guid? chosen = null;
            foreach (var uid in roster)
                if (candidateRows.TryGetValue(uid, out var candidate)
                    && !string.Equals(KeyOf(candidate.Name), name, StringComparison.Ordinal)
                    && BulkCreateNearNames.IsNear(name, candidate.Name))
                {
                    chosen = uid;
                    break;
                }

            // A null answer is stored too, so a name with no match is not swept again under the
            // same catalogue.
            worked[name] = chosen;
        }

        lock (gate)
        {
            // Written only while these answers are still the ones this catalogue stands for, and only the
            // names this call actually asked about.
            if (ReferenceEquals(remembered, snapshot))
                foreach (var (name, guid) in worked)
                    known[name] = guid;
        }

        return worked;
    }

    private static string KeyOf(string? name) => ImportText.Fold(name ?? string.Empty);
}
