using System;
using Avalonia;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Categories;

/// <summary>
/// One row of the combined tree: either a **Category** (drillable, by default
/// expanded) or a **Subcategory** nested under the category above it (tighter,
/// indented, tappable to drill into its brands). <c>Count</c> is the number of
/// brands mapped to it. <c>Order</c> is the
/// alphabetical index. Tracking is category-level (Expires badge + toggleable
/// tax pill). <see cref="CountName"/>/<see cref="TwistyName"/> substitute the
/// count/disclosure link's sentence into the row title.
/// <para>
/// Archived rows show a quiet <c>ARCHIVED</c> badge and a restore button instead of the
/// count/tax/three-dot controls.
/// </para>
/// </summary>
public sealed record CategoryRowViewModel
{
    public required CategoryRowKind Kind { get; init; }
    /// <summary>Only a Category carries a uid (for drill-through); the
    /// subcategory child row doesn't.</summary>
    public Guid Uid { get; init; } = Guid.Empty;
    public required string Name { get; init; }
    /// <summary>
    /// Kept as preformatted text rather than a number; an empty string means no count is shown.
    /// </summary>
    public string Count { get; init; } = "";
    public string Order { get; init; } = "";

    /// <summary>Nested under the category row above it (indented).</summary>
    public bool IsSubcategory { get; init; }
    /// <summary>Category actually has at least one active child
    /// subcategory — the chevron is only clickable in this case. A category
    /// with none shows a placeholder at the same width instead, so rows stay
    /// aligned.</summary>
    public bool HasChildren { get; init; }
    /// <summary>Whether this category's child subcategories rows are
    /// currently shown under it. Default-expanded state.</summary>
    public bool IsExpanded { get; init; }

    /// <summary>Uniform tracking's expiry bit (a top-level category only).</summary>
    public bool TracksExpiry { get; init; }
    public string TracksExpiryText { get; init; } = "";
    /// <summary>The tax-code pill ("15%", "Untaxed") or empty when there's no
    /// pill to show.</summary>
    public string TaxText { get; init; } = "";
    /// <summary>Inherited tax reads muted; category-set tax reads strong.</summary>
    public bool TaxIsMuted { get; init; }

    public string CountName { get; init; } = "";
    public string TwistyName { get; init; } = "";

    /// <summary>
    /// Shown only for archived rows; CanRestore gates whether the button acts.
    /// </summary>
    public string RestoreText { get; init; } = "";
    public bool CanRestore { get; init; }

    // ── Computed ──

    /// <summary>The brand count reads as a drill link.</summary>
    public bool CountIsLink => Kind is CategoryRowKind.Category or CategoryRowKind.ArchivedCategory
        && Count.Length > 0;

    /// <summary>Display the count as plain text instead (other rows).</summary>
    public bool CountIsText => Count.Length > 0 && !CountIsLink;

    /// <summary>
    /// Every kind other than Category reads quiet, so archived and subcategory kinds share the
    /// muted styling.
    /// </summary>
    public bool IsQuiet => Kind != CategoryRowKind.Category;
    /// <summary>
    /// A Category kind flagged as a subcategory still reads quiet weight-wise, since strong needs
    /// both conditions.
    /// </summary>
    public bool IsStrong => Kind == CategoryRowKind.Category
        && !IsSubcategory;

    /// <summary>A subcategory row is inset under the category above it.</summary>
    public Thickness NameInset =>
        new Thickness(IsSubcategory ? 40 : 0, 0, 0, 0);

    /// <summary>
    /// Only live Category rows are editable; archived rows get the restore button instead of the
    /// three-dot controls.
    /// </summary>
    public bool IsEditable => Kind == CategoryRowKind.Category;
}

/// <summary>One row of the Brands register. <c>SoldIn</c> is the textual
/// category list (the register tags);
/// <c>Count</c> is the product count for an active brand (an empty string when
/// archived, which shows "ARCHIVED", non-link text instead — otherwise a
/// continuation of the single sentence).</summary>
public sealed record BrandRowViewModel(Guid Uid, string Name, string Count, string CountName, string SoldIn, bool IsArchived, string ArchivedText, string RestoreText, bool CanRestore)
{
    /// <summary>
    /// Exactly one of the two is true for any brand, so the view always shows either the link or
    /// the plain text.
    /// </summary>
    public bool CountIsLink => !IsArchived;
    public bool CountIsText => IsArchived;
}

/// <summary>
/// One option in a "when expiry passes" drop-down: the
/// <see cref="ExpiryAction"/> it stands for (or none) and the text shown for it.
/// </summary>
public sealed record ExpiryActionOption(ExpiryAction? Action, string Name)
{
    /// <summary>
    /// Returns Name so a drop-down that renders items through ToString shows the display text
    /// rather than the record's generated member list.
    /// </summary>
    public override string ToString() => Name;
}
