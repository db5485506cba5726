using TalroVia.Application.Inventory;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys named by the inventory screens, and only those.
/// </summary>
/// <remarks>
/// One constant to every string on each screen. The register is in
/// <see cref="StringCatalog"/>.
/// </remarks>
public static class InventoryStringKeys
{
    // ── Quantity adjustment ────────────────────────────────
    //
    // The button on an item card, the sheet it opens, and the outcomes the keeper is told.

    public static readonly ResourceKey AdjustOpen = ResourceKey.For("inventory.adjust.open");
    /// <summary>
    /// These four label the sheet's fields and its button in the order the sheet shows them.
    /// </summary>
    public static readonly ResourceKey AdjustQuantity = ResourceKey.For("inventory.adjust.quantity");
    public static readonly ResourceKey AdjustReason = ResourceKey.For("inventory.adjust.reason");
    public static readonly ResourceKey AdjustNote = ResourceKey.For("inventory.adjust.note");
    public static readonly ResourceKey AdjustSave = ResourceKey.For("inventory.adjust.save");

    /// <summary>
    /// Each of these keys names one outcome after saving: applied, then the four ways an adjustment
    /// stops short.
    /// </summary>
    public static readonly ResourceKey AdjustApplied = ResourceKey.For("inventory.adjust.applied");
    public static readonly ResourceKey AdjustUnreadable = ResourceKey.For("inventory.adjust.unreadable");
    public static readonly ResourceKey AdjustNoSeries = ResourceKey.For("inventory.adjust.no-series");
    /// <summary>
    /// The string parts use hyphens, while the invoice and keyboard keys use underscores; a
    /// catalogue entry must match each key character for character.
    /// </summary>
    public static readonly ResourceKey AdjustNothingToMove =
        ResourceKey.For("inventory.adjust.nothing-to-move");
    public static readonly ResourceKey AdjustNeedsApproval =
        ResourceKey.For("inventory.adjust.needs-approval");

    // ── The on-hand column ──────────────────────────────────────────────────
    //
    // The card shows the quantity on hand under its name, with a key of its own.

    public static readonly ResourceKey ColumnOnHand = ResourceKey.For("inventory.column.on-hand");
}
