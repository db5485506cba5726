namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// The reorder page's order confirmation string keys — the headline each outcome
/// shows and the "Open order" action on the success card. Projection.Reorder
/// only; real text in <c>Resources/Strings/Strings.en.axaml</c>.
/// </summary>
[EditionFeature(Feature.Inventory)]
public static class ReorderOrdersStringKeys
{
    /// <summary>
    /// "Create orders" — which is what Create does now, for every line that knows
    /// a supplier.
    /// </summary>
    public static readonly ResourceKey Create = ResourceKey.For("reorder.orders.create");

    /// <summary>Nothing on the page knows a supplier.</summary>
    public static readonly ResourceKey Nothing = ResourceKey.For("reorder.orders.nothing");

    /// <summary>"Only the owner or an inventory clerk creates purchase orders."</summary>
    public static readonly ResourceKey NotPermitted = ResourceKey.For("reorder.orders.not-permitted");

    /// <summary>Every order opened.</summary>
    public static readonly ResourceKey Done = ResourceKey.For("reorder.orders.done");

    /// <summary>One supplier's opened order's line: "{0} × {1}".</summary>
    public static readonly ResourceKey DraftLine = ResourceKey.For("reorder.orders.draft-line");

    /// <summary>
    /// One demand's line on a refusal message, where the product's name may be
    /// the only handle on the row: "{0} {1}" — the code (or nothing) and the
    /// name.
    /// </summary>
    public static readonly ResourceKey DemandLine = ResourceKey.For("reorder.orders.demand-line");

    /// <summary>The refusal's "still on the list" heading.</summary>
    public static readonly ResourceKey NotPlacedHeading = ResourceKey.For("reorder.orders.not-placed-heading");

    /// <summary>One unplaced line: "{0} — {1}", the product and why.</summary>
    public static readonly ResourceKey NotPlacedLine = ResourceKey.For("reorder.orders.not-placed-line");

    /// <summary>The reason a line had no supplier.</summary>
    public static readonly ResourceKey ReasonNoSupplier = ResourceKey.For("reorder.orders.reason-no-supplier");

    /// <summary>The reason a line had nothing to buy.</summary>
    public static readonly ResourceKey ReasonNothing = ResourceKey.For("reorder.orders.reason-nothing");

    /// <summary>The reason given when the desk answered something undecodable.</summary>
    public static readonly ResourceKey ReasonUnknown = ResourceKey.For("reorder.orders.reason-unknown");

    /// <summary>
    /// The reason given when a supplier would not take the order: it said
    /// which supplier and why, and everything already opened stays opened.
    /// </summary>
    public static readonly ResourceKey ReasonRefused = ResourceKey.For("reorder.orders.reason-refused");

    /// <summary>
    /// "Open order" — on the success card: the one line the supplier order owns.
    /// Chip order through the desk's open seam.
    /// </summary>
    public static readonly ResourceKey Open = ResourceKey.For("reorder.orders.open");

    /// <summary>
    /// "Leave them here" — on the success card: every order stays open (its
    /// lines remain as evidence), and the page resets for the next batch of
    /// lines.
    /// </summary>
    public static readonly ResourceKey Dismiss = ResourceKey.For("reorder.orders.dismiss");
}
