using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The product editor's "Suppliers" tab — tab label, the empty arrival
/// note, the supplier picker, and the per-supplier rows (agreed cost /
/// last paid / preferred mark + its move-up/down arrows) — plus the save
/// verdicts' operator-facing messages.
/// </summary>
[EditionFeature(Feature.Suppliers)]
public static class ProductSuppliersStringKeys
{
    // ── The tab ─────────────────────────────────────────────────────
    public static readonly ResourceKey Tab = ResourceKey.For("psup.tab");

    /// <summary>Arrival note on a product not yet saved.</summary>
    public static readonly ResourceKey NewProductNote = ResourceKey.For("psup.new-note");

    // ── The table ───────────────────────────────────────────────────
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("psup.column.supplier");

    /// <summary>"Code" column header.</summary>
    public static readonly ResourceKey ColumnCode = ResourceKey.For("psup.column.code");
    /// <summary>
    /// The quoted string, not the field name, is what gets looked up. Renaming the field is
    /// harmless, but editing the string detaches every stored translation.
    /// </summary>
    public static readonly ResourceKey ColumnAgreed = ResourceKey.For("psup.column.agreed");
    public static readonly ResourceKey ColumnLast = ResourceKey.For("psup.column.last");
    public static readonly ResourceKey ColumnPreferred = ResourceKey.For("psup.column.preferred");

    // ── Adding ──────────────────────────────────────────────────────
    public static readonly ResourceKey AddLabel = ResourceKey.For("psup.add.label");
    /// <summary>
    /// The list title sits under "psup.list", apart from the "psup.add" keys beside it. The key's
    /// prefix follows its own group, not the section heading above it.
    /// </summary>
    public static readonly ResourceKey ListTitle = ResourceKey.For("psup.list.title");

    /// <summary>Lock note beside the list title.</summary>
    public static readonly ResourceKey ListLock = ResourceKey.For("psup.list.lock");

    /// <summary>Hint for editing cells in place.</summary>
    public static readonly ResourceKey ListHint = ResourceKey.For("psup.list.hint");
    /// <summary>
    /// "psup.new.note" and NewProductNote's "psup.new-note" differ only by a dot against a hyphen.
    /// They are two separate entries, so keep them from being merged or swapped.
    /// </summary>
    public static readonly ResourceKey NewNote = ResourceKey.For("psup.new.note");
    public static readonly ResourceKey NewAdded = ResourceKey.For("psup.new.added");

    /// <summary>
    /// The delivered keys share the "psup.delivered" prefix with the add-panel extras further down,
    /// even though they are declared here.
    /// </summary>
    public static readonly ResourceKey DeliveredNone = ResourceKey.For("psup.delivered.none");
    public static readonly ResourceKey DeliveredLead = ResourceKey.For("psup.delivered.lead");

    /// <summary>
    /// Linked-supplier count above the list.
    /// </summary>
    public static readonly ResourceKey ListCount = ResourceKey.For("psup.list.count");
    /// <summary>
    /// The placeholder and the button are separate keys, so each can be translated on its own.
    /// </summary>
    public static readonly ResourceKey AddPlaceholder = ResourceKey.For("psup.add.placeholder");
    public static readonly ResourceKey AddButton = ResourceKey.For("psup.add.button");
    public static readonly ResourceKey Empty = ResourceKey.For("psup.empty");

    /// <summary>Marks a retired supplier.</summary>
    public static readonly ResourceKey Archived = ResourceKey.For("psup.archived");

    /// <summary>Marks the lowest cost.</summary>
    public static readonly ResourceKey Lowest = ResourceKey.For("psup.lowest");

    // ── Per-row cells ───────────────────────────────────────────────
    /// <summary>
    /// "per unit" label by the editable agreed cost.
    /// </summary>
    public static readonly ResourceKey PerUnit = ResourceKey.For("psup.per-unit");

    /// <summary>
    /// The agreed-cost line shown under a supplier.
    /// </summary>
    public static readonly ResourceKey AgreedFrom = ResourceKey.For("psup.agreed-from");

    /// <summary>Shown when no agreed cost is held.</summary>
    public static readonly ResourceKey NoAgreed = ResourceKey.For("psup.no-agreed");
    /// <summary>
    /// LastPaid and NeverBought fill the same cell, and only one of them is shown at a time.
    /// </summary>
    public static readonly ResourceKey LastPaid = ResourceKey.For("psup.last-paid");
    public static readonly ResourceKey NeverBought = ResourceKey.For("psup.never-bought");
    /// <summary>
    /// These three keys report the outcome of a row's move-up or move-down arrow, including the
    /// case where the row stays where it was.
    /// </summary>
    public static readonly ResourceKey MovedUp = ResourceKey.For("psup.moved-up");
    public static readonly ResourceKey MovedDown = ResourceKey.For("psup.moved-down");
    public static readonly ResourceKey MovedSame = ResourceKey.For("psup.moved-same");
    /// <summary>
    /// The "name" keys below label controls rather than visible text. They sit beside the cells
    /// they describe.
    /// </summary>
    public static readonly ResourceKey CodeName = ResourceKey.For("psup.code.name");
    public static readonly ResourceKey CostName = ResourceKey.For("psup.cost.name");
    public static readonly ResourceKey UnitName = ResourceKey.For("psup.unit.name");
    public static readonly ResourceKey PreferredName = ResourceKey.For("psup.preferred.name");
    public static readonly ResourceKey RemoveName = ResourceKey.For("psup.remove.name");

    // ── History ─────────────────────────────────────────────────────
    /// <summary>The per-row History button's AutomationProperties.Name.</summary>
    public static readonly ResourceKey HistoryButton = ResourceKey.For("psup.history.button");

    /// <summary>Names the history pane's scrollable region.</summary>
    public static readonly ResourceKey HistoryName = ResourceKey.For("psup.history.name");

    /// <summary>The history pane's heading.</summary>
    public static readonly ResourceKey HistoryHeading = ResourceKey.For("psup.history.heading");
    /// <summary>
    /// Shown when the history pane has no lines to list.
    /// </summary>
    public static readonly ResourceKey HistoryNone = ResourceKey.For("psup.history.none");

    /// <summary>
    /// One history line, built from already-formatted pieces.
    /// </summary>
    public static readonly ResourceKey HistoryEntry = ResourceKey.For("psup.history.entry");

    /// <summary>"ended {0}".</summary>
    public static readonly ResourceKey HistoryEnded = ResourceKey.For("psup.history.ended");

    // ── Add panel extras ────────────────────────────────────────────
    public static readonly ResourceKey DeliveredHeading = ResourceKey.For("psup.delivered.heading");

    /// <summary>
    /// DeliveredLine has a separate no-cost form below it, so an arrival without a unit cost never
    /// reaches this key.
    /// </summary>
    public static readonly ResourceKey DeliveredLine = ResourceKey.For("psup.delivered.line");

    /// <summary>An arrival with no unit cost.</summary>
    public static readonly ResourceKey DeliveredLineNoCost = ResourceKey.For("psup.delivered.line-no-cost");

    /// <summary>
    /// The visible "add" text and its "add-name" label are kept under separate keys.
    /// </summary>
    public static readonly ResourceKey DeliveredAdd = ResourceKey.For("psup.delivered.add");
    public static readonly ResourceKey DeliveredAddName = ResourceKey.For("psup.delivered.add-name");

    // ── Save verdicts ───────────────────────────────────────────────
    public static readonly ResourceKey Saved = ResourceKey.For("psup.saved");
    /// <summary>
    /// Each refusal has its own key, so the operator can tell the save verdicts apart.
    /// RefusedUnknown is the last of the group.
    /// </summary>
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("psup.refused.not-permitted");

    /// <summary>The supplier already lists this code.</summary>
    public static readonly ResourceKey RefusedCodeTaken = ResourceKey.For("psup.refused.code-taken");
    /// <summary>
    /// The three cost refusals cover separate cases: not permitted, invalid, and unreadable. Keep
    /// them apart when translating.
    /// </summary>
    public static readonly ResourceKey RefusedCostNotPermitted = ResourceKey.For("psup.refused.cost-not-permitted");
    public static readonly ResourceKey RefusedCostInvalid = ResourceKey.For("psup.refused.cost-invalid");
    public static readonly ResourceKey RefusedCostUnreadable = ResourceKey.For("psup.refused.cost-unreadable");

    /// <summary>The supplier was retired.</summary>
    public static readonly ResourceKey RefusedSupplierArchived = ResourceKey.For("psup.refused.supplier-archived");
    /// <summary>
    /// RefusedUnknown catches any verdict that has no key of its own above it.
    /// </summary>
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("psup.refused.unknown");
}
