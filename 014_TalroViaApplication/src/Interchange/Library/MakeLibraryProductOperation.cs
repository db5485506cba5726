using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Puts a library template in the shop as a <em>fresh</em> product, with the selling price, MRP, cost and minimum price the caller
/// gives, and returns its uid for the caller.
/// </summary>
/// <remarks>
/// <para>
/// Every selected item - the template itself and any options picked with it - goes through the shared <see cref="LibraryAdder"/>.
/// An item already held in the shop is not added a second time; its existing product is reported instead.
/// </para>
/// <para>
/// A client peer is refused outright: the library lives on the headquarters once networked.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImport)]
public sealed class MakeLibraryProductOperation : GuardedOperation<MakeLibraryProductRequest, MakeLibraryProductOutcome>
{
    private readonly LibraryAdder adder;
    private readonly LibrarySearch library;
    private readonly BranchRoleSource? role;

    /// <summary>
    /// Creates one.
    /// </summary>
    /// <param name="adder">Writes the fresh products.</param>
    /// <param name="library">Re-reads what is held before the add.</param>
    /// <param name="audit">Where audit rows are written.</param>
    /// <param name="branchUid">The branch this operation runs for.</param>
    /// <param name="registerUid">This register's uid.</param>
    /// <param name="role">The runtime role - a client never takes its own add.</param>
    public MakeLibraryProductOperation(LibraryAdder adder, LibrarySearch library, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid, BranchRoleSource role)
        : base(audit, branchUid, registerUid)
    {
        this.adder = adder;
        this.library = library;
        this.role = role;
    }

    /// <summary>Registering a product needs the product-create permission.</summary>
    protected override PermissionKey RequiredPermission
        => Permissions.ProductCreate;

    /// <summary>No origination class: this is a staff operation on the local machine, not a system-generated event.</summary>
    protected override OriginationClass Originates
        => OriginationClass.None;

    /// <summary>A locked shift gets no new product put on it.</summary>
    protected override bool BlockedWhileLocked
        => true;

    /// <summary>The same product the add writes - the refusal sits against what it is about.</summary>
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.CatalogueLibrary;

    /// <summary>Adds any fresh product through the shared add, then reports the products - one call per selection batch.</summary>
    protected override async Task<MakeLibraryProductOutcome> ExecuteAsync(
        UserActor actor, MakeLibraryProductRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The role is checked before any library read. Without a role source, the check is skipped
        // and the add goes ahead.
        if (role != null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.NotMainComputer, null, null, null);
        }

        // An unknown main item refuses the whole batch before any option is looked at.
        if (library.Find(request.ItemUid) == null)
        {
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.Refused, null, AddLibraryReason.UnknownItem, null);
        }

        var plans = new List<(Guid ItemUid, decimal? SellingPrice, decimal? Mrp, decimal? Cost, decimal? MinimumPrice)>
        {
            (request.ItemUid, request.SellingPrice, request.Mrp, request.Cost, request.MinimumPrice),
        };

        // Each option carries its own selling price, MRP and cost; options have no minimum price here.
        plans.AddRange((request.AlsoOptions ?? Array.Empty<MakeLibraryOption>())
            .Select(also => (also.ItemUid, also.SellingPrice, also.Mrp, also.Cost, MinimumPrice: (decimal?)null)));

        // An item already in the shop is reported with its existing product, never added a second time.
        var already = new List<AddedLibraryItem>();
        var fresh = new List<(Guid ItemUid, decimal? SellingPrice, decimal? Mrp, decimal? Cost, decimal? MinimumPrice)>();
        foreach (var plan in plans)
        {
            var item = library.Find(plan.ItemUid);
            // The item is looked up again for every plan, options included. An option uid the
            // library does not know gives null here and falls through to the fresh list; only the
            // main item was checked earlier.
            var held = item == null ? null : ProductHeldFor(item);
            if (held != null)
            {
                // The item is non-null here, because a held product can only come from a found
                // item.
                already.Add(new AddedLibraryItem(item!.Uid, held.Value, null));
                continue;
            }

            fresh.Add(plan);
        }

        if (fresh.Count == 0)
        {
            // All selections are already held, so nothing is written. The main item's product is
            // reported when it is among them; otherwise the uid is null.
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.AlreadyInShop,
                already.FirstOrDefault(each => each.ItemUid == request.ItemUid)?.ProductUid, null, already);
        }

        var items = new List<AddLibraryItem>(fresh.Count);
        var serialTracked = new HashSet<Guid>();
        foreach (var plan in fresh)
        {
            // A selling price above zero passes through. Anything else (null, zero or negative)
            // becomes 0 when no-price rows are allowed, else null. For example, -5 with
            // AllowNoPrice gives 0, and without it gives null.
            items.Add(new AddLibraryItem(plan.ItemUid,
                plan.SellingPrice is > 0m ? plan.SellingPrice : (request.AllowNoPrice ? 0m : null),
                null,
                plan.Cost,
                plan.Mrp,
                plan.MinimumPrice,
                request.PackUnit,
                null,
                null,
                null,
                plan.ItemUid == request.ItemUid ? request.PackPrices : null,
                plan.ItemUid == request.ItemUid ? request.PackSizes : null));

            // With no-price rows allowed, a row without a selling price whose item (and parent) tracks no devices is handed to
            // the add in its own set.
            if (request.AllowNoPrice && plan.SellingPrice is not > 0m && !TracksDevices(plan.ItemUid))
            {
                // Only the main item's uid can match request.ItemUid, so only it carries the pack
                // prices and sizes. Options always go to the add without them.
                serialTracked.Add(plan.ItemUid);
            }
        }

        var added = await adder.AddAsync(actor, new AddPlan(items, null, string.Empty, Guid.Empty, null, request.AllowNoPrice,
            0, serialTracked, null, false), cancellationToken).ConfigureAwait(false);
        if (added.Verdict == AddFromLibraryVerdict.Refused)
        {
            // Only the first refusal's reason is surfaced. An empty refusal list gives a null
            // reason.
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.Refused, null, added.Refusals.Count > 0 ? added.Refusals[0].Reason : null, null);
        }

        if (added.Products.Count == 0)
        {
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.NotWritten, null, AddLibraryReason.NotWritten, null);
        }

        // Held products come first, then the ones just added. The main item is searched in both,
        // so the main item can come back as Made even when only options were fresh.
        var products = already.Concat(added.Products).ToArray();
        var made = products.FirstOrDefault(each => each.ItemUid == request.ItemUid);
        if (made == null)
        {
            return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.NotWritten, null, AddLibraryReason.NotWritten, products);
        }

        // Pack size changes are audited against the product: old values are the catalogue's, new values the shop's.
        if (made.PackSizeChanges is { Count: > 0 } sizeChanges)
        {
            // The pairs are written as "code=value" joined with ';', using the invariant culture,
            // so decimal separators do not follow the register's locale.
            await AuditAsync(actor, AuditAction.PackLevelChanged, AuditEntityType.Product,
                made.ProductUid,
                AuditValue.FromText(string.Join(';', sizeChanges.Select(change => FormattableString.Invariant($"{change.UnitCode}={change.Catalogue}")))),
                AuditValue.FromText(string.Join(';', sizeChanges.Select(change => FormattableString.Invariant($"{change.UnitCode}={change.Shop}")))),
                cancellationToken).ConfigureAwait(false);
        }

        return new MakeLibraryProductOutcome(MakeLibraryProductVerdict.Made, made.ProductUid, null, products);
    }

    /// <summary>
    /// Whether a selected item is serial-tracked itself, or its parent is.
    /// </summary>
    private bool TracksDevices(Guid itemUid)
    {
        var item = library.Find(itemUid);
        // The parent counts only when the library finds it. A missing parent is treated as not
        // tracking.
        return item != null && (item.SerialTracked || (item.ParentUid is { } parent && library.Find(parent) is { SerialTracked: true }));
    }

    /// <summary>
    /// The shop product an already-held item belongs to - the item's own product when it is in the shop, else the shop product
    /// found for it, else <see langword="null"/>.
    /// </summary>
    private Guid? ProductHeldFor(LibraryItem item)
    {
        // A template marked in the shop answers with its own product uid, provided it carries one.
        if (item.State == LibraryItemState.InShop && item.ProductUid is { } own)
        {
            return own;
        }

        // Only an item still in the library that the library sees in the shop (registered by its
        // barcode or SKU) is searched further. Every other state counts as not held.
        if (item.State != LibraryItemState.InLibrary || !library.IsInShop(item))
        {
            return null;
        }

        return library.FindShopProductOf(item);
    }
}
