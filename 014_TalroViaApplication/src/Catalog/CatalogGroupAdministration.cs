/*
 * Manages catalog categories and brands: saving a new or existing record, and switching its
 * archived flag. CatalogGroupAdministration builds the four operations from one set of stores, ID
 * generator, audit writer and branch/register identity, and exposes them as properties. Each
 * operation sets the same GuardedOperation gate settings (product-edit permission,
 * coordinator-only origination, blocked while locked) and does its work in ExecuteAsync.
 * ExecuteAsync checks the request against the store and, on any refusal or no-op, returns a
 * CatalogGroupOutcome verdict without writing. Otherwise it writes to the store first and then
 * records one audit entry with before and after values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>Brands are a flat list — no header, no tax group, just the two names.</summary>
public readonly record struct BrandEdit(Guid Uid, string Name, string NameUrdu);

/// <summary>
/// Holds one instance of each operation, so all four act for the same branch and register and write
/// to the same audit log. Building it writes nothing.
/// </summary>
public sealed class CatalogGroupAdministration
{
    public CatalogGroupAdministration(ICategoryStore categories, IBrandStore brands, IIdGenerator ids, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
    {
        // The operation constructors are internal and do not check their arguments, so these
        // checks are the only null guard for the stores, generator and writer. registerUid and
        // branchRole may be null.
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        SaveCategory = new SaveCategoryOperation(categories, ids, audit, branchUid, registerUid, branchRole);
        ArchiveCategory = new ArchiveCategoryOperation(categories, audit, branchUid, registerUid, branchRole);
        SaveBrand = new SaveBrandOperation(brands, ids, audit, branchUid, registerUid, branchRole);
        ArchiveBrand = new ArchiveBrandOperation(brands, audit, branchUid, registerUid, branchRole);
    }

    public SaveCategoryOperation SaveCategory { get; }
    public ArchiveCategoryOperation ArchiveCategory { get; }
    public SaveBrandOperation SaveBrand { get; }
    public ArchiveBrandOperation ArchiveBrand { get; }
}

/// <summary>Inserts or updates one category — product edit gated, audited as a configuration change. Only top-level categories can be parents, and a
/// category that already has subs cannot itself be placed under a parent. When no tax group is supplied, the existing default tax group is kept.</summary>
public sealed class SaveCategoryOperation : GuardedOperation<CategoryEdit, CatalogGroupOutcome>
{
    private readonly ICategoryStore categories;
    private readonly IIdGenerator ids;

    internal SaveCategoryOperation(ICategoryStore categories, IIdGenerator ids, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.categories = categories;
        this.ids = ids;
    }

    /// <summary>
    /// These four overrides are the gate settings passed to the base class; the other three
    /// operations repeat them, with Brand as the refused entity type for brand operations.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Category;

    protected override async Task<CatalogGroupOutcome> ExecuteAsync(UserActor actor, CategoryEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A null name counts as empty, and a name of only spaces trims to empty, so both are
        // refused as NameRequired.
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NameRequired, request.Uid);
        }
        // The list is read once and used for both the duplicate-name test and the parent lookup
        // below.
        var all = categories.List();
        // Leaving out the record's own Uid lets an edit change only letter case, such as "Tea" to
        // "TEA", without matching itself as a duplicate.
        if (all.Any(other => other.Uid != request.Uid && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.DuplicateName, request.Uid);
        }
        // Parent rules run only when a parent is given; a request with no parent skips all of
        // them.
        if (request.ParentUid is { } parentUid)
        {
            var parent = all.FirstOrDefault(other => other.Uid == parentUid);
            if (parent is null)
            {
                // A missing parent is reported with the request's Uid, not with the parent's.
                return new CatalogGroupOutcome(CatalogGroupVerdict.Unknown, request.Uid);
            }
            // A parent that is already a sub would make a third level.
            if (!parent.IsTopLevel)
            {
                return new CatalogGroupOutcome(CatalogGroupVerdict.TooDeep, request.Uid);
            }
            // This test is needed because a top-level category naming itself as parent passes the
            // top-level check just above.
            if (parentUid == request.Uid)
            {
                return new CatalogGroupOutcome(CatalogGroupVerdict.TooDeep, request.Uid);
            }
            // A category that already has subs cannot become a sub itself.
            if (request.Uid != Guid.Empty && all.Any(other => other.ParentUid == request.Uid))
            {
                return new CatalogGroupOutcome(CatalogGroupVerdict.TooDeep, request.Uid);
            }
        }

        // Guid.Empty means insert. Any other Uid must already be in the store, or the request is
        // refused as Unknown.
        var former = request.Uid == Guid.Empty ? null : categories.Find(request.Uid);
        if (request.Uid != Guid.Empty && former is null)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.Unknown, request.Uid);
        }
        // An update keeps the stored Uid. Only an insert takes a new ID from the generator.
        var uid = former?.Uid ?? ids.NewId();
        // With no tax group given, an update keeps the former default, and an insert gets null.
        Guid? taxGroupUid = request.TaxGroup is { } taxGroup ? taxGroup.Uid : former?.DefaultTaxGroupUid;
        // The archived flag always comes from the stored record, so saving never archives or
        // restores. A new category starts active. A null Expiry keeps the former value, and a null
        // Colour becomes empty.
        var updated = new Category(uid, name, (request.NameUrdu ?? string.Empty).Trim(), request.ParentUid, request.Colour ?? string.Empty, request.DisplayOrder, taxGroupUid, former?.IsArchived ?? false, request.Expiry ?? former?.Expiry);
        // Value equality over every field. If nothing differs, the store and the audit log are
        // both left untouched.
        if (former is not null && former == updated)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NoChange, uid);
        }
        if (former is null)
        {
            categories.Add(updated);
        }
        else
        {
            categories.Update(updated);
        }
        // An insert is audited with an absent "before" value. Both sides use the same Describe
        // text, so the two can be compared field by field.
        await AuditAsync(actor, AuditAction.CategoryChanged, AuditEntityType.Category, uid, former is null ? AuditValue.Absent : AuditValue.FromText(Describe(former)), AuditValue.FromText(Describe(updated)), cancellationToken).ConfigureAwait(false);
        return new CatalogGroupOutcome(CatalogGroupVerdict.Applied, uid);
    }

    /// <summary>
    /// Public entry to the same text the audit uses, for callers that need to build or compare it.
    /// </summary>
    public static string AuditShape(Category category)
    {
        ArgumentNullException.ThrowIfNull(category);
        return Describe(category);
    }

    /// <summary>
    /// Fields are joined with '|', and numbers are formatted with invariant culture so the text
    /// does not depend on machine locale. Example: name "Tea", no Urdu name, no parent, no colour,
    /// order 3, no tax group gives "Tea||||3|active|tax=none|expiry=...".
    /// </summary>
    private static string Describe(Category category)
        => string.Join('|', category.Name, category.NameUrdu, category.ParentUid?.ToString() ?? string.Empty, category.Colour, category.DisplayOrder.ToString(System.Globalization.CultureInfo.InvariantCulture), category.IsArchived ? "archived" : "active", "tax=" + (category.DefaultTaxGroupUid?.ToString() ?? "none"), string.Create(System.Globalization.CultureInfo.InvariantCulture, $"expiry={category.ExpiryDefaults.ExpiryTracked},batch={category.ExpiryDefaults.BatchTracked},return={category.ExpiryDefaults.ReturnDays},discount={category.ExpiryDefaults.DiscountDays},action={category.ExpiryDefaults.OnExpiry}"));
}

/// <summary>Toggles archive in place (archiving a category that still holds products is refused with the count).</summary>
public sealed class ArchiveCategoryOperation : GuardedOperation<(Guid Uid, bool Archived), CatalogGroupOutcome>
{
    private readonly ICategoryStore categories;

    internal ArchiveCategoryOperation(ICategoryStore categories, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.categories = categories;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Category;

    protected override async Task<CatalogGroupOutcome> ExecuteAsync(UserActor actor, (Guid Uid, bool Archived) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The request carries only the Uid and the target state, and this lookup supplies the rest
        // of the record.
        var current = categories.Find(request.Uid);
        if (current is null)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.Unknown, request.Uid);
        }
        // Asking for the current state is a no-op and is not audited, so repeated clicks add no
        // audit entries.
        if (current.IsArchived == request.Archived)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NoChange, request.Uid);
        }
        // Products are counted only when archiving; restoring an archived category is never
        // blocked. The count is returned in the outcome so the caller can show it.
        if (request.Archived)
        {
            var held = categories.CountProductsIn(request.Uid);
            if (held > 0)
            {
                return new CatalogGroupOutcome(CatalogGroupVerdict.HoldsProducts, request.Uid, held);
            }
        }
        // Only the flag changes. Name, parent, tax group and expiry carry over unchanged.
        var updated = current with { IsArchived = request.Archived };
        categories.Update(updated);
        // The audit keeps only the state words "active" and "archived", not the full Describe
        // text.
        await AuditAsync(actor, AuditAction.CategoryChanged, AuditEntityType.Category, request.Uid, AuditValue.FromText(current.IsArchived ? "archived" : "active"), AuditValue.FromText(updated.IsArchived ? "archived" : "active"), cancellationToken).ConfigureAwait(false);
        return new CatalogGroupOutcome(CatalogGroupVerdict.Applied, request.Uid);
    }
}

/// <summary>Inserts or updates one brand — product edit gated, audited as a configuration change.</summary>
public sealed class SaveBrandOperation : GuardedOperation<BrandEdit, CatalogGroupOutcome>
{
    private readonly IBrandStore brands;
    private readonly IIdGenerator ids;

    internal SaveBrandOperation(IBrandStore brands, IIdGenerator ids, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.brands = brands;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Brand;

    protected override async Task<CatalogGroupOutcome> ExecuteAsync(UserActor actor, BrandEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Same name rules as categories: null or blank is refused, and duplicates are found
        // ignoring case among other brands.
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NameRequired, request.Uid);
        }
        if (brands.List().Any(other => other.Uid != request.Uid && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.DuplicateName, request.Uid);
        }
        // As with categories, Guid.Empty inserts and any other Uid must already exist.
        var former = request.Uid == Guid.Empty ? null : brands.Find(request.Uid);
        if (request.Uid != Guid.Empty && former is null)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.Unknown, request.Uid);
        }
        var uid = former?.Uid ?? ids.NewId();
        // A brand is rebuilt from its two names alone. The archived flag is copied from the stored
        // brand, and a new brand starts active.
        var updated = new Brand(uid, name, (request.NameUrdu ?? string.Empty).Trim(), former?.IsArchived ?? false);
        if (former is not null && former == updated)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NoChange, uid);
        }
        if (former is null)
        {
            brands.Add(updated);
        }
        else
        {
            brands.Update(updated);
        }
        // Only the name is audited, so an edit that changes only the Urdu name is recorded with
        // identical before and after text.
        await AuditAsync(actor, AuditAction.BrandChanged, AuditEntityType.Brand, uid, former is null ? AuditValue.Absent : AuditValue.FromText(former.Name), AuditValue.FromText(updated.Name), cancellationToken).ConfigureAwait(false);
        return new CatalogGroupOutcome(CatalogGroupVerdict.Applied, uid);
    }
}

/// <summary>Toggles archive on a brand (no product count check).</summary>
public sealed class ArchiveBrandOperation : GuardedOperation<(Guid Uid, bool Archived), CatalogGroupOutcome>
{
    private readonly IBrandStore brands;

    internal ArchiveBrandOperation(IBrandStore brands, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.brands = brands;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Brand;

    protected override async Task<CatalogGroupOutcome> ExecuteAsync(UserActor actor, (Guid Uid, bool Archived) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var current = brands.Find(request.Uid);
        if (current is null)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.Unknown, request.Uid);
        }
        if (current.IsArchived == request.Archived)
        {
            return new CatalogGroupOutcome(CatalogGroupVerdict.NoChange, request.Uid);
        }
        // Both directions apply directly once the brand exists and its state differs, and each is
        // audited with the state words.
        var updated = current with { IsArchived = request.Archived };
        brands.Update(updated);
        await AuditAsync(actor, AuditAction.BrandChanged, AuditEntityType.Brand, request.Uid, AuditValue.FromText(current.IsArchived ? "archived" : "active"), AuditValue.FromText(updated.IsArchived ? "archived" : "active"), cancellationToken).ConfigureAwait(false);
        return new CatalogGroupOutcome(CatalogGroupVerdict.Applied, request.Uid);
    }
}
