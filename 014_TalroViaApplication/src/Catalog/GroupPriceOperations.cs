using System.Globalization;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>One storage read of one group's prices: whether the group was found, its discount, the rows read, and how many rows matched.</summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record GroupPricePage(
    bool GroupFound,
    long DiscountScaledPercentage,
    IReadOnlyList<GroupPriceRow> Rows,
    int Matching);

/// <summary>The rules every group price operation judges and records by.</summary>
[EditionFeature(Feature.CustomerGroups)]
internal static class GroupPriceRules
{
    /// <summary>
    /// Why one saved price cannot stand, in the one order every screen and the operation agree on — or <c>null</c> where nothing stands.
    /// Negative, then parent, then below the minimum, then above the MRP ceiling.
    /// </summary>
    internal static GroupPriceRefusalReason? Refuse(GroupPriceProduct product, Money price, Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? taxRatesOf = null) =>
        price.IsNegative ? GroupPriceRefusalReason.Negative
        : product.IsParent ? GroupPriceRefusalReason.VariantParent
        : product.Minimum is { } minimum && price < minimum ? GroupPriceRefusalReason.BelowMinimum
        : MrpCeiling.Positive(product.Mrp) is { } ceiling
          && MrpCeiling.ExceedsAtSave(
              price,
              product.PriceIsTaxInclusive,
              taxRatesOf?.Invoke(product.TaxGroupUid, product.CategoryUid) ?? Array.Empty<TaxRate>(),
              ceiling,
              default) ? GroupPriceRefusalReason.AboveMrp
        : null;

    /// <summary>
    /// One change as the audit record says it. A missing price reads as "none".
    /// </summary>
    internal static AuditValue Describe(CustomerGroup group, Money? price) => AuditValue.FromText(string.Create(
        CultureInfo.InvariantCulture,
        $"group:{group.Uid:D}|{group.Name};price_e4={(price is { } value ? value.ScaledUnits.ToString(CultureInfo.InvariantCulture) : "none")}"));

    /// <summary>
    /// Writes one audit line for every row the storage read committed, with the group's price for it before and after.
    /// </summary>
    internal static Task AuditAll(IReadOnlyList<GroupPriceWritten> written, CustomerGroup group, Func<GroupPriceWritten, AuditValue, AuditValue, Task> write) =>
        Task.WhenAll(written.Select(change => write(change, Describe(group, change.Before), Describe(group, change.After))));
}

/// <summary>
/// Set a group's prices on the given products, for a named group: one screen's worth, in one storage round trip, judged once over the
/// whole set.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed class SetGroupPricesOperation : GuardedOperation<SetGroupPricesRequest, GroupPriceChangeOutcome>
{
    /// <summary>How many rows one request may carry.</summary>
    private const int MaximumRows = SetGroupPricesRequest.MaxChanges;

    private readonly IGroupPriceStore store;
    private readonly ICustomerGroupStore groups;
    /// <summary>
    /// Left null until a resolver is given, in which case the MRP check sees no tax lines; this is
    /// the only field not fixed at construction.
    /// </summary>
    private Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? taxRatesOf;

    /// <summary>Builds the operation.</summary>
    /// <param name="store">The prices.</param>
    /// <param name="groups">The groups — asked once, for the group's name as the trail records it.</param>
    /// <param name="audit">The audit trail; required to reach the closed lock.</param>
    /// <param name="branchUid">This branch's GUID v7 identifier.</param>
    /// <param name="registerUid">Register the caller sits at.</param>
    /// <param name="branchRole">Effective branch role for pre-persist tier checks; optional for override default.</param>
    public SetGroupPricesOperation(
        IGroupPriceStore store,
        ICustomerGroupStore groups,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(groups);

        this.store = store;
        this.groups = groups;
    }

    /// <summary>Which statutory tax lines the caller uses for the MRP ceiling check.</summary>
    public void UseTaxRates(Func<Guid?, Guid?, IReadOnlyList<TaxRate>> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        // A later call replaces the earlier resolver, and requests that run afterwards judge
        // against the new one.
        taxRatesOf = resolver;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.PricingManage;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

    /// <inheritdoc/>
    protected override async Task<GroupPriceChangeOutcome> ExecuteAsync(UserActor actor, SetGroupPricesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Changes);

        // An empty selection and one over the row limit are both turned away before the group is
        // looked up, so neither costs a store read.
        if (request.Changes.Count == 0)
        {
            // The outcome carries zero applied rows and no refusals for every verdict but Applied
            // and Refused.
            return new GroupPriceChangeOutcome(GroupPriceVerdict.SelectionEmpty, 0, []);
        }

        if (request.Changes.Count > MaximumRows)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.SelectionTooLarge, 0, []);
        }

        /* A product stated twice is refused outright, before a row is judged, with every repeated product named. */
        var repeated = request.Changes.GroupBy(change => change.ProductUid)
            .Where(same => same.Count() > 1)
            .Select(same => new GroupPriceRefusal(same.Key, GroupPriceRefusalReason.Repeated, Minimum: null, Ceiling: null))
            .ToArray();
        if (repeated.Length > 0)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.Refused, 0, repeated);
        }

        var group = groups.Find(request.GroupUid);
        // An archived group takes no new prices, answered the same as a group that does not exist.
        if (group is null || group.IsArchived)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.GroupUnavailable, 0, []);
        }

        // Cancellation is honoured up to the store write; once the write has run, the audit still
        // goes ahead for the rows it committed.
        cancellationToken.ThrowIfCancellationRequested();
        // Every row is judged and written in this single store call; any refusal means the verdict
        // is refused with zero applied, and no audit line is written.
        var result = store.Write(
            group.Uid,
            [.. request.Changes.Select(change => new GroupPriceWrite(change.ProductUid, change.Price))],
            actor.UserUid,
            (product, price) => GroupPriceRules.Refuse(product, price, taxRatesOf));
        // Refusals are checked before written rows, so a request with any refusal never reports a
        // partial count.
        if (result.Refusals.Count > 0)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.Refused, 0, result.Refusals);
        }

        // Rows already at the asked price come back unwritten; when all are, the outcome is
        // no-change and nothing is audited.
        if (result.Written.Count == 0)
        {
            /* Everything was already as the selection asked. */
            return new GroupPriceChangeOutcome(GroupPriceVerdict.NoChange, 0, []);
        }

        // One audit line per written row, each carrying the group's price before and after, all
        // written at once; the outcome is returned only after every line has been written.
        await GroupPriceRules.AuditAll(
                result.Written,
                group,
                (change, before, after) => AuditAsync(
                    actor,
                    AuditAction.PriceListChanged,
                    AuditEntityType.PriceList,
                    change.ProductUid,
                    before,
                    after,
                    cancellationToken))
            .ConfigureAwait(false);
        return new GroupPriceChangeOutcome(GroupPriceVerdict.Applied, result.Written.Count, []);
    }
}

/// <summary>Remove one named group's standing on one product, so what the group has set there takes what the catalogue says again — nothing else is
/// touched. Idempotent: clearing a product the group has nothing for is not a refusal and writes nothing, which is what lets a clear against a screen
/// that has gone a beat stale simply work.</summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed class ClearGroupPriceOperation : GuardedOperation<ClearGroupPriceRequest, GroupPriceChangeOutcome>
{
    private readonly IGroupPriceStore store;
    private readonly ICustomerGroupStore groups;

    /// <summary>Builds the operation.</summary>
    /// <param name="store">The prices.</param>
    /// <param name="groups">The groups.</param>
    /// <param name="audit">The audit trail.</param>
    /// <param name="branchUid">This branch's GUID v7 identifier.</param>
    /// <param name="registerUid">Register the caller sits at.</param>
    /// <param name="branchRole">Effective branch role for pre-persist tier checks; optional for override default.</param>
    public ClearGroupPriceOperation(
        IGroupPriceStore store,
        ICustomerGroupStore groups,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(groups);

        this.store = store;
        this.groups = groups;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.PricingManage;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

    /// <inheritdoc/>
    protected override async Task<GroupPriceChangeOutcome> ExecuteAsync(UserActor actor, ClearGroupPriceRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Archived or missing groups are refused before the store is touched, the same as when
        // setting prices.
        var group = groups.Find(request.GroupUid);
        if (group is null || group.IsArchived)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.GroupUnavailable, 0, []);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = store.Write(
            group.Uid,
            [new GroupPriceWrite(request.ProductUid, Price: null)],
            actor.UserUid,
            (product, price) => GroupPriceRules.Refuse(product, price));
        if (result.Refusals.Count > 0)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.Refused, 0, result.Refusals);
        }

        // Nothing written means the group had no price on this product, which is a quiet no-change
        // rather than a refusal; this is what keeps the clear idempotent.
        if (result.Written.Count == 0)
        {
            return new GroupPriceChangeOutcome(GroupPriceVerdict.NoChange, 0, []);
        }

        // Clearing records under the same audit action as setting, with the after value reading
        // "none".
        await GroupPriceRules.AuditAll(result.Written, group, (change, before, after) => AuditAsync(
            actor,
            AuditAction.PriceListChanged,
            AuditEntityType.PriceList,
            change.ProductUid,
            before,
            after,
            cancellationToken)).ConfigureAwait(false);
        return new GroupPriceChangeOutcome(GroupPriceVerdict.Applied, result.Written.Count, []);
    }
}

/// <summary>
/// Every group with how far its own prices have got, for a listing screen and a picker alike.
/// </summary>
/// <remarks>
/// Where a group has a discount, the percentage-only count is the number of products with no set price in that group whose percentage price
/// cannot be reached.
/// </remarks>
[EditionFeature(Feature.CustomerGroups)]
public sealed class ViewGroupPriceSummariesOperation : GuardedOperation<GroupPriceSummaryRequest, IReadOnlyList<GroupPriceSummary>>
{
    private readonly IGroupPriceStore store;
    private readonly ICustomerGroupStore groups;
    private readonly ICustomerGroupMemberStore members;
    private readonly RoundingMode mode;

    /// <summary>Builds the operation.</summary>
    /// <param name="store">The prices.</param>
    /// <param name="groups">The groups.</param>
    /// <param name="members">Their members.</param>
    /// <param name="mode">How a percentage price is rounded.</param>
    /// <param name="audit">The audit trail; required to reach the closed lock.</param>
    /// <param name="branchUid">This branch's GUID v7 identifier.</param>
    /// <param name="registerUid">Register the caller sits at.</param>
    public ViewGroupPriceSummariesOperation(
        IGroupPriceStore store,
        ICustomerGroupStore groups,
        ICustomerGroupMemberStore members,
        RoundingMode mode,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(members);

        this.store = store;
        this.groups = groups;
        this.members = members;
        this.mode = mode;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.PricingManage;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

    /// <inheritdoc/>
    protected override Task<IReadOnlyList<GroupPriceSummary>> ExecuteAsync(UserActor actor, GroupPriceSummaryRequest request, CancellationToken cancellationToken)
    {
        // The actor is not used by the summary, so only the request is checked.
        ArgumentNullException.ThrowIfNull(request);

        /* Read once: each group's customer count, not N+1 on the summary query. */
        var counts = members.CountsByGroup();
        // Tallies are keyed by group so each group looks its own up in one step; ToDictionary
        // throws if the store returns two tallies for one group.
        var tallies = store.Tallies().ToDictionary(tally => tally.GroupUid);
        var catalogue = store.FloorProducts();
        var result = new List<GroupPriceSummary>();
        foreach (var group in groups.List())
        {
            // Archived groups are skipped unless the request asks for them, so a picker sees only
            // live groups by default.
            if (group.IsArchived && !request.IncludeArchived)
            {
                continue;
            }

            var lowered = 0;
            // A group with no discount has no percentage price to miss, so its count stays zero
            // without walking the catalogue.
            if (group.DiscountScaledPercentage > 0)
            {
                foreach (var product in catalogue)
                {
                    // A product counts toward the lowered tally only when the group has no set
                    // price on it and the discounted retail price cannot be reached, since a set
                    // price replaces the percentage price for that product.
                    if (!product.GroupsWithSetPrice.Contains(group.Uid)
                        && GroupUnitPrice.ForPercentage(product.Retail, group.DiscountScaledPercentage, product.Minimum, mode).Held)
                    {
                        lowered++;
                    }
                }
            }

            // A group with no stored prices still gets a row, with zero set prices and no
            // last-changed time, so every listed group appears in the summary.
            var tally = tallies.GetValueOrDefault(group.Uid, new GroupPriceTally(group.Uid, 0, null));
            result.Add(new GroupPriceSummary(
                group.Uid,
                group.Name,
                group.NameUrdu,
                group.IsArchived,
                counts.TryGetValue(group.Uid, out var count) ? count.Active : 0,
                group.DiscountScaledPercentage,
                tally.SetPrices,
                lowered,
                tally.LastChangedUtc));
        }

        return Task.FromResult<IReadOnlyList<GroupPriceSummary>>(result);
    }
}
