namespace TalroVia.Domain.Catalog;

/// <summary>
/// A product category — the research's retail tree: a nestable (Department → Category →
/// Family), limited-depth tree a cashier picks or scans lands on, with a fast tile-grid view, a
/// colour for the tile, one-shot expiry defaults for the products inside it, and, at the
/// root, a default tax group. A category "use-count"/"recently used" memory lives on
/// the device, not on the record.
/// </summary>
/// <remarks>
/// The design's <c>v_category</c> is an owned Corteza Namespace (name, slug, description, icon,
/// enabled, weight) with a many-to-many to products via the <c>v_product_category</c> junction. At
/// v1.1 the minimum from the design is carried across, adapted: <c>Uid</c> →
/// <c>v_category.id_category</c>; <c>Name</c> → <c>value_label</c> (English); <c>NameUrdu</c> →
/// <c>value_label_secondary</c> (the Urdu name, rendered alongside the English
/// name); <c>ParentUid</c> → <c>category_parent</c> (nullable — top level); <c>Colour</c> →
/// the <c>v_category.colour</c> the <c>v1_2_02__categories.sql</c> migration adds; <c>DisplayOrder</c>
/// → <c>value_category_ordinal</c>; <c>DefaultTaxGroupUid</c> → <c>id_tax_group_default</c>; and
/// <c>IsArchived</c> → <c>value_category_archived</c> — a category with products assigned cannot be
/// deleted, so it is archived instead, and hidden from sale but kept for reference.
/// <para><b>What is deliberately deferred:</b> the <c>v_product_category</c> junction itself
/// (multi-category memberships) — ships with the variant and category-maintenance slice,
/// and its own bund for links — and the POS tile-grid view, which is a PO-delivery concern (the
/// <c>UIPaths</c> comment: "the POS tile-grid view is a PO-delivery concern"). <c>v_category</c> has
/// no <c>value_barcode</c> column in the design: the category <i>barcode prefix</i> the design asks
/// for needs its own column or junction before it ships.</para></remarks>
/// <param name="Uid">The design's <c>id_category</c>.</param>
/// <param name="Name">The design's <c>value_label</c> — the English name. Required.</param>
/// <param name="NameUrdu">The design's <c>value_label_secondary</c> — the Urdu name
/// (<c>v_imex_product_description</c> precedent of <c>_secondary</c> locale fields).</param>
/// <param name="ParentUid">The design's <c>category_parent</c>; <c>null</c> at the top level.
/// Set-then-use with <c>_knl_chk_category(id_category, category_parent)</c>.</param>
/// <param name="Colour">The design's <c>v_category.colour</c> — a "#RRGGBB" tile colour (the
/// migration constrains it; the repository, which maps the column, always carries it).</param>
/// <param name="DisplayOrder">The design's <c>value_category_ordinal</c>.</param>
/// <param name="DefaultTaxGroupUid">The design's <c>id_tax_group_default</c> — the default tax
/// group for products in this category; an absent 3-tuple leaf falls back up the tree.</param>
/// <param name="IsArchived">The design's <c>value_category_archived</c> — archived, not deleted: a
/// category with products cannot be hard-deleted.</param>
/// <param name="Expiry">The design's flat <c>value_category_*</c> expiry group folded into one
/// value; <see langword="null"/> ⇒ "not overriding" (total inheritance: <see cref="ExpiryDefaults"/>
/// reads <see cref="CategoryExpiryDefaults.None"/>).</param>
public sealed record Category(
    Guid Uid,
    string Name,
    string NameUrdu,
    Guid? ParentUid,
    string Colour,
    int DisplayOrder,
    Guid? DefaultTaxGroupUid,
    bool IsArchived = false,
    CategoryExpiryDefaults? Expiry = null)
{
    /// <summary><see langword="true"/> when this is a root category (<see cref="ParentUid"/> null).</summary>
    public bool IsTopLevel => ParentUid is null;

    /// <summary>The category's expiry defaults, treating <see langword="null"/> as
    /// <see cref="CategoryExpiryDefaults.None"/> — the shape every architect consumer needs
    /// (total inheritance: a category that says nothing lets the rung above decide).</summary>
    public CategoryExpiryDefaults ExpiryDefaults => Expiry ?? CategoryExpiryDefaults.None;
}
