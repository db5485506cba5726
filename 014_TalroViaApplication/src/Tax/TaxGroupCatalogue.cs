using System.Collections.Frozen;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

/// <summary>
/// The immutable LOOKUP the app re-lists on a change: the business's computable Sets keyed
/// by Uid and by Code, and the country's category → Set defaults — built once per change,
/// never queried per line at scan speed.
/// </summary>
/// <remarks>
/// This class takes Domain models the CALLER already lists rather than a store, so it
/// carries no state beyond the frozen lookups it was built with.
/// </remarks>
public sealed class TaxGroupCatalogue
{
    private readonly FrozenDictionary<Guid, TaxGroup> byUid;
    private readonly FrozenDictionary<string, TaxGroup> byCode;
    private readonly FrozenDictionary<Guid, Guid> categoryDefaults;

    private TaxGroupCatalogue(
        FrozenDictionary<Guid, TaxGroup> byUid,
        FrozenDictionary<string, TaxGroup> byCode,
        FrozenDictionary<Guid, Guid> categoryDefaults,
        IReadOnlyList<string> unusable)
    {
        this.byUid = byUid;
        this.byCode = byCode;
        this.categoryDefaults = categoryDefaults;
        Unusable = unusable;
    }

    /// <summary>
    /// The Codes of the Sets this version CANNOT compute — surfaced explicitly, never
    /// silently dropped.
    /// </summary>
    public IReadOnlyList<string> Unusable { get; }

    /// <summary>How many Sets this catalogue can compute.</summary>
    public int Count => byUid.Count;

    /// <summary>
    /// One shared EMPTY instance, to which every tax resolution answers "untaxed" or
    /// unresolvable.
    /// </summary>
    public static TaxGroupCatalogue Empty { get; } = new(
        FrozenDictionary<Guid, TaxGroup>.Empty,
        FrozenDictionary<string, TaxGroup>.Empty,
        FrozenDictionary<Guid, Guid>.Empty,
        Array.Empty<string>());

    /// <summary>
    /// Builds one catalogue from the business's group list and the country's category →
    /// Set pairs. A Set this build cannot compute is NOT indexed — it lands in
    /// <see cref="Unusable"/> instead.
    /// </summary>
    public static TaxGroupCatalogue Build(
        IReadOnlyList<TaxGroup> groups,
        IReadOnlyDictionary<Guid, Guid> categoryDefaults)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(categoryDefaults);
        Dictionary<Guid, TaxGroup> byUid = new();
        // Ordinal, so "VAT" and "vat" are different codes, matching the lookup the activation
        // operation uses.
        Dictionary<string, TaxGroup> byCode = new(StringComparer.Ordinal);
        List<string> unusable = new();
        foreach (TaxGroup group in groups)
        {
            // Non-computable Sets are kept out of both indexes, so Find and FindByCode return null
            // for them and resolution degrades to Unresolvable.
            if (!group.IsComputable)
            {
                // Duplicated codes are added once per group, so this list can repeat a code.
                unusable.Add(group.Code);
                continue;
            }
            // A later group with the same Uid overwrites the earlier one here, while byCode keeps
            // the first; for duplicates the two lookups can return different Sets.
            byUid[group.Uid] = group;
            // First definition of a code wins.
            byCode.TryAdd(group.Code, group);
        }
        return new TaxGroupCatalogue(
            byUid.ToFrozenDictionary(),
            byCode.ToFrozenDictionary(StringComparer.Ordinal),
            categoryDefaults.ToFrozenDictionary(),
            unusable);
    }

    /// <summary>
    /// The country's default Set for a category. Null when no such pair exists or the
    /// named Set is not computable by this build.
    /// </summary>
    public TaxGroup? FindForCategory(Guid categoryUid) =>
        categoryDefaults.TryGetValue(categoryUid, out Guid groupUid) ? Find(groupUid) : null;

    /// <summary>
    /// True when the country names a default Set for this category — even when that Set
    /// is not computable by this build.
    /// </summary>
    public bool HasDefaultFor(Guid categoryUid) => categoryDefaults.ContainsKey(categoryUid);

    /// <summary>A Set by Uid; null when unknown or not computable by this build.</summary>
    public TaxGroup? Find(Guid uid) => byUid.TryGetValue(uid, out TaxGroup? group) ? group : null;

    /// <summary>A Set by Code; null when the code is empty, unknown or not computable by
    /// this build.</summary>
    public TaxGroup? FindByCode(string code) =>
        code is { Length: > 0 } && byCode.TryGetValue(code, out TaxGroup? group) ? group : null;
}

/// <summary>
/// Which precedence level produced a resolution — reported with the reason rather than
/// collapsing "no Set configured at any level" into the same silence as "this Set cannot
/// be computed".
/// </summary>
public enum TaxGroupSource
{
    /// <summary>No level named any Set and the business default is unset — the product is
    /// untaxed by config.</summary>
    None,

    /// <summary>The product's own Set.</summary>
    Product,

    /// <summary>The product category's country-default Set.</summary>
    Category,

    /// <summary>The customer's own Set.</summary>
    Customer,

    /// <summary>The customer's group's Set.</summary>
    CustomerGroup,

    /// <summary>The branch's Set.</summary>
    Branch,

    /// <summary>The business-wide default Set.</summary>
    BusinessDefault,

    /// <summary>A Set was named, but the loaded catalogue cannot supply it: the named row
    /// is missing or is not computable by this build.</summary>
    Unresolvable,
}

/// <summary>
/// Input for <see cref="TaxGroupResolver"/>, naming each level at its own call site. All
/// nullable: an unset level yields to the next one down the precedence order.
/// </summary>
public readonly record struct TaxResolutionRequest(
    Guid? ProductTaxGroupUid,
    Guid? CategoryUid,
    Guid? CustomerTaxGroupUid,
    Guid? CustomerGroupTaxGroupUid,
    Guid? BranchTaxGroupUid);

/// <summary>
/// One resolution answer — which level decided, the winning Set (null when nothing
/// resolved), and the rates in force at the asked instant. A resolution never throws for a
/// missing or unreadable configured group: it degrades to
/// <see cref="TaxGroupSource.Unresolvable"/> with no Set and no rates.
/// </summary>
public readonly record struct TaxResolution(
    TaxGroupSource Source,
    TaxGroup? Group,
    IReadOnlyList<Core.Monetary.TaxRate> Rates)
{
    /// <summary>False only when a named Set could not be resolved.</summary>
    public bool IsResolved => Source != TaxGroupSource.Unresolvable;

    /// <summary>The untaxed answer (no level configured).</summary>
    public static TaxResolution Untaxed { get; } = new(
        TaxGroupSource.None, null, Array.Empty<Core.Monetary.TaxRate>());
}

/// <summary>
/// Resolves which tax Set decides for a line at one instant — product → category default →
/// customer → customer group → branch → business default.
/// </summary>
/// <remarks>
/// PURE over an injected catalogue accessor and a business-default code accessor — nothing
/// reaches a store, so every precedence level and the unresolvable-group degradation can be
/// tested without a database.
/// </remarks>
public sealed class TaxGroupResolver
{
    private readonly Func<TaxGroupCatalogue> catalogue;
    private readonly Func<string?> defaultGroupCode;

    /// <param name="catalogue">The published catalogue, re-read on EVERY resolution, so a
    /// swapped snapshot is picked up by the next sale.</param>
    /// <param name="defaultGroupCode">The business-wide default Set's Code, null or empty
    /// when unset.</param>
    /// <exception cref="ArgumentNullException"><paramref name="catalogue"/> or
    /// <paramref name="defaultGroupCode"/> is null.</exception>
    public TaxGroupResolver(
        Func<TaxGroupCatalogue> catalogue,
        Func<string?> defaultGroupCode)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(defaultGroupCode);
        this.catalogue = catalogue;
        this.defaultGroupCode = defaultGroupCode;
    }

    /// <summary>Resolves the product and category levels plus the business default; the
    /// customer, customer group and branch levels stay absent.</summary>
    public TaxResolution Resolve(
        Guid? productTaxGroupUid, Guid? categoryUid, long instantUtc) =>
        Resolve(new TaxResolutionRequest(productTaxGroupUid, categoryUid, null, null, null),
            instantUtc);

    /// <summary>Resolves all six levels in precedence order. The first level that names a
    /// Set decides; when that Set is absent from the catalogue the answer is
    /// <see cref="TaxGroupSource.Unresolvable"/> rather than a fall-through.</summary>
    public TaxResolution Resolve(TaxResolutionRequest request, long instantUtc)
    {
        // Read once, so every level of this resolution sees the same snapshot even if another is
        // published mid-call.
        TaxGroupCatalogue current = catalogue();
        // A named product Set decides outright: if the catalogue lacks it, the answer is
        // Unresolvable and the lower levels are never consulted.
        if (request.ProductTaxGroupUid is { } productUid)
        {
            return Apply(current.Find(productUid), TaxGroupSource.Product, instantUtc);
        }
        // The category level decides whenever the country names a default, even one this build
        // cannot compute; that case yields Unresolvable instead of falling through to the customer
        // level.
        if (request.CategoryUid is { } categoryUid && current.HasDefaultFor(categoryUid))
        {
            return Apply(current.FindForCategory(categoryUid), TaxGroupSource.Category, instantUtc);
        }
        if (request.CustomerTaxGroupUid is { } customerUid)
        {
            return Apply(current.Find(customerUid), TaxGroupSource.Customer, instantUtc);
        }
        if (request.CustomerGroupTaxGroupUid is { } customerGroupUid)
        {
            return Apply(current.Find(customerGroupUid), TaxGroupSource.CustomerGroup, instantUtc);
        }
        if (request.BranchTaxGroupUid is { } branchUid)
        {
            return Apply(current.Find(branchUid), TaxGroupSource.Branch, instantUtc);
        }
        string? defaultCode = defaultGroupCode();
        // Null and empty both mean "no default", giving the untaxed answer rather than an
        // unresolvable one.
        if (defaultCode is not { Length: > 0 })
        {
            return TaxResolution.Untaxed;
        }
        // A default code that is set but unknown or not computable yields Unresolvable, not
        // Untaxed.
        return Apply(current.FindByCode(defaultCode), TaxGroupSource.BusinessDefault, instantUtc);
    }

    private static TaxResolution Apply(
        TaxGroup? group, TaxGroupSource source, long instantUtc) =>
        group is null
            ? new TaxResolution(TaxGroupSource.Unresolvable, null, Array.Empty<Core.Monetary.TaxRate>())
            : new TaxResolution(source, group, group.RatesAt(instantUtc));
}
