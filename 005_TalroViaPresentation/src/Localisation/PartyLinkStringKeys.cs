
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Pinned identity for the Core-owned party-link.v1 projection. The platform enumerates these
/// ids, exactly like we do for a receipt projection, because their values never arrive
/// through the intent runner: every leaf is Core's own far-edge copy — a composed string
/// whose words are this half's catalog keys and which Core hands platforms with refusal
/// EXTENDING fate's precedence — so the text reaches View already rendered, localised by
/// <c>ReceiptKeyedText</c> exactly as in Svelte. The outer composition is Core's dispatch on
/// persisted codes; only the key set is the platform's own.
/// </summary>
public static class PartyLinkStringKeys
{
    // Heading frames: "Customer: <record>" / "Supplier: <supplier>" in both Core states.
    public static readonly ResourceKey CustomerHeading = ResourceKey.For("party-link.customer.heading");
    /// <summary>
    /// Each heading has a customer and a supplier form, so the party kind is chosen by key, not by
    /// a word inserted at runtime.
    /// </summary>
    public static readonly ResourceKey SupplierHeading = ResourceKey.For("party-link.supplier.heading");

    /// <summary>
    /// The none keys are the unlinked state's wording, shown in place of a linked record's name.
    /// </summary>
    public static readonly ResourceKey CustomerNone = ResourceKey.For("party-link.customer.none");
    public static readonly ResourceKey SupplierNone = ResourceKey.For("party-link.supplier.none");

    public static readonly ResourceKey CustomerLink = ResourceKey.For("party-link.customer.link");
    public static readonly ResourceKey SupplierLink = ResourceKey.For("party-link.supplier.link");

    // The searching control's own copy, bundled with the projection.
    public static readonly ResourceKey CustomerSearch = ResourceKey.For("party-link.customer.search");
    public static readonly ResourceKey SupplierSearch = ResourceKey.For("party-link.supplier.search");
    /// <summary>
    /// Search keys without a party prefix are shared by the customer and supplier searches.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("party-link.search.name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("party-link.search.clear");
    public static readonly ResourceKey SearchNone = ResourceKey.For("party-link.search.none");
    public static readonly ResourceKey Choose = ResourceKey.For("party-link.choose");
    public static readonly ResourceKey Cancel = ResourceKey.For("party-link.cancel");
    public static readonly ResourceKey Unlink = ResourceKey.For("party-link.unlink");

    // Opening the target from the target panel (Open supplier / Open customer).
    public static readonly ResourceKey OpenSupplier = ResourceKey.For("party-link.open.supplier");
    /// <summary>
    /// The two open keys name the other side of the link, so a customer panel opens a supplier and
    /// the reverse.
    /// </summary>
    public static readonly ResourceKey OpenCustomer = ResourceKey.For("party-link.open.customer");

    // Balance framing around the money at rest.
    public static readonly ResourceKey BalanceWeOwe = ResourceKey.For("party-link.balance.we-owe");
    /// <summary>
    /// Three balance frames cover money owed to us, money we owe and a zero balance, so the sign
    /// never has to be written as a minus.
    /// </summary>
    public static readonly ResourceKey BalanceTheyOwe = ResourceKey.For("party-link.balance.they-owe");
    public static readonly ResourceKey BalanceSettled = ResourceKey.For("party-link.balance.settled");

    public static readonly ResourceKey Note = ResourceKey.For("party-link.note");
    public static readonly ResourceKey Linked = ResourceKey.For("party-link.linked");
    public static readonly ResourceKey Unlinked = ResourceKey.For("party-link.unlinked");

    // Refusal leaves, mirrored from Core's far-edge copy. EXTENDING fate's precedence, which is the
    // whole reason the copy must always arrive rendered: a Core platform shows the refusal ahead of
    // the state, and every other platform must reproduce that, so it is refused text duplicated,
    // never generated independently in each head.
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("party-link.refused.permission");
    /// <summary>
    /// One refusal key per reason, including walk-in and an unknown fallback, so each reason keeps
    /// its own wording.
    /// </summary>
    public static readonly ResourceKey RefusedCustomerLinked = ResourceKey.For("party-link.refused.customer-linked");
    public static readonly ResourceKey RefusedSupplierLinked = ResourceKey.For("party-link.refused.supplier-linked");
    public static readonly ResourceKey RefusedWalkIn = ResourceKey.For("party-link.refused.walk-in");
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("party-link.refused.unknown");
    public static readonly ResourceKey RefusedNotLinked = ResourceKey.For("party-link.refused.not-linked");
}
