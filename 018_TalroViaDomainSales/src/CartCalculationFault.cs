namespace TalroVia.Domain.Sales;

/// <summary>
/// Reasons <see cref="CartCalculator"/> cannot price a cart. Each is something the caller must
/// fix by itself: a quantity is out of range, a discount is negative, the totals say something
/// the model forbids. The calculator never has to invent a number to get past one.
/// </summary>
public enum CartCalculationFault
{
    /// <summary>A quantity is zero or negative — a line sells, it does not buy back.</summary>
    QuantityRange = 1,

    /// <summary>A discount or the forbidden total is negative; the service never passes one.</summary>
    NegativeTotal,

    /// <summary>A carried discount or the forbidden total is in another currency than the cart.</summary>
    CurrencyMismatch,

    /// <summary>A quantity to rank by is zero or negative.</summary>
    NegativeQuantity,

    /// <summary>The rest of the bill discount would reduce the rest of the bill below zero.</summary>
    DiscountExceedsBill,

    /// <summary>
    /// An invoice discount was asked for against a bill that carries none to distribute.
    /// Distributing <em>nothing</em> over any number is still nothing, so this is the one cut
    /// the arithmetic itself does not force.
    /// </summary>
    NothingDiscountable,
}
