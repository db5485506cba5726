namespace TalroVia.Application.Procurement;

/// <summary>One row's answer of an inline purchase-price save.</summary>
public enum PurchasePriceVerdict
{
    /// <summary>Re-priced; the refreshed row is <see cref="PurchasePriceResult.Changed"/>.</summary>
    Applied = 1,

    /// <summary>Nothing to do — the page keeps what it shows.</summary>
    Unchanged,

    /// <summary>The product no longer exists (a catalogue changeset from another computer landed mid-run).</summary>
    ProductMissing,

    /// <summary>This user may not change stock rates.</summary>
    NotPermitted,

    /// <summary>
    /// The operator's sign-in says another computer changes prices for this shop. Which
    /// computer that is, is deliberately not carried here.
    /// </summary>
    NotOnThisComputer,

    /// <summary>The corrected cost is above the product's own maximum retail price.</summary>
    PriceAboveMrp,

    /// <summary>The corrected cost is below zero.</summary>
    PriceNegative,

    /// <summary>Another outcome the screen chose not to spell.</summary>
    Refused,
}
