using System;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of the NO-RECEIPT cart, pre-formatted for the card: today's selling rate, the
/// quantity, the unit price, the amount, and the optional reason, destination and batch.
/// The row is a display model — it owns none of the amounts it shows.
/// </summary>
public sealed record NoReceiptRowViewModel(
    Guid Uid,
    int Number,
    string Name,
    string QuantityText,
    string UnitPriceText,
    string TodaysText,
    string AmountText,
    string ReasonText,
    string DestinationText,
    bool GoesToShelf,
    bool IsLowered,
    string LotText,
    bool IsFocused)
{
    /// <summary>True when the seller gave a reason for this out-the-door sale.</summary>
    public bool HasReason => ReasonText.Length > 0;

    /// <summary>True when the seller typed what this unit is for — Gift, Personal use, …</summary>
    public bool HasDestination => DestinationText.Length > 0;

    /// <summary>True when the seller picked which batch this unit came from.</summary>
    public bool HasLot => LotText.Length > 0;

    /// <summary>True when a destination is given and the line does not go back to the shelf.</summary>
    public bool GoesElsewhere => HasDestination && !GoesToShelf;
}

/// <summary>
/// One catalog match under the search box: its name, a detail line and its price.
/// </summary>
public sealed record NoReceiptHitRow(
    int Index,
    string Name,
    string Detail,
    string PriceText,
    bool IsSelected);

/// <summary>
/// One batch the line can sell from: its title, a detail line, and whether it is past its expiry.
/// </summary>
public sealed record NoReceiptLotRow(
    int Index,
    string Title,
    string Detail,
    bool IsExpired,
    bool IsSelected);
