using System;
using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One product surfaced by the cashier's search. Similar products (variants) can look
/// alike, so the row carries more than the name: the SKU and unit disambiguate, the
/// parent name labels a variant among its siblings, and the row can carry the pack the
/// unit means.
/// </summary>
/// <param name="Uid">Canonical identity; carried through to the line at sale time.</param>
/// <param name="Name">Product display name.</param>
/// <param name="Sku">Merchant SKU, or null when the product carries none.</param>
/// <param name="UnitCode">The unit the price is quoted against.</param>
/// <param name="RetailPrice">Unit retail price, or <c>null</c> when no price is set.</param>
/// <param name="State">Authoring state. The search never surfaces a Sunset product.</param>
/// <param name="IsIncomplete">
/// <c>true</c> when the product is a Seed row awaiting the central catalogue. An
/// incomplete skeleton is still sellable (it carries a price), but the surface marks
/// it for upgrade so the cashier can find it and wait for the product to arrive.
/// </param>
/// <param name="AvailableStock">
/// Primary-location condition-less quantity. <c>null</c> when the store does not track
/// stock for the product — the cashier then sees no count.
/// </param>
/// <param name="Condition">
/// The stock condition stamped on <paramref name="AvailableStock"/>. <c>null</c> for
/// legacy non-condition stock, where <see cref="AvailableStock"/> is a plain
/// unconditioned quantity. When non-null, this is the condition of the
/// primary-location stock.
/// </param>
public readonly record struct ProductHit(
    Guid Uid,
    string Name,
    string Sku,
    string UnitCode,
    Money? RetailPrice,
    ProductState State,
    bool IsIncomplete,
    Quantity? AvailableStock,
    StockCondition? Condition)
{
    /// <summary>
    /// Flags default to false when the search leaves them unset, so an unpopulated row reads as the
    /// plain case rather than an unknown one.
    /// </summary>
    public bool HasVariants { get; init; }

    public bool FamilyHoldsStock { get; init; }

    public bool GtinFormsAmbiguous { get; init; }

    /// <summary>
    /// Also false unless set; as an init-only member on a readonly struct it cannot change after
    /// the row is built.
    /// </summary>
    public bool CapturesQuantityOnAdd { get; init; }

    /// <summary>The option values this goods line is pinned to; null for an unpinned member. A view over the line's variant identity, not a rung of the search lattice.</summary>
    public IReadOnlyList<string>? VariantValues { get; init; }

    /// <summary>Variant presentation only: pinned option values, never Tags or Variant-option words.</summary>
    public IReadOnlyList<string> OptionWords => VariantValues ?? [];

    /// <summary>The parent's own name; non-empty once the live search names variants. Lets the cashier pick B02 among C01/C02.</summary>
    public string ParentName { get; init; } = string.Empty;

    /// <summary>
    /// This item's pack; null when the row carries none.
    /// </summary>
    public PackRow? Pack { get; init; }

    /// <summary>
    /// Set with init, so a row built without it keeps the enum's default value, whatever that tier
    /// means; readers cannot tell "never set" from an explicit default.
    /// </summary>
    public SearchMatchTier MatchTier { get; init; }

    /// <summary>
    /// Defaults to the empty string rather than null, so readers can test its length without a null
    /// check when no term was recorded.
    /// </summary>
    public string MatchedTerm { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike Uid: null means no parent was set for this row, while Uid is always present
    /// on the positional record.
    /// </summary>
    public Guid? ParentUid { get; init; }

    public string Brand { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Empty when unset; an empty value and an absent one look the same here.
    /// </summary>
    public string GenericName { get; init; } = string.Empty;

    /// <summary>
    /// Empty when unset, like GenericName.
    /// </summary>
    public string SaltComposition { get; init; } = string.Empty;

    /// <summary>
    /// Supporting-search terms declared against this goods line.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>
    /// Supporting-search terms for this row. These words may match, but they are not shown as
    /// dropdown option text and never affect <see cref="MatchTier"/>.
    /// </summary>
    public IReadOnlyList<string> TagWords => Tags ?? [];

    /// <summary>
    /// Attribute values of the active pinned option, not option value words. For a shirt:
    /// "Red", not every View-option value printed in the dropdown row. Ordinary rows leave
    /// this unset.
    /// </summary>
    public IReadOnlyList<string>? VariantAttributes { get; init; }

    /// <summary>The attribute values of <see cref="VariantAttributes"/>; empty when unset.</summary>
    public IReadOnlyList<string> OptionAttributeNames => VariantAttributes ?? [];

    /// <summary>
    /// Empty string when unset, matching the other text members, so no member of this row needs a
    /// null check except the nullable lists and Pack.
    /// </summary>
    public string DeviceCode { get; init; } = string.Empty;
}
