using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys for the seller card's grounded first door: customer →
/// supplier — make-supplier licences Purchase-invoice and
/// Payment-to-supplier against this card's party, the product's own words, and
/// every customer surface refuses the same ids afterwards.
/// </summary>
public static class CustomerSellerStringKeys
{
    /// <summary>"Seller".</summary>
    public static readonly ResourceKey Heading = ResourceKey.For("customer-seller.heading");

    /// <summary>"You owe them" — the supplier-side word for what this operator owes the seller.</summary>
    public static readonly ResourceKey OweThem = ResourceKey.For("customer-seller.owe-them");

    /// <summary>"They owe you" — the supplier-side word for what the seller owes this operator.</summary>
    public static readonly ResourceKey TheyOweYou = ResourceKey.For("customer-seller.they-owe-you");

    /// <summary>"Settled" — the fact line when the two customer-side balances are level.</summary>
    public static readonly ResourceKey Settled = ResourceKey.For("customer-seller.settled");

    /// <summary>The supplier-side Pay door on the card's account block.</summary>
    public static readonly ResourceKey Pay = ResourceKey.For("customer-seller.pay");

    /// <summary>The doorway's exit — "Make supplier";
    /// the hint names the two supplier documents the conversion licences, in the
    /// product's own words.</summary>
    public static readonly ResourceKey MakeSupplier = ResourceKey.For("customer-seller.make-supplier");
    /// <summary>
    /// The hint's id is the MakeSupplier id plus ".hint", so both move together if the key is
    /// renamed.
    /// </summary>
    public static readonly ResourceKey MakeSupplierHint = ResourceKey.For("customer-seller.make-supplier.hint");

    /// <summary>"This person is now a supplier."</summary>
    public static readonly ResourceKey MadeSupplier = ResourceKey.For("customer-seller.made-supplier");

    /// <summary>The "… as a customer" line — the supplier card's own doorway back
    /// onto the same party who sold something for resale.</summary>
    public static readonly ResourceKey NameAsCustomer = ResourceKey.For("customer-seller.name-as-customer");

    /// <summary>A named refusal the permission has not yet covered (the
    /// gate) — Coded lead, translated Underneath line, button lit.</summary>
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("customer-seller.refused.permission");

    /// <summary>An unmapped denial (the gate) — only CUSTOMERS_WRITE is
    /// granted, so PAYMENTS_WRITE here means the gate disagrees with the catalogue.</summary>
    public static readonly ResourceKey RefusedGeneric = ResourceKey.For("customer-seller.refused.generic");
}
