using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

// Product tree view: the category hierarchy with a per-category product count.
// A pure read. A parent's branch is gathered under it, in the order the
// repository lists the categories. A category that no root reaches (its parent
// chain loops back on itself) is drawn as a root of its own rather than lost.
//
// request picks whether archived categories are shown:
//   - request = true offers the whole list, archived categories included.
//   - request = false drops an archived row and everything nested under it.

public sealed class ViewCategoryTreeOperation : GuardedOperation<bool, CategoryTree>
{
    private readonly ICategoryStore categories;
    private readonly ICatalogueCountSource counts;

    internal ViewCategoryTreeOperation(
        ICategoryStore categories,
        ICatalogueCountSource counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        this.categories = categories;
        this.counts = counts;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Category;

    protected override Task<CategoryTree> ExecuteAsync(
        UserActor actor,
        bool request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        IReadOnlyList<Category> all = this.categories.List();
        CategoryProductCounts held = this.counts.ProductsPerCategory();
        HashSet<Guid> known = all.Select(category => category.Uid).ToHashSet();

        // Only parents present in the list and not the category itself make a child edge, so a
        // self-parented or orphaned category never appears as a child and is drawn as a root.
        ILookup<Guid, Category> childrenOf = all
            .Where(category => category.ParentUid is { } parent
                            && known.Contains(parent)
                            && parent != category.Uid)
            .ToLookup(category => category.ParentUid!.Value);
        // Shared across every root so each category is drawn once, and read afterwards to find
        // categories no root reached.
        var drawn = new HashSet<Guid>();

        var roots = new List<CategoryTreeNode>();
        // Same test as the lookup, negated: a category is either a child here or a root, never
        // both.
        foreach (Category root in all.Where(category =>
                     category.ParentUid is not { } parent
                     || !known.Contains(parent)
                     || parent == category.Uid))
        {
            roots.Add(this.Node(childrenOf, held, drawn, request, root));
        }

        // A category whose parent chain loops is reached from none of the roots
        // above; it is drawn as a root of its own, in the list's order.
        foreach (Category category in all.Where(category => !drawn.Contains(category.Uid)))
        {
            roots.Add(this.Node(childrenOf, held, drawn, request, category));
        }

        // Products with no category plus those pointing at a category missing from the list;
        // neither reaches any node.
        int unlisted = held.WithoutCategory
            + held.ByCategory.Where(entry => !known.Contains(entry.Key)).Sum(entry => entry.Value);

        // Grand total over every count, e.g. 40 in categories plus 5 uncategorised gives 45,
        // whether or not archived rows are hidden.
        int everyWhere = held.ByCategory.Values.Sum() + held.WithoutCategory;

        return Task.FromResult(new CategoryTree(
            request ? roots : roots.Where(root => !root.Category.IsArchived).ToList(),
            unlisted,
            everyWhere));
    }

    // A node holds the category itself and the categories beneath it, the
    // children ordered by the list the repository returned. drawn marks every
    // category such a subtree reaches.
    private CategoryTreeNode Node(
        ILookup<Guid, Category> childrenOf,
        CategoryProductCounts held,
        HashSet<Guid> drawn,
        bool request,
        Category category)
    {
        // Marked before recursing, so a loop in the parent chain stops at the first category seen
        // again instead of recursing forever.
        drawn.Add(category.Uid);

        var below = new List<CategoryTreeNode>();
        foreach (Category child in childrenOf[category.Uid])
        {
            // A category already drawn is not drawn again.
            if (!drawn.Contains(child.Uid))
            {
                below.Add(this.Node(childrenOf, held, drawn, request, child));
            }
        }

        // A category with no entry in the counts holds zero products of its own.
        int own = held.ByCategory.TryGetValue(category.Uid, out int count) ? count : 0;
        return new CategoryTreeNode(
            category,
            own,
            own + below.Sum(child => child.TotalProductCount),
            request ? below : below.Where(child => !child.Category.IsArchived).ToList());
    }

}
