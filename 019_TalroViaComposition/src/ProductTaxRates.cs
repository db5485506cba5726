using TalroVia.Application.Security;
using TalroVia.Application.Tax;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Tax;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// The READ side of the shop's sales tax groups, projected onto the presentation contract
/// <see cref="IProductTaxRates"/> for product maintenance. It holds a snapshot of the shop's
/// TaxGroups and categories. Rates are read through <see cref="SalesTaxRates"/>. It also offers
/// the permission-gated plain-group ensure that a product save awaits.
///
/// <para>The snapshot is replaced only by <see cref="Refresh"/>; no event subscription runs here.
/// <see cref="CanManageTax"/> is evaluated on every call, so a role change takes effect at the
/// next call.</para>
/// </summary>
internal sealed class ProductTaxRates : IProductTaxRates
{
    /// <summary>The category chain is walked at most this many steps.</summary>
    private const int MaximumCategoryDepth = 5;

    private readonly Func<long> effectiveNow;
    private readonly Func<bool> shopDeclaredRegistered;
    private readonly Func<bool> canManageTax;
    private readonly Func<decimal, CancellationToken, Task<GuardedOutcome<EnsureSalesTaxGroupOutcome>>> ensure;

    private readonly Func<CancellationToken, Task<bool>> startCharging;

    private volatile Snapshot snapshot = Snapshot.Empty;

    public ProductTaxRates(
        Func<long> effectiveNow,
        Func<bool> shopDeclaredRegistered,
        Func<bool> canManageTax,
        Func<decimal, CancellationToken, Task<GuardedOutcome<EnsureSalesTaxGroupOutcome>>> ensure,
        Func<CancellationToken, Task<bool>> startCharging)
    {
        this.effectiveNow = effectiveNow;
        this.shopDeclaredRegistered = shopDeclaredRegistered;
        this.canManageTax = canManageTax;
        this.ensure = ensure;
        this.startCharging = startCharging;
    }

    /// <inheritdoc />
    public bool ChargesTax => shopDeclaredRegistered()
        || snapshot.Groups.Any(group => group.IsAdoptable && group.Treatment == TaxTreatment.Standard);

    /// <inheritdoc />
    public bool CanManageTax => canManageTax();

    /// <summary>
    /// Renews the snapshot from a settled tax-group list and the shop's active categories.
    /// </summary>
    public void Refresh(IReadOnlyList<TaxGroup> groups, IReadOnlyList<Category> categories)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(categories);

        var byUid = new Dictionary<Guid, TaxGroup>();
        foreach (var group in groups)
        {
            // On duplicate uids the later group in the list wins in ByUid, while Groups keeps
            // every entry.
            byUid[group.Uid] = group;
        }

        var categoryEntries = new Dictionary<Guid, CategoryEntry>();
        foreach (var category in categories)
        {
            categoryEntries[category.Uid] = new CategoryEntry(category.ParentUid, category.DefaultTaxGroupUid);
        }

        // The new snapshot is built fully before this single reference write, so readers see
        // either the old snapshot or the new one, never a mix.
        snapshot = new Snapshot(groups, byUid, categoryEntries);
    }

    /// <inheritdoc />
    public TaxRateInfo? RateOf(Guid? groupUid)
    {
        // Null, or a uid not in the current snapshot, gives null; a group removed by the last
        // Refresh is treated as unknown.
        if (!groupUid.HasValue || !snapshot.ByUid.TryGetValue(groupUid.Value, out var group))
        {
            return null;
        }

        // The rate depends on the effective time, so the same group can give a different rate or
        // none at different calls.
        SalesTaxRate? rate = SalesTaxRates.RateOf(group, effectiveNow());
        return rate is { } known
            ? new TaxRateInfo(known.Percent, known.IsPlain, group.Name)
            : null;
    }

    /// <inheritdoc />
    public Guid? CategoryGroup(Guid? categoryUid)
    {
        Guid? uid = categoryUid;
        Snapshot current = snapshot;
        // Walks at most five levels from the category up its parents, so a cycle or a very deep
        // chain ends with null rather than looping.
        for (int step = 0; step < MaximumCategoryDepth && uid.HasValue; step++)
        {
            // A category missing from the snapshot (unknown, inactive, or a dangling parent) ends
            // the walk with null instead of skipping to an ancestor.
            if (!current.Categories.TryGetValue(uid.Value, out CategoryEntry entry))
            {
                return null;
            }

            // The nearest category with its own default wins; parents are consulted only when
            // every closer level has none.
            if (entry.DefaultTaxGroupUid is { } group)
            {
                return group;
            }

            uid = entry.ParentUid;
        }

        return null;
    }

    public Guid? FindGroup(decimal percent) => SalesTaxRates.FindPlainGroup(snapshot.Groups, percent, effectiveNow());

    /// <summary>Finds or creates the plain sales tax group for a percent. An invalid percent is
    /// refused, and an existing plain group is adopted. Creation requires the tax permission and
    /// runs through the guarded ensure.</summary>
    public async Task<SalesTaxGroupResult> EnsureGroupAsync(decimal percent, CancellationToken cancellationToken)
    {
        if (!SalesTaxRates.IsValidPercent(percent))
        {
            return new SalesTaxGroupResult(SalesTaxGroupVerdict.Invalid, null);
        }

        // An existing plain group is adopted without the tax permission; only creation is gated.
        if (FindGroup(percent) is { } createCapable)
        {
            return new SalesTaxGroupResult(SalesTaxGroupVerdict.Found, createCapable);
        }

        // Checked here before calling ensure; the guard's Forbidden verdict is still mapped below,
        // since the permission can change between the two checks.
        if (!CanManageTax)
        {
            return new SalesTaxGroupResult(SalesTaxGroupVerdict.NotPermitted, null);
        }

        GuardedOutcome<EnsureSalesTaxGroupOutcome> outcome = await ensure(percent, cancellationToken).ConfigureAwait(false);
        return outcome.Verdict switch
        {
            GuardVerdict.Executed => outcome.Result.Verdict switch
            {
                EnsureSalesTaxGroupVerdict.Found => new SalesTaxGroupResult(SalesTaxGroupVerdict.Found, outcome.Result.GroupUid),
                EnsureSalesTaxGroupVerdict.Created => new SalesTaxGroupResult(SalesTaxGroupVerdict.Created, outcome.Result.GroupUid),
                EnsureSalesTaxGroupVerdict.Invalid => new SalesTaxGroupResult(SalesTaxGroupVerdict.Invalid, null),
                _ => new SalesTaxGroupResult(SalesTaxGroupVerdict.Unavailable, null),
            },
            GuardVerdict.PermissionDenied => new SalesTaxGroupResult(SalesTaxGroupVerdict.NotPermitted, null),
            _ => new SalesTaxGroupResult(SalesTaxGroupVerdict.Unavailable, null),
        };
    }

    public async Task<bool> StartChargingAsync(CancellationToken cancellationToken)
    {
        // Without the tax permission this returns false without calling startCharging.
        if (!CanManageTax)
        {
            return false;
        }

        return await startCharging(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>An immutable, atomically swapped (volatile reference) snapshot of the TaxGroups and
    /// categories a settled refresh observed.</summary>
    private sealed record Snapshot(
        IReadOnlyList<TaxGroup> Groups,
        IReadOnlyDictionary<Guid, TaxGroup> ByUid,
        IReadOnlyDictionary<Guid, CategoryEntry> Categories)
    {
        internal static Snapshot Empty { get; } = new(
            [],
            new Dictionary<Guid, TaxGroup>(),
            new Dictionary<Guid, CategoryEntry>());
    }

    private readonly record struct CategoryEntry(Guid? ParentUid, Guid? DefaultTaxGroupUid);
}
