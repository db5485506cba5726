using System;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the owner's Stock hub table.
///
/// Colours stay semantic: OnHand and Value sort and display on magnitude, NOT colour — the negative
/// maroon and low amber are semantic stock rules.
///
/// OnHandSort and ValueSort are the numeric values sorted BY; the text strings are what is shown.
/// Keeping them apart is deliberate: the unit and grouping can carry text characters that would
/// turn a numeric sort into lexicographic order.
/// </summary>
/// <param name="ProductUid">Product identifier; the table's scroll-restore anchor.</param>
/// <param name="Name">Sorted product name.</param>
/// <param name="VariantLabel">Variant value when this pool is a category value pool, else empty.</param>
/// <param name="Detail">Muted continuation line where identity collapsed.</param>
/// <param name="Tracking">Tracking policy; selects the Kind pill's tone.</param>
/// <param name="TrackingText">Localized Kind canon: Normal or Counting from the server code;
/// the view maps the canon to its localized label.</param>
/// <param name="Location">Location name; empty when untracked. Empty (not dash) so filtering can
///     tell "unset" apart from the shop-wide bucket.</param>
/// <param name="LocationUid">Location identifier for the open flow; null when untracked.</param>
/// <param name="Category">Category canon; full product scope, not only the visible table.</param>
/// <param name="OnHand">Loose on-hand as "qty unit"; negative carries a leading minus and the
///     maroon tone.</param>
/// <param name="IsNegative">True when on hand is below zero.</param>
/// <param name="IsShort">True when on hand is below the reorder threshold.</param>
/// <param name="ReorderAt">Reorder threshold; empty when none is set.</param>
/// <param name="Value">What is tied up: on-hand quantity × current cost, in money; empty when
///     untracked or when cost is unknown or zero.</param>
/// <param name="Status">Plain status sentence — labels are plain text, nobody
///     infers meaning from colour alone.</param>
/// <param name="StatusTone">Drives the pill tone; a sorted table otherwise carries no colour.</param>
/// <param name="OnHandSort">On-hand quantity as a number, for numeric sort.</param>
/// <param name="ValueSort">Value as a number, for numeric sort; zero when unknown.</param>
public sealed record StockOnHandRowViewModel(
    Guid ProductUid,
    string Name,
    string VariantLabel,
    string Detail,
    TrackingKind Tracking,
    string TrackingText,
    string Location,
    Guid? LocationUid,
    string Category,
    string OnHand,
    bool IsNegative,
    bool IsShort,
    string ReorderAt,
    string Value,
    string Status,
    StatusTone StatusTone,
    decimal OnHandSort,
    decimal ValueSort,
    string OnHandPacks = "",
    string ReorderAtPacks = "")
{
    /// <summary>
    /// On-hand quantity rendered in the product's pack unit ("qty pack × size base"), or empty when
    /// no pack context is in effect.
    /// </summary>
    public string OnHandPacks { get; init; } = OnHandPacks;

    /// <summary>
    /// Reorder threshold rendered in the product's pack unit, or empty when no threshold is set or
    /// no pack context.
    /// </summary>
    public string ReorderAtPacks { get; init; } = ReorderAtPacks;

    /// <summary>Whether this row carries pack context (the product has an active pack conversion).</summary>
    public bool HasOnHandPacks => OnHandPacks.Length > 0;

    /// <summary>Whether a pack-equivalent reorder threshold is available to show.</summary>
    public bool HasReorderAtPacks => ReorderAtPacks.Length > 0;
}
