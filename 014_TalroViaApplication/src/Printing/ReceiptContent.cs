namespace TalroVia.Application.Printing;

/// <summary>
/// The kind of business a receipt serves - which of its sections actually carry something rather than
/// being left out, because a contract of this width has no use for half a receipt stock accounting.
/// </summary>
public enum ReceiptContent
{
    /// <summary>Every section its options enable.</summary>
    General = 0,

    /// <summary>General, but the detail lines carry weight and unit price.</summary>
    Grocery = 1,

    /// <summary>
    /// A clothing sale: every line names its size alongside its colour, so a customer standing in the
    /// shop can see the size that was sold rather than reconstructing it from the paper and the item.
    /// </summary>
    Clothing = 2,

    /// <summary>
    /// A pharmacy's note: the drug licence number, every item's generic name, and the batch and expiry
    /// the law makes this trade write down. The batch lines are optional separately - a shop that tracks
    /// equipment rather than drugs on this stock has nothing to put there.
    /// </summary>
    Pharmacy = 3,

    /// <summary>
    /// A mobile shop's note: every phone sold with its IMEI and serial, which a warranty or a refund
    /// cannot be settled without, and which nothing else on the receipt is allowed to be mistaken for.
    /// </summary>
    Mobile = 4,
}
