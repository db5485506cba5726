/*
 * Moves a set of products into one category as an all-or-nothing step. The guarded-operation base
 * works from the permission, origination and lock settings declared here. ExecuteAsync first
 * checks the selection and the target category, then checks each product. It then adds every
 * variant of each selected parent, and stops with the refusals if any product failed. Otherwise it
 * writes all changed products in one UpdateMany call, then writes one audit entry per moved
 * product naming the old and new category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>A product a move could not cover, and why.</summary>
public readonly record struct MoveRefusal(
    Guid ProductUid,
    string Name,
    MoveRefusalReason Reason);

/// <summary>The products to move, and the category they are to
/// land in.</summary>
public readonly record struct MoveProductsRequest(
    IReadOnlyList<Guid> ProductUids,
    Guid CategoryUid);

/// <summary>Whether — how many — the products landed.</summary>
public readonly record struct MoveProductsOutcome(
    MoveProductsVerdict Verdict,
    int Moved,
    int AlreadyThere,
    IReadOnlyList<Guid> MovedUids,
    IReadOnlyList<MoveRefusal> Refusals)
{
    /// <summary>
    /// Shared result for early exits before any product is moved: both counts are zero and both
    /// lists are empty.
    /// </summary>
    internal static MoveProductsOutcome Refused(
        MoveProductsVerdict verdict) =>
        new(verdict, 0, 0, [], []);
}

/// <summary>The use case behind moving products: the
/// operator picks products — a whole parent's variants with it, the rule being
/// that they cannot be moved alone — and sends them to another category.</summary>
public sealed class MoveProductsToCategoryOperation
    : GuardedOperation<MoveProductsRequest, MoveProductsOutcome>
{
    private readonly IProductStore products;
    private readonly ICategoryStore categories;

    internal MoveProductsToCategoryOperation(
        IProductStore products,
        ICategoryStore categories,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.products = products;
        this.categories = categories;
    }

    protected override PermissionKey RequiredPermission
        => Permissions.ProductEdit;

    protected override OriginationClass Originates
        => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.Product;

    protected override async Task<MoveProductsOutcome> ExecuteAsync(
        UserActor actor,
        MoveProductsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A null list counts as empty, and duplicates are dropped so a uid sent twice is checked
        // and counted once.
        List<Guid> requested = (request.ProductUids ?? [])
            .Distinct()
            .ToList();
        if (requested.Count == 0)
        {
            return MoveProductsOutcome.Refused(MoveProductsVerdict.NothingSelected);
        }

        // The category list is read once here and reused at the end to name the old and new
        // categories in the audit text.
        IReadOnlyList<Category> allCategories = this.categories.List();
        Category? target = allCategories.FirstOrDefault(
            category => category.Uid == request.CategoryUid);
        if (target is null)
        {
            return MoveProductsOutcome.Refused(MoveProductsVerdict.UnknownCategory);
        }
        if (target.IsArchived)
        {
            return MoveProductsOutcome.Refused(MoveProductsVerdict.CategoryArchived);
        }

        // The set gives fast parent lookups, while the list keeps the caller's order for the
        // checks.
        HashSet<Guid> selected = [.. requested];
        Dictionary<Guid, Product> covered = [];
        List<MoveRefusal> refusals = [];

        foreach (Guid productUid in requested)
        {
            Product? product = this.products.Find(productUid);
            if (product is null)
            {
                refusals.Add(
                    new MoveRefusal(
                        productUid,
                        string.Empty,
                        MoveRefusalReason.UnknownProduct));
                continue;
            }

            // A variant passes only when its parent is also selected; e.g. selecting variant V
            // alone refuses V, while selecting parent P with V keeps both.
            if (product.ParentUid is { } parent && !selected.Contains(parent))
            {
                refusals.Add(
                    new MoveRefusal(
                        productUid,
                        product.Name,
                        MoveRefusalReason.VariantMovesWithParent));
                continue;
            }

            covered[productUid] = product;
        }

        // Every variant of a covered parent joins the move even if it was not selected, archived
        // ones included. Variants already covered are skipped, and one that Find does not return
        // is left out.
        foreach (Guid parentUid in this.products.ParentsAmong(
            [.. covered.Keys]))
        {
            foreach (Product variant in this.products.VariantsOf(
                parentUid,
                includeArchived: true))
            {
                if (!covered.ContainsKey(variant.Uid))
                {
                    Product? full = this.products.Find(variant.Uid);
                    if (full is not null)
                    {
                        covered[variant.Uid] = full;
                    }
                }
            }
        }

        // Any refusal stops the whole move before anything is written, so the result carries only
        // the refusals and zero counts.
        if (refusals.Count > 0)
        {
            return new MoveProductsOutcome(
                MoveProductsVerdict.ProductsRefused,
                0,
                0,
                [],
                refusals);
        }

        List<(Product Before, Product After)> planned = [];
        int alreadyThere = 0;
        // Sorting by uid with Uuid7Comparer fixes the order of the update batch, the audit entries
        // and MovedUids.
        foreach (Product product in covered.Values.OrderBy(
            static product => product.Uid, Uuid7Comparer.Instance))
        {
            // Products already in the target are counted but not rewritten; the rest get a copy
            // with only CategoryUid changed, kept beside the original for the audit.
            if (product.CategoryUid == target.Uid)
            {
                alreadyThere++;
                continue;
            }

            planned.Add((product, product with { CategoryUid = target.Uid }));
        }

        // When every covered product was already in the target, nothing is written and the verdict
        // is NoChange with that count.
        if (planned.Count == 0)
        {
            return new MoveProductsOutcome(
                MoveProductsVerdict.NoChange,
                0,
                alreadyThere,
                [],
                []);
        }

        // All moved products are stored in this single call before any audit entry is written.
        this.products.UpdateMany([.. planned.Select(static each => each.After)]);

        Dictionary<Guid, string> names = allCategories.ToDictionary(
            static category => category.Uid,
            static category => category.Name);

        // One ProductEdited entry per moved product, including variants pulled in through their
        // parent.
        foreach ((Product before, Product after) in planned)
        {
            await this.AuditAsync(
                actor,
                AuditAction.ProductEdited,
                AuditEntityType.Product,
                after.Uid,
                AuditValue.FromText(Describe(before.CategoryUid, names)),
                AuditValue.FromText(Describe(after.CategoryUid, names)),
                cancellationToken)
                .ConfigureAwait(false);
        }

        return new MoveProductsOutcome(
            MoveProductsVerdict.Applied,
            planned.Count,
            alreadyThere,
            [.. planned.Select(static each => each.After.Uid)],
            []);
    }

    /// <summary>
    /// Gives the category name and uid, e.g. category=Drinks (uid). It gives unknown for a uid
    /// missing from the list and category=none for null; invariant culture keeps the text the same
    /// in every locale.
    /// </summary>
    private static string Describe(
        Guid? categoryUid,
        Dictionary<Guid, string> names) =>
        categoryUid is { } value
            ? string.Create(CultureInfo.InvariantCulture, $"category={(names.TryGetValue(value, out string? name) ? name : "unknown")} ({value})")
            : "category=none";
}
