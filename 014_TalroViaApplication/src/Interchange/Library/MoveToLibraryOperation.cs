using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Moves shop products into the library - the reverse of <see cref="MakeLibraryProductOperation"/>.
/// </summary>
/// <remarks>
/// <para>
/// A product nothing ever used becomes a library template (<see cref="MoveToLibraryAction.Move"/>). A product with use is only
/// archived (<see cref="MoveToLibraryAction.Archive"/>). A variant, a main product with variants, a product already archived and
/// an unknown product are left alone.
/// </para>
/// <para>
/// Every product is archived through <c>CatalogAdministration.Archive</c>; the moved templates and the archive count are then
/// recorded once through <see cref="ILibraryMoves"/>.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImport)]
public sealed class MoveToLibraryOperation : GuardedOperation<MoveToLibraryRequest, MoveToLibraryOutcome>
{
    private readonly IProductUseProbe probe;
    private readonly ILibraryMoves moves;
    private readonly CatalogAdministration catalog;
    private readonly IProductStore products;
    private readonly TalroVia.Application.Interchange.Products.IImportSnapshotSource snapshots;
    private readonly TalroVia.Application.Catalog.IBarcodeStore barcodes;
    private readonly LibrarySearch library;
    private readonly BranchRoleSource? role;

    /// <summary>Creates one.</summary>
    public MoveToLibraryOperation(IProductUseProbe probe, ILibraryMoves moves, CatalogAdministration catalog, IProductStore products,
        TalroVia.Application.Interchange.Products.IImportSnapshotSource snapshots, TalroVia.Application.Catalog.IBarcodeStore barcodes,
        LibrarySearch library, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource role)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(library);
        this.probe = probe;
        this.moves = moves;
        this.catalog = catalog;
        this.products = products;
        this.snapshots = snapshots;
        this.barcodes = barcodes;
        this.library = library;
        this.role = role;
    }

    /// <summary>Archiving a product already has its own permission - migrating one into the library never needs more.</summary>
    protected override PermissionKey RequiredPermission
        => Permissions.ProductArchive;

    /// <summary>No origination class: this is a staff operation on the local machine.</summary>
    protected override OriginationClass Originates
        => OriginationClass.None;

    /// <summary>A locked shift moves no product into the library.</summary>
    protected override bool BlockedWhileLocked
        => true;

    /// <summary>The same product the template and the archive are about - the refusal sits against it.</summary>
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.CatalogueLibrary;

    /// <summary>Re-reads every listed product, decides its leg, archives it and records the moves.</summary>
    protected override async Task<MoveToLibraryOutcome> ExecuteAsync(UserActor actor, MoveToLibraryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (role != null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            // A client peer does nothing and reports the refusal through the flag, with every
            // count at zero.
            return new MoveToLibraryOutcome(0, 0, 0, 0, true);
        }

        var uids = new List<Guid>();
        // Duplicate uids are collapsed first. ToDictionary below would throw on a repeated uid,
        // and a product must not be archived twice.
        uids.AddRange(request.ProductUids.Distinct());
        var found = products.FindMany(uids);
        var decisions = MoveToLibraryRule.Decide(products, uids, found, probe.UsesOf(uids));
        var byUid = found.ToDictionary(each => each.Uid);
        // One read per operation: category and brand columns on the template are NAMES, so the catalogue is read once here.
        // A product with no category/brand is a blank column, never an error
        var snapshot = snapshots.Load();
        var categories = CategoryPaths(snapshot);
        var brands = snapshot.Brands.ToDictionary(each => each.Uid, each => each.Name);

        var moved = new List<MovedProductFacts>();
        var archived = 0;
        var leftAlone = 0;
        var refused = 0;
        foreach (var decision in decisions)
        {
            if (decision.Action == MoveToLibraryAction.LeaveAlone)
            {
                leftAlone++;
                continue;
            }

            // A non-leave decision is made only for a product that was found, so the lookup always
            // hits.
            var listed = byUid[decision.ProductUid];

            // The archive runs to completion once started, whatever happens to the caller's token.
            var archive = await catalog.Archive.InvokeAsync(actor, new ArchiveProductRequest(listed.Uid, true), CancellationToken.None).ConfigureAwait(false);
            // A guard refusal and an edit verdict other than Applied or NoChange both count as
            // refused. NoChange is accepted, so a product already archived in the meantime still
            // proceeds.
            if (archive.Verdict != GuardVerdict.Executed || archive.Result.Verdict is not (CatalogEditVerdict.Applied or CatalogEditVerdict.NoChange))
            {
                refused++;
                continue;
            }

            if (decision.Action == MoveToLibraryAction.Archive)
            {
                archived++;
                continue;
            }

            // A MOVE re-reads the product after the archive for the template's facts
            var product = products.Find(listed.Uid) ?? listed;
            // Tags are read only when the store also implements IProductTagReader. Otherwise they
            // are empty, which gives an empty joined column.
            var tags = products is IProductTagReader reader && reader.TagsFor([product.Uid]).TryGetValue(product.Uid, out var productTags) ? productTags : [];
            moved.Add(new MovedProductFacts(product.Uid, product.Name, product.CategoryUid is { } categoryUid && categories.TryGetValue(categoryUid, out var path) ? path : string.Empty,
                product.BrandUid is { } brandUid && brands.TryGetValue(brandUid, out var brandName) ? brandName : string.Empty,
                product.GenericName, product.SaltComposition, product.Strength, product.DosageForm, product.StorageConditions, product.UnitCode, product.Sku,
                barcodes.ForProduct(product.Uid).FirstOrDefault(each => each.PackUid == null)?.Value ?? string.Empty, string.Join('|', tags),
                product.RetailPrice?.ToDecimal(), product.Mrp?.ToDecimal(), product.BatchTracked, product.ExpiryTracked, product.SerialTracked));
        }

        if (moved.Count > 0 || archived > 0)
        {
            // The record runs once for the whole batch, and only when something was archived or
            // moved. It also ignores the caller's token, matching the archives it reports.
            await moves.RecordMovedAsync(actor.UserUid, moved, archived, CancellationToken.None).ConfigureAwait(false);
        }

        // The refresh runs even when nothing changed, so the library never keeps showing a
        // template from before the move.
        library.Refresh();
        return new MoveToLibraryOutcome(moved.Count, archived, leftAlone, refused, false);
    }

    /// <summary>
    /// Each imported category's " > "-joined path, root to leaf, at most eight ancestors deep.
    /// </summary>
    private static Dictionary<Guid, string> CategoryPaths(Products.ImportSnapshot snapshot)
    {
        var byUid = snapshot.Categories.ToDictionary(each => each.Uid);
        var paths = new Dictionary<Guid, string>(byUid.Count);
        foreach (var category in snapshot.Categories)
        {
            var names = new List<string> { category.Name };
            var cursor = category.ParentUid;
            var guard = 0;
            // The guard caps the walk at eight ancestors. A parent cycle or a deep tree therefore
            // stops instead of looping. A parent missing from the snapshot ends the path at the
            // last known name.
            while (cursor is { } parent && byUid.TryGetValue(parent, out var up) && guard++ < 8)
            {
                // Each ancestor is inserted at the front, so the path reads from root to leaf, for
                // example "Health > Pain > Tablets".
                names.Insert(0, up.Name);
                cursor = up.ParentUid;
            }

            paths[category.Uid] = string.Join(" > ", names);
        }

        return paths;
    }
}

/// <summary>
/// Decides each listed product's leg against the re-read and the use probe - stateless, so the same reads always decide the same
/// answers.
/// </summary>
[EditionFeature(Feature.ProductImport)]
internal static class MoveToLibraryRule
{
    /// <summary>Decides one product at a time, in the given order.</summary>
    public static IReadOnlyList<MoveToLibraryDecision> Decide(IProductStore products, IReadOnlyList<Guid> uids,
        IReadOnlyList<Product> found, IReadOnlyDictionary<Guid, ProductUse> uses)
    {
        // Found products are keyed by uid. Uids that are not found are decided as NotFound below
        // rather than throwing.
        var byUid = found.ToDictionary(each => each.Uid);
        var decisions = new List<MoveToLibraryDecision>(uids.Count);
        foreach (var uid in uids)
        {
            if (!byUid.TryGetValue(uid, out var product))
            {
                decisions.Add(new MoveToLibraryDecision(uid, MoveToLibraryAction.LeaveAlone, MoveToLibraryWhy.NotFound,
                    ProductUse.None));
                continue;
            }

            // Any state other than Active is reported as already archived.
            if (product.State != ProductState.Active)
            {
                decisions.Add(new MoveToLibraryDecision(uid, MoveToLibraryAction.LeaveAlone, MoveToLibraryWhy.AlreadyArchived,
                    ProductUse.None));
                continue;
            }

            if (product.IsVariant)
            {
                decisions.Add(new MoveToLibraryDecision(uid, MoveToLibraryAction.LeaveAlone, MoveToLibraryWhy.Option,
                    ProductUse.None));
                continue;
            }

            // Variants are counted with the flag set. Any variant at all keeps a main product out,
            // because moving it would leave its variants with no parent.
            if (products.VariantsOf(uid, true).Count > 0)
            {
                decisions.Add(new MoveToLibraryDecision(uid, MoveToLibraryAction.LeaveAlone, MoveToLibraryWhy.MainProduct,
                    ProductUse.None));
                continue;
            }

            // A product missing from the use map keeps the default value. This counts as
            // ProductUse.None only when None is the default value of the enum.
            uses.TryGetValue(uid, out var use);
            decisions.Add(use == ProductUse.None
                ? new MoveToLibraryDecision(uid, MoveToLibraryAction.Move, MoveToLibraryWhy.NothingUsedIt, ProductUse.None)
                : new MoveToLibraryDecision(uid, MoveToLibraryAction.Archive, MoveToLibraryWhy.HasHistory, use));
        }

        return decisions;
    }
}
