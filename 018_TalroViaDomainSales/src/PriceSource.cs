namespace TalroVia.Domain.Sales;

/// <summary>
/// How a cart line's unit price arrived on the line. The number is what a held basket stores, so a
/// restored line is priced for the same reason it was.
/// </summary>
/// <remarks>
/// The members after <see cref="ReturnCredit"/> are the names the same sources go by across the code:
/// each equals one of the six, so a line set under one name reads the same under the other.
/// </remarks>
public enum PriceSource
{
    /// <summary>No source was given; the cart prices such a line from the item.</summary>
    NotApplicable = 0,

    /// <summary>The selected sales unit's own price from the catalogue.</summary>
    UnitPrice = 1,

    /// <summary>The price the customer's group sets for the product; no group percentage is taken off it.</summary>
    CustomerGroup = 2,

    /// <summary>A price a pricing condition set for the line; no group percentage is taken off it.</summary>
    Condition = 3,

    /// <summary>A price the cashier typed over the item's own.</summary>
    Typed = 4,

    /// <summary>The price a return credits back: what the original sale charged.</summary>
    ReturnCredit = 5,

    /// <summary>The name <see cref="NotApplicable"/> goes by where a request names no source.</summary>
    NoPriceSource = NotApplicable,

    /// <summary>The name <see cref="NotApplicable"/> goes by in a stored basket.</summary>
    Unavailable = NotApplicable,

    /// <summary>The name <see cref="UnitPrice"/> goes by where a line is priced from its item.</summary>
    OverrideItem = UnitPrice,

    /// <summary>The name <see cref="UnitPrice"/> goes by for an ordinary keyed entry at the till's sale price.</summary>
    PosSalePrice = UnitPrice,

    /// <summary>The name <see cref="CustomerGroup"/> goes by in the cart's group pricing.</summary>
    GroupDeal = CustomerGroup,

    /// <summary>The name <see cref="Typed"/> goes by where the cashier changes a price.</summary>
    OverrideManual = Typed,

    /// <summary>The name <see cref="Typed"/> goes by in a stored basket.</summary>
    Hand = Typed,
}
