using System;
using System.Collections.Generic;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The catalogue-admin write and read commands a business owner runs to keep the
/// catalogue tidy: save a unit, archive one, move products between categories, plus
/// the reads that show how the catalogue is spread out (categories, brands, units).
/// These are the commands the desktop UI calls; they carry no UI.
/// <para>
/// The mutating commands are built with the optional branch role source; every command
/// is bound to the composition root's <c>branchUid</c> and <c>registerUid</c> and to the
/// audit writer. The read commands (<see cref="CategoryTree"/>, <see cref="BrandList"/>,
/// <see cref="UnitSummaries"/>) mutate nothing.
/// </para>
/// </summary>
public sealed class CatalogueOperations
{
    /// <summary>
    /// Every command built here shares one branch and register binding. AttributeSummaries is not
    /// built here and stays null until UseVariants is called.
    /// </summary>
    public CatalogueOperations(
        IUnitStore units, ICategoryStore categories, IBrandStore brands,
        IProductStore products, ICatalogueCountSource counts,
        IIdGenerator ids, IAuditWriter audit, Guid branchUid, Guid? registerUid,
        TalroVia.Application.Security.BranchRoleSource? branchRole = null)
    {
        // The stores, id generator and audit writer are checked before any command is built, so a
        // missing one fails at composition rather than at a command's first use. registerUid and
        // branchRole may be null and are passed on as given.
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        // Only SaveUnit receives the id generator, since it is the one command here that can
        // create a record.
        SaveUnit = new(units, ids, audit, branchUid, registerUid, branchRole);
        ArchiveUnit = new(units, audit, branchUid, registerUid, branchRole);
        // Moving needs the category store alongside the product store, unlike the unit commands,
        // which use only the unit store.
        MoveProductsToCategory = new(products, categories, audit, branchUid, registerUid, branchRole);
        // The read commands take the count source and no branch role source, so branchRole reaches
        // only the three mutating commands.
        CategoryTree = new(categories, counts, audit, branchUid, registerUid);
        BrandList = new(brands, counts, audit, branchUid, registerUid);
        UnitSummaries = new(units, counts, audit, branchUid, registerUid);
    }

    /// <summary>Create or edit a unit of measure.</summary>
    public SaveUnitOperation SaveUnit { get; }

    /// <summary>Archive a unit of measure.</summary>
    public ArchiveUnitOperation ArchiveUnit { get; }

    /// <summary>Move products from one category to another (or to none) — the reorganisation step.</summary>
    public MoveProductsToCategoryOperation MoveProductsToCategory { get; }

    /// <summary>The category tree with product counts — spots the empty branch to prune.</summary>
    public ViewCategoryTreeOperation CategoryTree { get; }

    /// <summary>The flat brand list with how many categories and products each brand spans — spots a brand name typed twice, and a brand actually spread across the catalogue before committing the merge.</summary>
    public ViewBrandListOperation BrandList { get; }

    /// <summary>Units of measure with how many products use each — spots duplicate units.</summary>
    public ViewUnitSummariesOperation UnitSummaries { get; }

    /// <summary>
    /// Attribute definitions with how many of their allowed values any product uses —
    /// <see langword="null"/> until <see cref="UseVariants"/> wires the variants store.
    /// </summary>
    public ViewAttributeSummariesOperation? AttributeSummaries { get; private set; }

    /// <summary>
    /// Wires the variants store for <see cref="AttributeSummaries"/>, bound to the given
    /// <paramref name="branchUid"/>/<paramref name="registerUid"/>.
    /// </summary>
    public void UseVariants(
        IVariantStore variants, IAuditWriter audit, Guid branchUid, Guid? registerUid)
    {
        // Calling this again replaces the earlier AttributeSummaries. The branch and register
        // given here need not match the constructor's, so attribute reads are bound to whatever
        // this call passes.
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(audit);
        AttributeSummaries = new(variants, audit, branchUid, registerUid);
    }
}

/// <summary>How many products each category holds — keyed by category id, plus a count
/// of products held by no category at all.</summary>
public sealed record CategoryProductCounts(
    IReadOnlyDictionary<Guid, int> ByCategory,
    int WithoutCategory);

/// <summary>How far a brand is spread across the catalogue — how many products carry
/// it and into how many distinct categories they are tagged.</summary>
public readonly record struct BrandSpread(int Products, int Categories);

/// <summary>One node of the category tree — a category, with how many products it
/// holds directly, the total for its whole subtree, and its children.</summary>
public sealed record CategoryTreeNode(
    Category Category, int ProductCount, int TotalProductCount,
    IReadOnlyList<CategoryTreeNode> Children);

/// <summary>The category tree's roots, plus the count of products held by no category
/// at all and the total number of products.</summary>
public sealed record CategoryTree(
    IReadOnlyList<CategoryTreeNode> Roots, int UncategorisedCount, int TotalProducts);
